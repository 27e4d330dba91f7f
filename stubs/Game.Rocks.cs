// Stand-in for the game's three kinds of deposit (a plain stand-in): MineRock5, a vein of many
// chunks; MineRock, a rock of a few areas; Destructible, a single node. Each keeps its health in
// its ZDO, takes pickaxe damage, hides what breaks, drops its items and is removed when all is gone.
// As in the game, the object's ZNetView is added before the deposit that registers its RPCs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MineRock5 : MonoBehaviour
{
    public class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    public string m_name = string.Empty;
    /// <summary>A chunk's full health.</summary>
    public float m_health = 35f;
    public DropTable m_dropItems = new DropTable();
    public EffectList m_destroyedEffect = new EffectList();
    public List<HitArea> m_hitAreas = new List<HitArea>();
    private bool m_allDestroyed;

    private void Awake()
    {
        GetComponent<ZNetView>().Register<int, float>("RPC_SetAreaHealth", RPC_SetAreaHealth);
    }

    /// <summary>Reads each chunk's health from the ZDO; a chunk never written has full health.</summary>
    private void LoadHealth()
    {
        ZDO zdo = GetComponent<ZNetView>().GetZDO();
        if (zdo == null)
            return;
        for (int i = 0; i < m_hitAreas.Count; i++)
            m_hitAreas[i].m_health = zdo.GetFloat("health" + i, m_health);
    }

    private void SaveHealth()
    {
        ZDO zdo = GetComponent<ZNetView>().GetZDO();
        for (int i = 0; i < m_hitAreas.Count; i++)
            zdo.Set("health" + i, m_hitAreas[i].m_health);
    }

    private bool AllDestroyed() => m_hitAreas.TrueForAll(area => area.m_health <= 0f);

    /// <summary>Takes the hit's pickaxe damage off one chunk; true when this hit broke it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DamageArea(int hitAreaIndex, HitData hit)
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (m_allDestroyed || !nview.IsValid() || hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Count)
            return false;
        LoadHealth();
        HitArea area = m_hitAreas[hitAreaIndex];
        if (area.m_health <= 0f)
            return false;
        area.m_health -= hit.m_damage.m_pickaxe;
        SaveHealth();
        if (area.m_health > 0f)
            return false;
        nview.InvokeRPC(ZNetView.Everybody, "RPC_SetAreaHealth", hitAreaIndex, 0f);
        m_dropItems.SpawnDrops(area.m_collider.transform.position);
        if (AllDestroyed())
        {
            m_allDestroyed = true;
            nview.Destroy();
        }
        return true;
    }

    /// <summary>Sets a chunk's health; a chunk at 0 is hidden.</summary>
    private void RPC_SetAreaHealth(long sender, int index, float health)
    {
        if (index < 0 || index >= m_hitAreas.Count)
            return;
        m_hitAreas[index].m_health = health;
        if (health <= 0f)
            m_hitAreas[index].m_collider.gameObject.SetActive(false);
    }
}

public class MineRock : MonoBehaviour
{
    public string m_name = string.Empty;
    /// <summary>An area's full health.</summary>
    public float m_health = 30f;
    public int m_minToolTier;
    public bool m_removeWhenDestroyed = true;
    public DropTable m_dropItems = new DropTable();
    public EffectList m_destroyedEffect = new EffectList();
    /// <summary>The areas, each a collider on a child object.</summary>
    public Collider[] m_hitAreas = new Collider[0];

    private void Awake()
    {
        GetComponent<ZNetView>().Register<int>("Hide", RPC_Hide);
    }

    public float GetHealth() => m_health;

    private bool AllDestroyed()
    {
        ZDO zdo = GetComponent<ZNetView>().GetZDO();
        for (int i = 0; i < m_hitAreas.Length; i++)
        {
            if (zdo.GetFloat("Health" + i, GetHealth()) > 0f)
                return false;
        }
        return true;
    }

    /// <summary>Takes the hit's pickaxe damage off one area, kept in the ZDO as "Health" + index;
    /// an area at 0 is hidden and drops its items.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (!nview.IsValid() || hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Length)
            return;
        if (hit.m_toolTier < m_minToolTier)
            return;
        string key = "Health" + hitAreaIndex;
        float health = nview.GetZDO().GetFloat(key, GetHealth());
        if (health <= 0f)
            return;
        health -= hit.m_damage.m_pickaxe;
        nview.GetZDO().Set(key, health);
        if (health > 0f)
            return;
        nview.InvokeRPC(ZNetView.Everybody, "Hide", hitAreaIndex);
        m_dropItems.SpawnDrops(m_hitAreas[hitAreaIndex].transform.position);
        if (m_removeWhenDestroyed && AllDestroyed())
            nview.Destroy();
    }

    private void RPC_Hide(long sender, int index)
    {
        if (index >= 0 && index < m_hitAreas.Length)
            m_hitAreas[index].gameObject.SetActive(false);
    }
}

public class Destructible : MonoBehaviour
{
    public float m_health = 30f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damages;
    /// <summary>An object that takes this one's place when it is destroyed, if any.</summary>
    public GameObject m_spawnWhenDestroyed;
    private bool m_destroyed;

    /// <summary>Takes the hit's pickaxe damage off the health kept in the ZDO as "health"; at 0 the
    /// node is destroyed.</summary>
    public void Damage(HitData hit)
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (m_destroyed || !nview.IsValid() || hit.m_toolTier < m_minToolTier || m_damages.m_pickaxe == HitData.DamageModifier.Immune)
            return;
        float health = nview.GetZDO().GetFloat("health", m_health) - hit.m_damage.m_pickaxe;
        nview.GetZDO().Set("health", health);
        if (health <= 0f)
            Destroy(hit);
    }

    /// <summary>Drops the node's items, spawns its replacement and removes it from the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy(HitData hit)
    {
        m_destroyed = true;
        GetComponent<DropOnDestroyed>()?.OnDestroyed();
        if (m_spawnWhenDestroyed != null)
            Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        GetComponent<ZNetView>().Destroy();
    }
}
