using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace OreExcavation.Example
{
    /// <summary>One deposit of the scene: its root object and the pieces a pickaxe can break.</summary>
    public sealed class Deposit
    {
        private readonly HashSet<int> m_reported = new HashSet<int>();

        public Deposit(GameObject root)
        {
            Root = root;
            Name = root.name;
        }

        public GameObject Root { get; }
        public string Name { get; }
        public List<GameObject> Pieces { get; } = new List<GameObject>();

        public static bool IsBroken(GameObject piece) => piece == null || !piece.activeInHierarchy;

        public int PiecesLeft => Pieces.Count(p => !IsBroken(p));

        /// <summary>Indexes of the pieces broken since the last call.</summary>
        public List<int> TakeNewlyBroken()
        {
            return Enumerable.Range(0, Pieces.Count).Where(i => IsBroken(Pieces[i]) && m_reported.Add(i)).ToList();
        }
    }

    /// <summary>The host's part: the game's running world, the loader, the player's hits and the
    /// frame loop, built from the stand-ins in stubs/.</summary>
    public static class Host
    {
        public const int PickaxeDamage = 18;

        /// <summary>Sets up the loaded world and the local player, a few metres from where the
        /// deposits stand, holding a starter pickaxe.</summary>
        public static Player SetUpWorld()
        {
            Engine.Reset();
            ZNetScene.instance = new ZNetScene();
            ZNet.instance = new ZNet();
            ZoneSystem.instance = new ZoneSystem { m_groundHeight = 0f };
            GameObject go = new GameObject("Player(Clone)");
            go.transform.position = new Vector3(-3f, 0f, 0f);
            go.AddComponent<ZNetView>();
            Player player = go.AddComponent<Player>();
            player.m_currentWeapon = new ItemDrop.ItemData { m_durability = 100f };
            ItemDrop.ItemData.SharedData pickaxe = player.m_currentWeapon.m_shared;
            pickaxe.m_name = "Antler pickaxe";
            pickaxe.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            pickaxe.m_toolTier = 0;
            pickaxe.m_damages.m_pickaxe = PickaxeDamage;
            pickaxe.m_useDurability = true;
            pickaxe.m_icons = new[] { new Sprite() };
            Player.m_localPlayer = player;
            return player;
        }

        /// <summary>Loads the plug-in as the loader does: on a GameObject of its own.</summary>
        public static GameObject LoadPlugin()
        {
            GameObject manager = new GameObject("BepInEx_Manager");
            manager.AddComponent<OreExcavationPlugin>();
            return manager;
        }

        /// <summary>An item prefab: not lying in the world, since its parent is inactive.</summary>
        public static GameObject ItemPrefab(string name, int maxStackSize)
        {
            GameObject prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            GameObject item = new GameObject(name);
            item.transform.parent = prefabs.transform;
            item.AddComponent<ZNetView>();
            ItemDrop.ItemData.SharedData shared = item.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = name;
            shared.m_maxStackSize = maxStackSize;
            shared.m_teleportable = false;
            return item;
        }

        public static DropTable Drops(params (GameObject item, int count)[] drops)
        {
            DropTable table = new DropTable();
            foreach ((GameObject item, int count) in drops)
                table.m_drops.Add(new DropTable.DropData { m_item = item, m_stackMin = count, m_stackMax = count });
            return table;
        }

        private static DropTable CopperDrops() => Drops((ItemPrefab("CopperOre", 30), 2), (ItemPrefab("Stone", 15), 1));

        private static GameObject NewPiece(string name, Transform parent, Vector3 position)
        {
            GameObject piece = new GameObject(name);
            piece.transform.parent = parent;
            piece.transform.position = position;
            piece.AddComponent<Collider>().size = new Vector3(0.8f, 0.8f, 0.8f);
            return piece;
        }

        /// <summary>A copper vein of n chunks in a row, 0.8 m apart.</summary>
        public static Deposit BuildVein(int n)
        {
            GameObject root = new GameObject("CopperVein(Clone)");
            root.AddComponent<ZNetView>();
            MineRock5 vein = root.AddComponent<MineRock5>();
            vein.m_name = "Copper deposit";
            vein.m_dropItems = CopperDrops();
            Deposit deposit = new Deposit(root);
            for (int i = 0; i < n; i++)
            {
                GameObject chunk = NewPiece("chunk" + i, root.transform, new Vector3(i * 0.8f, 0.5f, 0f));
                vein.m_hitAreas.Add(new MineRock5.HitArea { m_collider = chunk.GetComponent<Collider>(), m_health = vein.m_health });
                deposit.Pieces.Add(chunk);
            }
            return deposit;
        }

        /// <summary>n copper rocks of one prefab, 3 m apart, each with 3 areas.</summary>
        public static List<Deposit> BuildRocks(int n)
        {
            DropTable drops = CopperDrops();
            List<Deposit> deposits = new List<Deposit>();
            for (int r = 0; r < n; r++)
            {
                GameObject root = new GameObject("CopperRock(Clone)");
                root.transform.position = new Vector3(r * 3f, 0f, 0f);
                root.AddComponent<ZNetView>();
                MineRock rock = root.AddComponent<MineRock>();
                rock.m_name = "Copper rock";
                rock.m_dropItems = drops;
                Deposit deposit = new Deposit(root);
                for (int a = 0; a < 3; a++)
                    deposit.Pieces.Add(NewPiece("area" + a, root.transform, root.transform.position + new Vector3(a * 0.8f - 0.8f, 0.5f, 0f)));
                rock.m_hitAreas = deposit.Pieces.Select(p => p.GetComponent<Collider>()).ToArray();
                deposits.Add(deposit);
            }
            return deposits;
        }

        /// <summary>n single tin nodes in a row, 1.5 m apart.</summary>
        public static List<Deposit> BuildNodes(int n)
        {
            DropTable drops = Drops((ItemPrefab("TinOre", 30), 1));
            List<Deposit> deposits = new List<Deposit>();
            for (int i = 0; i < n; i++)
            {
                GameObject node = NewPiece("TinDeposit(Clone)", null, new Vector3(i * 1.5f, 0.3f, 0f));
                node.AddComponent<ZNetView>();
                node.AddComponent<Destructible>();
                node.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = drops;
                node.AddComponent<HoverText>().m_text = "Tin";
                Deposit deposit = new Deposit(node);
                deposit.Pieces.Add(node);
                deposits.Add(deposit);
            }
            return deposits;
        }

        /// <summary>The local player's pickaxe hit at a point.</summary>
        public static HitData PlayerHit(Vector3 point)
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            HitData hit = new HitData
            {
                m_hitType = HitData.HitType.PlayerHit,
                m_damage = weapon.GetDamage(),
                m_toolTier = (short)weapon.m_shared.m_toolTier,
                m_point = point,
                m_dir = (point - player.transform.position).normalized,
            };
            hit.SetAttacker(player);
            return hit;
        }

        /// <summary>Sends the hit to the piece through the game's own entry for its kind.</summary>
        public static void Hit(GameObject piece, HitData hit)
        {
            MineRock5 vein = piece.GetComponentInParent<MineRock5>();
            MineRock rock = piece.GetComponentInParent<MineRock>();
            if (vein != null)
                vein.DamageArea(vein.m_hitAreas.FindIndex(area => area.m_collider.gameObject == piece), hit);
            else if (rock != null)
                rock.RPC_Hit(ZNetView.LocalPeer, hit, Array.FindIndex(rock.m_hitAreas, area => area.gameObject == piece));
            else
                piece.GetComponent<Destructible>().Damage(hit);
        }

        /// <summary>The unbroken piece nearest to the player.</summary>
        public static GameObject NearestPiece(IEnumerable<Deposit> deposits)
        {
            Vector3 from = Player.m_localPlayer.transform.position;
            return deposits.SelectMany(d => d.Pieces).Where(p => !Deposit.IsBroken(p))
                .OrderBy(p => (p.transform.position - from).sqrMagnitude).First();
        }

        /// <summary>The player swings at the piece until it breaks; returns the number of hits.</summary>
        public static int HitUntilBroken(GameObject piece)
        {
            int hits = 0;
            while (!Deposit.IsBroken(piece) && hits < 100)
            {
                Hit(piece, PlayerHit(piece.transform.position));
                hits++;
            }
            return hits;
        }

        /// <summary>Runs frames until no chain is running, for at most maxSeconds of game time,
        /// calling onFrame after each.</summary>
        public static void RunUntilIdle(Action onFrame = null, float maxSeconds = 60f)
        {
            float end = Time.time + maxSeconds;
            do
            {
                Engine.RunFrame();
                onFrame?.Invoke();
            }
            while (Engine.RunningCoroutines > 0 && Time.time < end);
        }

        /// <summary>The drops lying in the world, by item name.</summary>
        public static List<ItemDrop> DropsOnGround() =>
            Object.FindObjectsOfType<ItemDrop>().OrderBy(d => d.m_itemData.m_shared.m_name, StringComparer.Ordinal).ThenBy(d => d.transform.position.x).ToList();
    }
}
