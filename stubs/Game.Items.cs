// Stand-in for the game's hits, items, drop tables and effects (a plain stand-in).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public enum HitType
    {
        Undefined,
        PlayerHit,
        Structural,
    }

    public enum DamageModifier
    {
        Normal,
        Immune,
    }

    public struct DamageTypes
    {
        public float m_pickaxe;
    }

    public struct DamageModifiers
    {
        public DamageModifier m_pickaxe;
    }

    public HitType m_hitType;
    public DamageTypes m_damage;
    public short m_toolTier;
    public Vector3 m_point;
    public Vector3 m_dir;
    private Character m_attacker;

    public Character GetAttacker() => m_attacker;

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker;
    }
}

public class ItemDrop : MonoBehaviour
{
    /// <summary>How far around a drop AutoStackItems looks for drops of the same item.</summary>
    private const float AutoStackRange = 4f;

    public ItemData m_itemData = new ItemData();
    public bool m_cheated;

    internal override void OnCopied()
    {
        m_itemData = m_itemData.Clone();
    }

    /// <summary>Sets up a drop just spawned in the world: marks whether it came from cheated gear
    /// and saves it.</summary>
    public static void OnCreateNew(ItemDrop item, bool cheated)
    {
        item.m_cheated = cheated;
        item.Save();
    }

    public static void OnCreateNew(GameObject go, bool cheated)
    {
        ItemDrop item = go.GetComponent<ItemDrop>();
        if (item != null)
            OnCreateNew(item, cheated);
    }

    private void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    /// <summary>Takes the items of nearby drops of the same item into this one, up to its max
    /// stack; a drop left empty is removed.</summary>
    private void AutoStackItems()
    {
        foreach (ItemDrop other in FindObjectsOfType<ItemDrop>())
        {
            int room = m_itemData.m_shared.m_maxStackSize - m_itemData.m_stack;
            if (room <= 0)
                break;
            if (other == this || other.m_itemData.m_shared.m_name != m_itemData.m_shared.m_name ||
                (other.transform.position - transform.position).sqrMagnitude > AutoStackRange * AutoStackRange)
                continue;
            int moved = Mathf.Min(room, other.m_itemData.m_stack);
            m_itemData.m_stack += moved;
            other.m_itemData.m_stack -= moved;
            if (other.m_itemData.m_stack <= 0)
                Destroy(other.gameObject);
            else
                other.Save();
        }
        Save();
    }

    /// <summary>Writes the stack and durability into the drop's saved state.</summary>
    private void Save()
    {
        ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
        if (zdo == null)
            return;
        zdo.Set("stack", m_itemData.m_stack);
        zdo.Set("durability", m_itemData.m_durability);
    }

    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            TwoHandedWeapon,
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_variant;

        public HitData.DamageTypes GetDamage() => m_shared.m_damages;

        /// <summary>A copy with its own stack and durability; the shared data stays shared.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public class SharedData
        {
            public string m_name = string.Empty;
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class DropTable
{
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
    }

    public List<DropData> m_drops = new List<DropData>();

    /// <summary>One entry for each item that drops: each drop's item, from m_stackMin to m_stackMax
    /// times.</summary>
    public List<GameObject> GetDropList()
    {
        List<GameObject> result = new List<GameObject>();
        foreach (DropData drop in m_drops.Where(d => d.m_item != null))
        {
            int count = Random.Range(drop.m_stackMin, Mathf.Max(drop.m_stackMin, drop.m_stackMax) + 1);
            for (int i = 0; i < count; i++)
                result.Add(drop.m_item);
        }
        return result;
    }

    /// <summary>Spawns each item of one roll around the position, set up as new drops.</summary>
    internal void SpawnDrops(Vector3 position)
    {
        foreach (GameObject item in GetDropList())
            ItemDrop.OnCreateNew(Object.Instantiate(item, position + Random.insideUnitSphere * 0.3f, Quaternion.identity), false);
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    /// <summary>Spawns the table's drops where the object stands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed()
    {
        m_dropWhenDestroyed.SpawnDrops(transform.position);
    }
}

public class EffectList
{
    public List<GameObject> m_effectPrefabs = new List<GameObject>();

    /// <summary>Spawns each effect at the position; the returned objects are the effects played.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID source = default)
    {
        return m_effectPrefabs.Select(prefab =>
        {
            GameObject effect = Object.Instantiate(prefab, basePos, baseRot);
            effect.transform.parent = baseParent;
            return effect;
        }).ToArray();
    }
}
