/*
 * Chain-excavates the rest of an ore node after the local player's pickaxe breaks one part of it.
 * Harmony patches watch three hit paths: multi-area MineRock5 rocks, MineRock rocks with separate
 * hit colliders, and single Destructible deposits. When a validated player pickaxe hit breaks part
 * of an eligible deposit, a Start method collects the remaining targets, orders them, derives a
 * per-chunk delay from the pickaxe profile, registers instance IDs in the shared activeExcavations
 * set and runs a coroutine on the plugin instance. Each coroutine breaks a few targets per tick
 * and charges durability, stamina and skill XP per chunk; it buffers drops, flushes them as merged
 * stacks at a surface anchor, and releases its registry entries in a finally block. Static flags
 * set around internal Destructible destruction keep the patches from re-triggering and divert that
 * node's drops into the buffer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OreExcavation
{
    /// <summary>
    /// Ore Excavation Mod - chain excavation of ore veins and deposit clusters.
    /// Balanced scaling: base chunk delay = 0.22s with starter Antler, upgraded pickaxes and forge tier
    /// scale down delay proportionally to pickaxe raw damage and skill level, capped by new floor.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class OreExcavationPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf in OnDestroy removes only the patches
        /// registered under this id.
        /// </summary>
        public const string PluginGuid = "com.valheim.oreexcavation";
        public const string PluginName = "Ore Excavation";
        public const string PluginVersion = "1.0.1";

        // ==================== Configuration ====================

        public static ConfigEntry<bool> modEnabled;
        /// <summary>
        /// Runtime on/off state, persisted to the config file. Update flips it, and both
        /// TryValidatePlayerPickaxeHit and ShouldContinueExcavation read it. modEnabled is a
        /// separate master switch that also disables the hotkey.
        /// </summary>
        public static ConfigEntry<bool> isOn;
        public static ConfigEntry<KeyboardShortcut> toggleKey;
        public static ConfigEntry<bool> showNotifications;
        /// <summary>
        /// When true, each ordering step sorts targets by descending distance from the hit point
        /// instead of building the greedy nearest-neighbour chain.
        /// </summary>
        public static ConfigEntry<bool> farthestFirst;
        public static ConfigEntry<string> toggleMessage;

        /// <summary>
        /// Seconds per chunk before scaling. CalculateChunkDelay divides it by the combined damage,
        /// tier, skill and global multipliers, and multiplies it by a health factor.
        /// </summary>
        public static ConfigEntry<float> antlerBaseDelay;
        public static ConfigEntry<float> minChunkDelay;
        public static ConfigEntry<float> speedMultiplier;
        public static ConfigEntry<float> tierSpeedBonus;
        public static ConfigEntry<float> skillSpeedBonus;
        /// <summary>
        /// Compared against the surface anchor, which sits near the original hit point, rather than
        /// against each remaining chunk.
        /// </summary>
        public static ConfigEntry<float> maxMaintainDistance;

        public static ConfigEntry<bool> allowPlainStone;
        public static ConfigEntry<bool> autoDetectModdedOres;
        /// <summary>
        /// Used by the MineRock neighbour search and the Destructible cluster search only.
        /// MineRock5 chunks belong to one object and are chained regardless of this value.
        /// </summary>
        public static ConfigEntry<float> clusterSearchRadius;
        /// <summary>
        /// Both lists are matched case-insensitively by MatchesPrefabList. The exclusion list is
        /// checked first, so a name present in both lists is rejected.
        /// </summary>
        public static ConfigEntry<string> extraAllowedPrefabs;
        public static ConfigEntry<string> excludedPrefabs;

        /// <summary>
        /// When true, drops are counted in a buffer and respawned as merged stacks at the surface
        /// anchor. When false, each chunk spawns its own drops at the chunk position.
        /// </summary>
        public static ConfigEntry<bool> surfaceStackLoot;
        public static ConfigEntry<float> durabilityPerChunk;
        public static ConfigEntry<bool> protectPickaxeFromBreaking;
        public static ConfigEntry<float> staminaPerChunk;
        public static ConfigEntry<float> skillXpPerChunk;

        // ==================== State & Global Registry ====================

        private static OreExcavationPlugin instance;
        /// <summary>
        /// Kept so OnDestroy can undo exactly these patches.
        /// </summary>
        private Harmony harmony;
        /// <summary>
        /// Instance IDs of rocks and nodes that a running coroutine owns. Start methods return
        /// early for an ID already present, and cluster searches skip such IDs, so no object is
        /// claimed by two chains at once.
        /// </summary>
        private static readonly HashSet<int> activeExcavations = new HashSet<int>();

        /// <summary>
        /// True only while BreakSingleNeighborDestructible is destroying a neighbour. Validation
        /// and the patches check it, so a chain-broken node cannot start a chain of its own.
        /// </summary>
        private static bool isInternalExcavationCall;

        // Active dynamic redirection state flags (Thread-safe via simple main thread synchronous execution)
        private static Vector3? activeDropRedirectAnchor = null;
        /// <summary>
        /// Set together with activeDropRedirectAnchor. While both are set, the DropOnDestroyed
        /// patch adds drops to this dictionary instead of letting them spawn.
        /// </summary>
        private static Dictionary<GameObject, int> activeRedirectBuffer = null;

        /// <summary>
        /// Real time of the last logged warning. LogWarningThrottled compares against it.
        /// </summary>
        private static float lastWarnTime;

        // Hardcoded lists for high-precision target validation
        private static readonly HashSet<string> KnownOreDropNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CopperOre", "TinOre", "IronScrap", "SilverOre", "BlackMetalScrap", "FlametalOre", "FlametalOreNew",
            "CopperScrap", "BronzeScrap", "Obsidian", "Chitin", "Softtissue", "Guck", "RoyalJelly"
        };

        /// <summary>
        /// These drops make a table valid only when allowPlainStone is on, and only if no ore drop
        /// is found in the same table.
        /// </summary>
        private static readonly HashSet<string> PlainRockDropNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Stone", "Flint", "BlackMarble", "Grausten"
        };

        // ==================== Cached Reflection Fields & Methods ====================

        private static FieldInfo f_mr5_hitAreas;
        /// <summary>
        /// Handles for non-public game members, resolved once in CacheReflection. A handle stays
        /// null when its lookup fails, and most callers test for null before invoking and skip or
        /// fall back.
        /// </summary>
        private static FieldInfo f_mr5_allDestroyed;
        private static MethodInfo m_mr5_LoadHealth;
        private static MethodInfo m_mr5_SaveHealth;
        private static MethodInfo m_mr5_AllDestroyed;
        private static FieldInfo f_ha_collider;
        private static FieldInfo f_ha_health;

        /// <summary>
        /// MineRock keeps its hit areas as a Collider array and stores per-area health in the ZDO,
        /// so only the area list and two methods are needed here.
        /// </summary>
        private static FieldInfo f_mr_hitAreas;
        private static MethodInfo m_mr_GetHealth;
        private static MethodInfo m_mr_AllDestroyed;

        /// <summary>
        /// Read to skip nodes already marked destroyed, and invoked to destroy neighbours with a
        /// synthetic hit.
        /// </summary>
        private static FieldInfo f_dest_destroyed;
        private static MethodInfo m_dest_Destroy;

        /// <summary>
        /// Used by FlushDropBuffer to set stack sizes and merge nearby drops. When SetStack is
        /// missing, the code writes m_stack directly and calls Save.
        /// </summary>
        private static MethodInfo m_itemDrop_SetStack;
        private static MethodInfo m_itemDrop_AutoStackItems;
        private static MethodInfo m_itemDrop_Save;

        /// <summary>
        /// Binds every config entry, resolves the reflection handles and then applies all Harmony
        /// patches in this assembly.
        /// </summary>
        private void Awake()
        {
            // The static reference lets static helpers start coroutines and write to the plugin
            // logger.
            instance = this;

            modEnabled = Config.Bind("1 - General", "Enabled", true,
                "Enable or disable the Ore Excavation mod completely.");
            isOn = Config.Bind("1 - General", "IsOn", true,
                "Current active state of automatic vein excavation (toggled in-game with ToggleKey).");
            toggleKey = Config.Bind("1 - General", "ToggleKey", new KeyboardShortcut(KeyCode.Y),
                "Hotkey to toggle Ore Excavation ON/OFF in-game (default: Y, conflict-free with Valheim 1.0 and quickslot mods).");
            showNotifications = Config.Bind("1 - General", "ShowNotifications", true,
                "Show HUD notifications when toggling the mode or starting excavation on a vein.");
            toggleMessage = Config.Bind("1 - General", "ToggleMessage", "Ore Excavation: {0}",
                "HUD message format when toggling mode ({0} is replaced with ON / OFF).");
            farthestFirst = Config.Bind("1 - General", "FarthestFirst", false,
                "Experimental: excavate remaining targets from farthest to nearest relative to the original hit point. The first chunk is still broken by the player. Default false preserves the original nearest-neighbor chain.");

            // The AcceptableValueRange makes BepInEx keep the stored value inside the given
            // bounds, which CalculateChunkDelay relies on for sensible results.
            antlerBaseDelay = Config.Bind("2 - Speed & Pickaxe Scaling", "AntlerBaseDelay", 0.22f,
                new ConfigDescription("Base seconds per chunk when mining with the starter Antler Pickaxe (Tier 0, 18 dmg). Better pickaxes, forge upgrades, and higher Pickaxes skill reduce this delay automatically.", new AcceptableValueRange<float>(0.03f, 1.0f)));
            minChunkDelay = Config.Bind("2 - Speed & Pickaxe Scaling", "MinChunkDelay", 0.02f,
                new ConfigDescription("Minimum delay (in seconds) per chunk for top-tier upgraded pickaxes.", new AcceptableValueRange<float>(0.005f, 0.25f)));
            speedMultiplier = Config.Bind("2 - Speed & Pickaxe Scaling", "SpeedMultiplier", 1.0f,
                new ConfigDescription("Global excavation speed multiplier (1.0 = balanced default, 2.0 = twice as fast, 0.5 = half speed).", new AcceptableValueRange<float>(0.2f, 10.0f)));
            tierSpeedBonus = Config.Bind("2 - Speed & Pickaxe Scaling", "TierSpeedBonus", 0.35f,
                new ConfigDescription("Additional speed multiplier bonus per pickaxe tool tier (+0.35 = +35% faster per tier on top of raw pickaxe damage scaling).", new AcceptableValueRange<float>(0.0f, 1.5f)));
            skillSpeedBonus = Config.Bind("2 - Speed & Pickaxe Scaling", "SkillSpeedBonus", 0.35f,
                new ConfigDescription("Additional speed bonus at Pickaxes skill level 100 (+0.35 = up to +35% faster).", new AcceptableValueRange<float>(0.0f, 1.5f)));
            maxMaintainDistance = Config.Bind("2 - Speed & Pickaxe Scaling", "MaxMaintainDistance", 25.0f,
                new ConfigDescription("Maximum distance (in meters) from the deposit before active chain excavation stops.", new AcceptableValueRange<float>(5.0f, 100.0f)));

            allowPlainStone = Config.Bind("3 - Targets", "AllowPlainStone", false,
                "If true, plain stone boulders, Black Marble cliffs, and Grausten rocks will also be chain-excavated. Default false (ores and valuable deposits only).");
            autoDetectModdedOres = Config.Bind("3 - Targets", "AutoDetectModdedOres", true,
                "Automatically detect custom ores added by other mods (items ending in Ore/Scrap or non-teleportable mineral drops).");
            clusterSearchRadius = Config.Bind("3 - Targets", "ClusterSearchRadius", 10.0f,
                new ConfigDescription("Radius (in meters) to chain-excavate neighboring single-node ore deposits of the exact same type (e.g., Tin along a shoreline or Obsidian on a mountain). Set to 0 to disable cluster chaining.", new AcceptableValueRange<float>(0f, 30f)));
            extraAllowedPrefabs = Config.Bind("3 - Targets", "ExtraAllowedPrefabs", string.Empty,
                "Comma-separated list of rock/deposit prefab names to always allow excavating.");
            excludedPrefabs = Config.Bind("3 - Targets", "ExcludedPrefabs", string.Empty,
                "Comma-separated list of rock/deposit prefab names to never excavate.");

            surfaceStackLoot = Config.Bind("4 - Balance & Loot", "SurfaceStackLoot", true,
                "Bring all underground/underwater ore and stone drops neatly to the surface hit spot in merged stacks so nothing gets trapped under terrain.");
            durabilityPerChunk = Config.Bind("4 - Balance & Loot", "DurabilityPerChunk", 0.15f,
                new ConfigDescription("Gentle pickaxe durability cost per chain-excavated chunk (0.15 = ~15 durability for an entire 100-chunk copper vein; 0 = free).", new AcceptableValueRange<float>(0f, 2f)));
            protectPickaxeFromBreaking = Config.Bind("4 - Balance & Loot", "ProtectPickaxeFromBreaking", true,
                "Keep at least 1.0 durability on the pickaxe during chain excavation so a vein does not shatter your pickaxe mid-chain.");
            staminaPerChunk = Config.Bind("4 - Balance & Loot", "StaminaPerChunk", 0.20f,
                new ConfigDescription("Gentle stamina drain per chain-excavated chunk (stops draining if player stamina is below 10; 0 = free).", new AcceptableValueRange<float>(0f, 5f)));
            skillXpPerChunk = Config.Bind("4 - Balance & Loot", "SkillXpPerChunk", 0.12f,
                new ConfigDescription("Pickaxes skill XP awarded per chain-excavated chunk (0.12 = ~12 normal swings worth of XP per 100-chunk copper deposit).", new AcceptableValueRange<float>(0f, 1f)));

            // Runs before PatchAll so the handles the patches read are already resolved when the
            // first patched method executes.
            CacheReflection();

            harmony = new Harmony(PluginGuid);
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            Logger.LogInfo($"{PluginName} {PluginVersion} (Valheim 1.0.20+) loaded successfully.");
        }

        /// <summary>
        /// Clears the registry and removes the patches. Unity stops coroutines started on this
        /// component when it is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            activeExcavations.Clear();
            harmony?.UnpatchSelf();
        }

        /// <summary>
        /// AccessTools returns null when a member is not found, so a missing member leaves its
        /// handle null rather than throwing here.
        /// </summary>
        private static void CacheReflection()
        {
            f_mr5_hitAreas = AccessTools.Field(typeof(MineRock5), "m_hitAreas");
            f_mr5_allDestroyed = AccessTools.Field(typeof(MineRock5), "m_allDestroyed");
            m_mr5_LoadHealth = AccessTools.Method(typeof(MineRock5), "LoadHealth");
            m_mr5_SaveHealth = AccessTools.Method(typeof(MineRock5), "SaveHealth");
            m_mr5_AllDestroyed = AccessTools.Method(typeof(MineRock5), "AllDestroyed");
            // HitArea is a nested type of MineRock5. Its collider and health fields can only be
            // resolved when the nested type is found.
            Type t_haInner = AccessTools.Inner(typeof(MineRock5), "HitArea");
            if (t_haInner != null)
            {
                f_ha_collider = AccessTools.Field(t_haInner, "m_collider");
                f_ha_health = AccessTools.Field(t_haInner, "m_health");
            }

            f_mr_hitAreas = AccessTools.Field(typeof(MineRock), "m_hitAreas");
            m_mr_GetHealth = AccessTools.Method(typeof(MineRock), "GetHealth");
            m_mr_AllDestroyed = AccessTools.Method(typeof(MineRock), "AllDestroyed");

            f_dest_destroyed = AccessTools.Field(typeof(Destructible), "m_destroyed");
            // The overload taking a HitData is chosen explicitly, because the patches and
            // BreakSingleNeighborDestructible pass a hit.
            m_dest_Destroy = AccessTools.Method(typeof(Destructible), "Destroy", new Type[] { typeof(HitData) });

            m_itemDrop_SetStack = AccessTools.Method(typeof(ItemDrop), "SetStack", new Type[] { typeof(int) });
            m_itemDrop_AutoStackItems = AccessTools.Method(typeof(ItemDrop), "AutoStackItems");
            m_itemDrop_Save = AccessTools.Method(typeof(ItemDrop), "Save");
        }

        // ==================== Input ====================

        private void Update()
        {
            // Polls the hotkey each frame. Toggling is ignored while a menu, console, chat or text
            // field has focus.
            if (!modEnabled.Value)
                return;

            // Prevents the hotkey from firing while the player is typing or using a UI.
            if (ShouldIgnoreInput())
                return;

            if (toggleKey.Value.IsDown())
            {
                // The new state is saved immediately. Turning it off clears the registry, and
                // running coroutines stop on their next tick because ShouldContinueExcavation
                // reads isOn.
                isOn.Value = !isOn.Value;
                Config.Save();
                if (!isOn.Value)
                    activeExcavations.Clear();
                if (showNotifications.Value && Player.m_localPlayer != null)
                {
                    string stateStr = isOn.Value ? "ON" : "OFF";
                    // An empty custom format falls back to the default text, so the message always
                    // contains the ON/OFF word.
                    string msg = string.Format(string.IsNullOrEmpty(toggleMessage.Value) ? "Ore Excavation: {0}" : toggleMessage.Value, stateStr);
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, msg, 0, null);
                }
            }
        }

        /// <summary>
        /// Returns true when there is no scene or local player, or when any listed UI is open or
        /// has keyboard focus.
        /// </summary>
        private static bool ShouldIgnoreInput()
        {
            if (ZNetScene.instance == null || Player.m_localPlayer == null)
                return true;
            if (Minimap.IsOpen() || Console.IsVisible() || TextInput.IsVisible() ||
                StoreGui.IsVisible() || InventoryGui.IsVisible() || Menu.IsVisible())
                return true;
            if (ZNet.instance != null && ZNet.instance.InPasswordDialog())
                return true;
            if (Chat.instance != null && Chat.instance.HasFocus())
                return true;
            if (TextViewer.instance != null && TextViewer.instance.IsVisible())
                return true;
            return false;
        }

        /// <summary>
        /// Logs at most one warning per 5 seconds of real time and discards the rest. Because
        /// lastWarnTime starts at 0, nothing is logged during the first 5 seconds after startup.
        /// </summary>
        private static void LogWarningThrottled(string msg)
        {
            if (instance != null && Time.realtimeSinceStartup - lastWarnTime > 5.0f)
            {
                lastWarnTime = Time.realtimeSinceStartup;
                instance.Logger.LogWarning(msg);
            }
        }

        // ==================== Core Validation & Scaling Helpers ====================

        private static string GetCleanPrefabName(string rawName)
        {
            // Cuts everything from the first '(' onward and trims the result. For example,
            // "rock4_copper(Clone)" becomes "rock4_copper", so spawned instances compare equal to
            // their prefab name.
            if (string.IsNullOrEmpty(rawName)) return string.Empty;
            int parenIdx = rawName.IndexOf('(');
            string clean = parenIdx >= 0 ? rawName.Substring(0, parenIdx) : rawName;
            return clean.Trim();
        }

        /// <summary>
        /// Returns true when any comma-separated entry equals the name, or equals the name with a
        /// trailing "_frac" removed. For example, the name "rock4_copper_frac" is reduced to
        /// "rock4_copper" and matches an entry "rock4_copper".
        /// </summary>
        private static bool MatchesPrefabList(string csvList, string cleanPrefabName)
        {
            if (string.IsNullOrWhiteSpace(csvList) || string.IsNullOrEmpty(cleanPrefabName))
                return false;

            string nameNoFrac = cleanPrefabName.EndsWith("_frac", StringComparison.OrdinalIgnoreCase)
                ? cleanPrefabName.Substring(0, cleanPrefabName.Length - 5)
                : cleanPrefabName;

            string[] entries = csvList.Split(',');
            for (int i = 0; i < entries.Length; i++)
            {
                string trimmed = entries[i].Trim();
                // Empty entries, such as those from ",," or a trailing comma, are skipped so they
                // never match.
                if (trimmed.Length == 0) continue;
                if (string.Equals(trimmed, cleanPrefabName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(trimmed, nameNoFrac, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A null object counts as excluded (returns true), so callers skip it. Pieces, WearNTear
        /// structures, trees, logs and characters are rejected, and most of these checks also look
        /// at parent objects.
        /// </summary>
        private static bool IsPlayerBuiltOrLivingEntity(GameObject go)
        {
            if (go == null) return true;
            if (go.GetComponent<Piece>() != null || go.GetComponentInParent<Piece>() != null) return true;
            if (go.GetComponent<WearNTear>() != null || go.GetComponentInParent<WearNTear>() != null) return true;
            if (go.GetComponent<TreeBase>() != null || go.GetComponent<TreeLog>() != null) return true;
            if (go.GetComponent<Character>() != null || go.GetComponentInParent<Character>() != null) return true;
            return false;
        }

        /// <summary>
        /// Decides whether a node's drop table makes it a chain target. The excluded list wins
        /// first, then the extra-allowed list. Otherwise the first ore-like drop decides at once.
        /// For example, a table with Stone and CopperOre passes whatever allowPlainStone is set to,
        /// while a table with only Stone passes only when allowPlainStone is true.
        /// </summary>
        private static bool IsDropTableValidTarget(DropTable table, string cleanNodePrefabName)
        {
            if (MatchesPrefabList(excludedPrefabs.Value, cleanNodePrefabName))
                return false;
            if (MatchesPrefabList(extraAllowedPrefabs.Value, cleanNodePrefabName))
                return true;

            // Reached only when the name is in neither list, so an explicitly allowed prefab
            // passes even with an empty or missing table.
            if (table == null || table.m_drops == null || table.m_drops.Count == 0)
                return false;

            bool isOreDeposit = false;
            bool hasStone = false;

            for (int i = 0; i < table.m_drops.Count; i++)
            {
                GameObject gObj = table.m_drops[i].m_item;
                if (gObj == null) continue;

                string rawName = gObj.name;
                string cleanDrop = GetCleanPrefabName(rawName);

                if (string.IsNullOrEmpty(cleanDrop))
                    continue;

                // One known ore drop is enough, so the loop stops scanning.
                if (KnownOreDropNames.Contains(cleanDrop))
                {
                    isOreDeposit = true;
                    break;
                }
                else if (PlainRockDropNames.Contains(cleanDrop))
                {
                    hasStone = true;
                }
                else if (autoDetectModdedOres.Value)
                {
                    // Name-suffix detection. For example, a drop named "MyModOre" or "MyModScrap"
                    // counts as ore.
                    if (cleanDrop.EndsWith("Ore", StringComparison.OrdinalIgnoreCase) ||
                        cleanDrop.EndsWith("Scrap", StringComparison.OrdinalIgnoreCase))
                    {
                        isOreDeposit = true;
                        break;
                    }
                    else
                    {
                        ItemDrop dropComp = gObj.GetComponent<ItemDrop>();
                        if (dropComp != null && dropComp.m_itemData != null && dropComp.m_itemData.m_shared != null)
                        {
                            ItemDrop.ItemData.SharedData shared = dropComp.m_itemData.m_shared;
                            // Non-teleportable material items are treated as ore, which also picks
                            // up unlisted metal-like drops from other mods.
                            if (!shared.m_teleportable && shared.m_itemType == ItemDrop.ItemData.ItemType.Material)
                            {
                                isOreDeposit = true;
                                break;
                            }
                        }
                    }
                }
            }

            if (isOreDeposit) return true;
            return allowPlainStone.Value && hasStone;
        }

        /// <summary>
        /// The profile is always assigned, even on failure, so the out parameter is defined. The
        /// check rejects calls when the mod is off, during internal calls, for structural hits,
        /// when the hit has no pickaxe damage, when there is no living local player, when the
        /// attacker is someone else, and when no weapon is equipped.
        /// </summary>
        private static bool TryValidatePlayerPickaxeHit(HitData hit, out PickaxeProfile profile)
        {
            profile = new PickaxeProfile();

            if (!modEnabled.Value || !isOn.Value || isInternalExcavationCall || hit == null)
                return false;

            if (hit.m_hitType == HitData.HitType.Structural)
                return false;

            if (hit.m_damage.m_pickaxe <= 0f)
                return false;

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
                return false;

            Character attacker = hit.GetAttacker();
            if (attacker == null || attacker != player)
                return false;

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared == null)
                return false;

            // The weapon's own pickaxe damage is preferred for scaling. The hit's damage is the
            // fallback when the weapon reports none.
            float pickaxeDmg = weapon.GetDamage().m_pickaxe;
            if (pickaxeDmg <= 0f)
                pickaxeDmg = hit.m_damage.m_pickaxe;
            if (pickaxeDmg <= 0f)
                return false;

            bool cheated = false;
            Inventory inv = player.GetInventory();
            if (inv != null)
            {
                // The flag is passed to ItemDrop.OnCreateNew for every drop the chain spawns.
                cheated = inv.CheatedDamagingItemEquipped();
            }

            string localWeaponName = !string.IsNullOrEmpty(weapon.m_shared.m_name) ? weapon.m_shared.m_name : "Pickaxe";

            // ToolTier takes the larger of the weapon tier and the hit tier, and SkillFactor is
            // forced into 0..1. The profile is captured once, so the delay for a chain does not
            // change if the player swaps tools mid-chain.
            profile = new PickaxeProfile
            {
                Weapon = weapon,
                LocalizedWeaponName = localWeaponName,
                ToolTier = Mathf.Max(weapon.m_shared.m_toolTier, hit.m_toolTier),
                PickaxeDamage = pickaxeDmg,
                SkillFactor = Mathf.Clamp01(player.GetSkillFactor(Skills.SkillType.Pickaxes)),
                Cheated = cheated,
                AttackerZdoId = player.GetZDOID()
            };

            return true;
        }

        /// <summary>
        /// Delay = base × healthFactor / (damageFactor × tierMult × skillMult × speed), clamped to
        /// [MinChunkDelay, 2]. Example: 36 damage, tier 2, bonuses 0.35, skill factor 0.5, health
        /// 70, speed 1 gives 2 × 1.7 × 1.175 = 3.995, then 0.22 × 2 / 3.995 ≈ 0.110 s. With the
        /// starter values (18 damage, tier 0, skill 0, health 35) the result is exactly 0.22 s.
        /// </summary>
        private static float CalculateChunkDelay(PickaxeProfile profile, float chunkBaseHealth)
        {
            // The 0.35 floor limits the slowdown for weak tools. For example, 3 damage gives 0.167
            // and is raised to 0.35.
            float rawDmgFactor = Mathf.Max(0.35f, profile.PickaxeDamage / 18.0f);
            float tierMultiplier = 1.0f + (Mathf.Max(0, profile.ToolTier) * Mathf.Max(0f, tierSpeedBonus.Value));
            float skillMultiplier = 1.0f + (profile.SkillFactor * Mathf.Max(0f, skillSpeedBonus.Value));

            // Health of 0 or less is treated as 35, then clamped to 15..100. The health factor
            // therefore ranges from about 0.43 to about 2.86.
            float healthDivisor = Mathf.Clamp(chunkBaseHealth > 0 ? chunkBaseHealth : 35.0f, 15.0f, 100.0f);
            float healthFactor = healthDivisor / 35.0f;

            float totalMult = rawDmgFactor * tierMultiplier * skillMultiplier * Mathf.Max(0.1f, speedMultiplier.Value);
            float rawDelay = (antlerBaseDelay.Value * healthFactor) / Mathf.Max(0.1f, totalMult);

            // The upper bound of 2 seconds keeps very tough chunks from stalling the chain.
            return Mathf.Clamp(rawDelay, minChunkDelay.Value, 2.0f);
        }

        /// <summary>
        /// Picks the point where buffered drops and far-down effects appear. It starts at the hit
        /// point and moves horizontally toward the player by 45% of the distance, at most 0.65 m.
        /// It is then raised to at least 0.35 m above the hit and 0.55 m above the player's feet.
        /// Example: a player 1 m away gives a 0.45 m shift, and one 4 m away gives 0.65 m.
        /// </summary>
        private static Vector3 ComputeSafeSurfaceAnchor(Vector3 hitPoint)
        {
            Player player = Player.m_localPlayer;
            Vector3 anchor = hitPoint;
            if (player != null)
            {
                Vector3 playerPos = player.transform.position;
                Vector3 dirToPlayer = playerPos - hitPoint;
                dirToPlayer.y = 0f;
                // Skipped when the player stands almost directly above the hit point, where the
                // horizontal direction would be near zero.
                if (dirToPlayer.sqrMagnitude > 0.01f)
                {
                    float offset = Mathf.Min(0.65f, dirToPlayer.magnitude * 0.45f);
                    anchor += dirToPlayer.normalized * offset;
                }
                anchor.y = Mathf.Max(hitPoint.y + 0.35f, playerPos.y + 0.55f);
            }
            else
            {
                anchor.y += 0.5f;
            }

            // After the height adjustment the anchor is also kept at least 0.45 m above terrain,
            // so drops do not spawn inside the ground.
            if (anchor.y < 4000f && ZoneSystem.instance != null)
            {
                float ground = ZoneSystem.instance.GetGroundHeight(anchor);
                if (anchor.y < ground + 0.45f)
                    anchor.y = ground + 0.45f;
            }

            return anchor;
        }

        /// <summary>
        /// Orders targets as a greedy path: from the hit point, repeatedly take the closest
        /// unvisited target, then continue from there. Example: origin x=0 and targets at x=5, 1, 3
        /// give the order 1, 3, 5. Each step scans all targets, so the cost grows with the square
        /// of the count.
        /// </summary>
        private static List<ChunkTarget> OrderNearestNeighborChain(List<ChunkTarget> rawTargets, Vector3 startOrigin)
        {
            if (farthestFirst.Value)
            {
                rawTargets.Sort(delegate (ChunkTarget a, ChunkTarget b)
                {
                    // Comparing b before a sorts in descending distance. The list is sorted in
                    // place and returned as is, so the example order becomes 5, 3, 1.
                    return (b.WorldPos - startOrigin).sqrMagnitude.CompareTo((a.WorldPos - startOrigin).sqrMagnitude);
                });
                return rawTargets;
            }

            int total = rawTargets.Count;
            List<ChunkTarget> ordered = new List<ChunkTarget>(total);
            if (total == 0) return ordered;

            bool[] visited = new bool[total];
            Vector3 currentPos = startOrigin;

            for (int step = 0; step < total; step++)
            {
                int bestIndex = -1;
                float bestSqrDist = float.MaxValue;

                for (int j = 0; j < total; j++)
                {
                    if (visited[j]) continue;
                    float sd = (rawTargets[j].WorldPos - currentPos).sqrMagnitude;
                    if (sd < bestSqrDist)
                    {
                        bestSqrDist = sd;
                        bestIndex = j;
                    }
                }

                if (bestIndex < 0) break;

                visited[bestIndex] = true;
                ChunkTarget chosen = rawTargets[bestIndex];
                ordered.Add(chosen);
                currentPos = chosen.WorldPos;
            }

            return ordered;
        }

        /// <summary>
        /// Index is the position in the rock's hit-area list. WorldPos is the area's collider
        /// centre and is used for ordering, effects and unbuffered drops.
        /// </summary>
        private struct ChunkTarget
        {
            public int Index;
            public Vector3 WorldPos;
        }

        /// <summary>
        /// A snapshot of the tool and player taken when the hit is validated. It is passed by value
        /// into the chain coroutines and reused for delay, tier, damage, costs and drop flags.
        /// </summary>
        private struct PickaxeProfile
        {
            public ItemDrop.ItemData Weapon;
            public string LocalizedWeaponName;
            public int ToolTier;
            public float PickaxeDamage;
            public float SkillFactor;
            public bool Cheated;
            public ZDOID AttackerZdoId;
        }

        // ==================== High-Performance Drop Buffering ====================

        private static void AccumulateDropsFromTable(DropTable table, Dictionary<GameObject, int> buffer)
        {
            // Rolls the table once via GetDropList and adds one per resulting prefab to the
            // running counts. Example: one roll giving [CopperOre, CopperOre] and another giving
            // [CopperOre, Stone] leave {CopperOre: 3, Stone: 1}.
            if (table == null || buffer == null) return;
            try
            {
                List<GameObject> drops = table.GetDropList();
                if (drops == null) return;
                for (int i = 0; i < drops.Count; i++)
                {
                    GameObject prefab = drops[i];
                    if (prefab == null) continue;
                    if (buffer.TryGetValue(prefab, out int count))
                        buffer[prefab] = count + 1;
                    else
                        buffer[prefab] = 1;
                }
            }
            catch (Exception ex)
            {
                LogWarningThrottled("AccumulateDropsFromTable error: " + ex.Message);
            }
        }

        /// <summary>
        /// Turns the counted prefabs into as few spawned stacks as max stack size allows, then
        /// clears the buffer. Example: 70 items with a max stack of 30 spawn three objects holding
        /// 30, 30 and 10.
        /// </summary>
        private static void FlushDropBuffer(Dictionary<GameObject, int> buffer, Vector3 surfaceAnchor, bool cheated)
        {
            if (buffer == null || buffer.Count == 0) return;
            try
            {
                Vector3 targetAnchor = surfaceAnchor;
                // The ground clamp is repeated at flush time because terrain may have changed
                // since the anchor was computed.
                if (targetAnchor.y < 4000f && ZoneSystem.instance != null)
                {
                    float ground = ZoneSystem.instance.GetGroundHeight(targetAnchor);
                    if (targetAnchor.y < ground + 0.45f)
                        targetAnchor.y = ground + 0.45f;
                }

                int dropIndex = 0;
                foreach (KeyValuePair<GameObject, int> kvp in buffer)
                {
                    GameObject prefab = kvp.Key;
                    int totalCount = kvp.Value;
                    if (prefab == null || totalCount <= 0) continue;

                    ItemDrop droppedItemComp = prefab.GetComponent<ItemDrop>();
                    // Prefabs without usable item data cannot be stacked, so one object is spawned
                    // per counted drop with a small random spread.
                    if (droppedItemComp == null || droppedItemComp.m_itemData == null || droppedItemComp.m_itemData.m_shared == null)
                    {
                        for (int i = 0; i < totalCount; i++)
                        {
                            Vector2 offsetF = UnityEngine.Random.insideUnitCircle * 0.35f;
                            Vector3 spawnPosB = targetAnchor + new Vector3(offsetF.x, 0.15f, offsetF.y);
                            UnityEngine.Object.Instantiate(prefab, spawnPosB, Quaternion.identity);
                        }
                        continue;
                    }

                    // Each counted drop may itself be a stack, so the total items equal count ×
                    // per-drop stack size.
                    int stackSizePerItem = Mathf.Max(1, droppedItemComp.m_itemData.m_stack);
                    int neededItems = totalCount * stackSizePerItem;
                    int maxStackSize = Mathf.Max(1, droppedItemComp.m_itemData.m_shared.m_maxStackSize);

                    while (neededItems > 0)
                    {
                        int chunkAmount = Mathf.Min(neededItems, maxStackSize);
                        neededItems -= chunkAmount;

                        Vector2 offset = UnityEngine.Random.insideUnitCircle * 0.35f;
                        // dropIndex % 4 cycles the spawn height through 0.10, 0.22, 0.34 and 0.46
                        // m, so consecutive stacks do not start in the same spot.
                        Vector3 spawnPos = targetAnchor + new Vector3(offset.x, 0.1f + (dropIndex % 4) * 0.12f, offset.y);
                        Quaternion yRot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                        dropIndex++;

                        GameObject spawned = UnityEngine.Object.Instantiate(prefab, spawnPos, yRot);
                        ItemDrop itemComp = spawned.GetComponent<ItemDrop>();
                        if (itemComp != null)
                        {
                            ItemDrop.OnCreateNew(itemComp, cheated);
                            if (chunkAmount > 1)
                            {
                                // SetStack is preferred. Without it, the stack is written directly
                                // and Save is invoked when available.
                                if (m_itemDrop_SetStack != null)
                                    m_itemDrop_SetStack.Invoke(itemComp, new object[] { chunkAmount });
                                else
                                {
                                    itemComp.m_itemData.m_stack = chunkAmount;
                                    if (m_itemDrop_Save != null)
                                        m_itemDrop_Save.Invoke(itemComp, null);
                                }
                            }
                            // Lets the new drop merge with matching drops already lying nearby.
                            if (m_itemDrop_AutoStackItems != null)
                                m_itemDrop_AutoStackItems.Invoke(itemComp, null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWarningThrottled("FlushDropBuffer error: " + ex.Message);
            }
            finally
            {
                // The buffer is emptied whether or not every entry was spawned, so the next flush
                // never spawns the same counts again.
                buffer.Clear();
            }
        }

        /// <summary>
        /// Charges one chunk's cost. Returns false, ending the chain, when the player is missing or
        /// dead, or when durability reaches 0 without protection. With protection, durability above
        /// 1 is reduced but never below 1: for example, 1.1 minus 0.15 becomes 1.0. At 1 or less
        /// nothing is taken and the chain continues.
        /// </summary>
        private static bool ApplyPerChunkPlayerCosts(PickaxeProfile profile)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
                return false;

            if (durabilityPerChunk.Value > 0f && profile.Weapon != null && profile.Weapon.m_shared != null && profile.Weapon.m_shared.m_useDurability)
            {
                float delta = durabilityPerChunk.Value;
                if (protectPickaxeFromBreaking.Value)
                {
                    if (profile.Weapon.m_durability > 1.0f)
                        profile.Weapon.m_durability = Mathf.Max(1.0f, profile.Weapon.m_durability - delta);
                }
                else
                {
                    profile.Weapon.m_durability = Mathf.Max(0.0f, profile.Weapon.m_durability - delta);
                    if (profile.Weapon.m_durability <= 0.0f)
                        return false;
                }
            }

            if (staminaPerChunk.Value > 0f)
            {
                // Absolute stamina is rebuilt from the percentage and the maximum.
                float currentStamina = player.GetStaminaPercentage() * player.GetMaxStamina();
                if (currentStamina > 10.0f)
                {
                    // Only stamina above 10 is spent. For example, 10.1 stamina with a cost of 0.2
                    // drains just 0.1.
                    float drain = Mathf.Min(staminaPerChunk.Value, currentStamina - 10.0f);
                    if (drain > 0f)
                        player.UseStamina(drain);
                }
            }

            if (skillXpPerChunk.Value > 0f)
                player.RaiseSkill(Skills.SkillType.Pickaxes, skillXpPerChunk.Value);

            return true;
        }

        /// <summary>
        /// Checks the mod state, a living local player, and the player's distance to the surface
        /// anchor. With the default 25 m, a squared distance above 625 ends the chain.
        /// </summary>
        private static bool ShouldContinueExcavation(Vector3 referencePosition)
        {
            if (!modEnabled.Value || !isOn.Value)
                return false;

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
                return false;

            float maxDistSq = maxMaintainDistance.Value * maxMaintainDistance.Value;
            if ((player.transform.position - referencePosition).sqrMagnitude > maxDistSq)
                return false;

            return true;
        }

        /// <summary>
        /// Shows nothing for chains shorter than 2 targets. The time shown is count × delay, so 40
        /// chunks at 0.11 s appear as "4.4s".
        /// </summary>
        private static void NotifyExcavationStarted(string rawNodeName, int chunkCount, PickaxeProfile profile, float delayPerChunk)
        {
            if (!showNotifications.Value || chunkCount < 2 || Player.m_localPlayer == null)
                return;

            string nodeName = string.IsNullOrWhiteSpace(rawNodeName) ? "Ore Vein" : rawNodeName;
            float totalSeconds = chunkCount * delayPerChunk;
            string msg = string.Format("{0}: {1} ({2:0.0}s - {3})", nodeName, chunkCount, totalSeconds, profile.LocalizedWeaponName);

            Sprite weaponIcon = null;
            try
            {
                if (profile.Weapon != null && profile.Weapon.m_shared != null && profile.Weapon.m_shared.m_icons != null && profile.Weapon.m_shared.m_icons.Length > 0)
                {
                    // The variant is clamped into the icon array, so an out-of-range variant uses
                    // the nearest valid icon.
                    int variant = Mathf.Clamp(profile.Weapon.m_variant, 0, profile.Weapon.m_shared.m_icons.Length - 1);
                    weaponIcon = profile.Weapon.m_shared.m_icons[variant];
                }
            }
            catch { weaponIcon = null; }

            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, msg, 0, weaponIcon);
        }

        // ==================== Vein / Deposit Chain Excavation Engine ====================

        private static void StartMineRock5Excavation(MineRock5 rock, int brokenIndex, HitData hit, PickaxeProfile profile)
        {
            // Returns early if the rock already has a running chain. The ID is added only after a
            // non-empty chain is found, and it is added before the coroutine starts, so a second
            // hit on the same rock during the chain is ignored.
            if (rock == null || instance == null)
                return;

            int instanceId = rock.GetInstanceID();
            if (activeExcavations.Contains(instanceId))
                return;

            // The area the player just broke is excluded, so the chain covers only the other areas
            // that still have health.
            List<ChunkTarget> chain = CollectOrderedMineRock5Chunks(rock, brokenIndex, hit.m_point);
            if (chain.Count == 0)
                return;

            Vector3 surfaceAnchor = ComputeSafeSurfaceAnchor(hit.m_point);
            // The rock's m_health serves as chunk base health for the delay's health factor.
            float stepDelay = CalculateChunkDelay(profile, rock.m_health);

            activeExcavations.Add(instanceId);
            NotifyExcavationStarted(rock.m_name, chain.Count, profile, stepDelay);
            instance.StartCoroutine(ExcavateMineRock5Coroutine(rock, instanceId, chain, surfaceAnchor, stepDelay, profile));
        }

        /// <summary>
        /// Builds the remaining targets for a MineRock5 and returns them ordered from the hit
        /// point. Any missing reflection handle yields an empty list, so no chain starts.
        /// </summary>
        private static List<ChunkTarget> CollectOrderedMineRock5Chunks(MineRock5 rock, int brokenIndex, Vector3 hitPoint)
        {
            List<ChunkTarget> rawTargets = new List<ChunkTarget>();
            try
            {
                if (f_mr5_hitAreas == null || f_ha_health == null || f_ha_collider == null)
                    return rawTargets;

                // LoadHealth is invoked before the per-area health values are read.
                if (m_mr5_LoadHealth != null)
                    m_mr5_LoadHealth.Invoke(rock, null);

                System.Collections.IList hitAreas = f_mr5_hitAreas.GetValue(rock) as System.Collections.IList;
                if (hitAreas == null)
                    return rawTargets;

                for (int i = 0; i < hitAreas.Count; i++)
                {
                    if (i == brokenIndex) continue;
                    object areaObj = hitAreas[i];
                    if (areaObj == null) continue;

                    // Areas with health at or below 0 are already broken and are left out.
                    float h = (float)f_ha_health.GetValue(areaObj);
                    if (h <= 0f) continue;

                    Collider col = f_ha_collider.GetValue(areaObj) as Collider;
                    Vector3 pos = rock.transform.position;
                    if (col != null)
                    {
                        Bounds b = col.bounds;
                        // A collider with zero-size bounds falls back to its transform position. A
                        // missing collider falls back to the rock's position.
                        pos = b.extents.sqrMagnitude > 0.0001f ? b.center : col.transform.position;
                    }
                    rawTargets.Add(new ChunkTarget { Index = i, WorldPos = pos });
                }
            }
            catch (Exception ex)
            {
                LogWarningThrottled("CollectOrderedMineRock5Chunks error: " + ex.Message);
            }

            // Ordering also runs after a caught exception, on whatever targets were gathered
            // before it.
            return OrderNearestNeighborChain(rawTargets, hitPoint);
        }

        /// <summary>
        /// Each frame adds deltaTime to a timer and breaks as many chunks as whole delays have
        /// passed, clamped to 1..4. Example: a 0.02 s delay and a 0.05 s frame give floor(2.5) = 2
        /// chunks, leaving 0.01 s in the timer. Drops are flushed at most every 0.25 s during the
        /// chain, and once more at the end.
        /// </summary>
        private static IEnumerator ExcavateMineRock5Coroutine(MineRock5 rock, int rockKey, List<ChunkTarget> chain, Vector3 surfaceAnchor, float stepDelay, PickaxeProfile profile)
        {
            var dropBuffer = new Dictionary<GameObject, int>();
            int cursor = 0;
            float timer = 0f;
            float lastEffectTime = -10f;
            float lastFlushTime = Time.time;

            try
            {
                while (cursor < chain.Count)
                {
                    // The first yield comes before any work, so chain breaking begins on the frame
                    // after the player's own hit.
                    yield return null;

                    // The Unity null check also catches a rock that has been destroyed, for
                    // example after the last chunk.
                    if (rock == null)
                        break;

                    ZNetView nview = rock.GetComponent<ZNetView>();
                    if (nview == null || !nview.IsValid() || nview.GetZDO() == null)
                        break;

                    if (!ShouldContinueExcavation(surfaceAnchor))
                        break;

                    timer += Time.deltaTime;
                    if (timer < stepDelay) continue;

                    int stepsThisFrame = Mathf.Clamp(Mathf.FloorToInt(timer / stepDelay), 1, 4);
                    // Only the consumed delays are subtracted, so leftover time carries into the
                    // next frame.
                    timer -= stepsThisFrame * stepDelay;

                    bool keepGoing = BreakMineRock5StepBatch(rock, nview, chain, ref cursor, stepsThisFrame, surfaceAnchor, profile, dropBuffer, ref lastEffectTime);

                    if (surfaceStackLoot.Value && dropBuffer.Count > 0 && (Time.time - lastFlushTime) >= 0.25f)
                    {
                        FlushDropBuffer(dropBuffer, surfaceAnchor, profile.Cheated);
                        lastFlushTime = Time.time;
                    }

                    if (!keepGoing)
                        break;
                }
            }
            finally
            {
                // Runs when the loop finishes or breaks. It spawns any remaining buffered drops
                // and frees the rock for a new chain.
                if (dropBuffer.Count > 0)
                    FlushDropBuffer(dropBuffer, surfaceAnchor, profile.Cheated);
                activeExcavations.Remove(rockKey);
            }
        }

        /// <summary>
        /// Breaks up to maxChunksToBreak chunks that still have health. Chunks that are skipped do
        /// not count toward the batch. Health is written to the HitArea, then SaveHealth runs once
        /// and one RPC_SetAreaHealth per broken index goes to everybody. Returns false to stop the
        /// chain on missing areas, a cost failure, full destruction or an exception.
        /// </summary>
        private static bool BreakMineRock5StepBatch(MineRock5 rock, ZNetView nview, List<ChunkTarget> chain, ref int cursor, int maxChunksToBreak, Vector3 surfaceAnchor, PickaxeProfile profile, Dictionary<GameObject, int> dropBuffer, ref float lastEffectTime)
        {
            try
            {
                // Ownership is claimed before any health is written or saved.
                if (!nview.IsOwner())
                    nview.ClaimOwnership();

                if (m_mr5_LoadHealth != null)
                    m_mr5_LoadHealth.Invoke(rock, null);

                System.Collections.IList hitAreas = (f_mr5_hitAreas != null) ? (f_mr5_hitAreas.GetValue(rock) as System.Collections.IList) : null;
                if (hitAreas == null)
                    return false;

                int broken = 0;
                List<int> brokenIndices = new List<int>(maxChunksToBreak);
                Vector3 lastEffectPos = surfaceAnchor;

                while (cursor < chain.Count && broken < maxChunksToBreak)
                {
                    ChunkTarget target = chain[cursor++];
                    if (target.Index < 0 || target.Index >= hitAreas.Count)
                        continue;

                    object area = hitAreas[target.Index];
                    if (area == null)
                        continue;

                    // A chunk already at 0 was broken by someone else since collection and is
                    // skipped without cost.
                    float currentH = (float)f_ha_health.GetValue(area);
                    if (currentH <= 0f)
                        continue;

                    if (!ApplyPerChunkPlayerCosts(profile))
                        return false;

                    f_ha_health.SetValue(area, 0f);
                    brokenIndices.Add(target.Index);
                    broken++;
                    lastEffectPos = target.WorldPos;

                    // Either the drops are counted for a later merged flush, or each drop spawns
                    // at the chunk with up to 0.3 m of random jitter.
                    if (surfaceStackLoot.Value)
                    {
                        AccumulateDropsFromTable(rock.m_dropItems, dropBuffer);
                    }
                    else if (rock.m_dropItems != null)
                    {
                        List<GameObject> drops = rock.m_dropItems.GetDropList();
                        for (int dIdx = 0; dIdx < drops.Count; dIdx++)
                        {
                            if (drops[dIdx] != null)
                            {
                                Vector3 dropPos = target.WorldPos + UnityEngine.Random.insideUnitSphere * 0.3f;
                                ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(drops[dIdx], dropPos, Quaternion.identity), profile.Cheated);
                            }
                        }
                    }
                }

                if (brokenIndices.Count > 0)
                {
                    if (m_mr5_SaveHealth != null)
                        m_mr5_SaveHealth.Invoke(rock, null);

                    for (int idx = 0; idx < brokenIndices.Count; idx++)
                        nview.InvokeRPC(ZNetView.Everybody, "RPC_SetAreaHealth", new object[] { brokenIndices[idx], 0f });

                    // Effects are limited to one per 0.14 s. When the last chunk lies more than
                    // 2.5 m below the anchor, the effect moves 65% of the way toward it. For
                    // example, a chunk at y 0 and an anchor at y 5 give an effect at y 3.25.
                    if ((Time.time - lastEffectTime) >= 0.14f && rock.m_destroyedEffect != null)
                    {
                        lastEffectTime = Time.time;
                        Vector3 effPos = lastEffectPos;
                        if (surfaceAnchor.y - lastEffectPos.y > 2.5f)
                            effPos = Vector3.Lerp(lastEffectPos, surfaceAnchor, 0.65f);
                        rock.m_destroyedEffect.Create(effPos, Quaternion.identity, null, 1f, -1, profile.AttackerZdoId);
                    }

                    // When AllDestroyed reports true, the rock is flagged, its network object is
                    // destroyed and false ends the chain.
                    bool allDestroyed = m_mr5_AllDestroyed != null && (bool)m_mr5_AllDestroyed.Invoke(rock, null);
                    if (allDestroyed)
                    {
                        if (f_mr5_allDestroyed != null)
                            f_mr5_allDestroyed.SetValue(rock, true);
                        nview.Destroy();
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogWarningThrottled("BreakMineRock5StepBatch error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Same flow as the MineRock5 start, but the collected items may span several neighbouring
        /// rocks. Only the root rock's ID is registered.
        /// </summary>
        private static void StartMineRockExcavation(MineRock rootRock, int brokenIndex, HitData hit, PickaxeProfile profile)
        {
            if (rootRock == null || instance == null)
                return;

            int instanceId = rootRock.GetInstanceID();
            if (activeExcavations.Contains(instanceId))
                return;

            List<MineRockAreaWorkItem> chain = CollectOrderedMineRockWorkItems(rootRock, brokenIndex, hit.m_point, profile.ToolTier);
            if (chain.Count == 0)
                return;

            Vector3 surfaceAnchor = ComputeSafeSurfaceAnchor(hit.m_point);
            float stepDelay = CalculateChunkDelay(profile, rootRock.m_health);

            activeExcavations.Add(instanceId);
            NotifyExcavationStarted(rootRock.m_name, chain.Count, profile, stepDelay);
            instance.StartCoroutine(ExcavateMineRockCoroutine(instanceId, chain, surfaceAnchor, stepDelay, profile));
        }

        /// <summary>
        /// Queues the root rock, plus nearby rocks of the same prefab when cluster search is on and
        /// the root is not a Leviathan. It then collects every live, active hit area of each queued
        /// rock, skipping only the area broken on the root, and orders them like
        /// OrderNearestNeighborChain does.
        /// </summary>
        private static List<MineRockAreaWorkItem> CollectOrderedMineRockWorkItems(MineRock rootRock, int brokenIndex, Vector3 origin, int toolTier)
        {
            List<MineRockAreaWorkItem> rawItems = new List<MineRockAreaWorkItem>();
            try
            {
                List<MineRock> rockQueue = new List<MineRock>();
                rockQueue.Add(rootRock);

                string baseName = GetCleanPrefabName(rootRock.gameObject.name);
                bool isLeviathan = rootRock.GetComponent<Leviathan>() != null;

                if (clusterSearchRadius.Value > 0f && !isLeviathan)
                {
                    // The sphere is centred on the hit point, so neighbours are found relative to
                    // where the player struck.
                    Collider[] neighbors = Physics.OverlapSphere(origin, clusterSearchRadius.Value);
                    for (int i = 0; i < neighbors.Length; i++)
                    {
                        if (neighbors[i] == null) continue;
                        MineRock neighborRock = neighbors[i].GetComponentInParent<MineRock>();
                        // One rock can own many colliders in the sphere, so the Contains check
                        // keeps each rock once.
                        if (neighborRock == null || neighborRock == rootRock || rockQueue.Contains(neighborRock))
                            continue;
                        if (activeExcavations.Contains(neighborRock.GetInstanceID()))
                            continue;
                        // Neighbours the current tool cannot mine, and built or living objects,
                        // are left out.
                        if (toolTier < neighborRock.m_minToolTier || IsPlayerBuiltOrLivingEntity(neighborRock.gameObject))
                            continue;

                        string neighborBaseName = GetCleanPrefabName(neighborRock.gameObject.name);
                        // Only exact prefab-name matches are chained, so a tin rock never pulls in
                        // a copper rock.
                        if (!string.Equals(neighborBaseName, baseName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        rockQueue.Add(neighborRock);
                    }
                }

                for (int r = 0; r < rockQueue.Count; r++)
                {
                    MineRock currentRock = rockQueue[r];
                    ZNetView nview = currentRock.GetComponent<ZNetView>();
                    if (nview == null || !nview.IsValid() || nview.GetZDO() == null)
                        continue;

                    Collider[] areas = (f_mr_hitAreas != null) ? (f_mr_hitAreas.GetValue(currentRock) as Collider[]) : null;
                    if (areas == null) continue;

                    // GetHealth supplies the default for areas that have no health entry in the
                    // ZDO yet.
                    float mrMaxHealth = (m_mr_GetHealth != null) ? (float)m_mr_GetHealth.Invoke(currentRock, null) : currentRock.m_health;

                    for (int i = 0; i < areas.Length; i++)
                    {
                        if (currentRock == rootRock && i == brokenIndex)
                            continue;

                        Collider col = areas[i];
                        // An inactive collider is treated as an area that is already hidden.
                        if (col == null || !col.gameObject.activeInHierarchy)
                            continue;

                        // Per-area health lives in the ZDO under "Health" plus the index, for
                        // example "Health3".
                        float h = nview.GetZDO().GetFloat("Health" + i, mrMaxHealth);
                        if (h <= 0f)
                            continue;

                        Vector3 pos = col.bounds.extents.sqrMagnitude > 0.0001f ? col.bounds.center : col.transform.position;
                        rawItems.Add(new MineRockAreaWorkItem { Rock = currentRock, AreaIndex = i, WorldPos = pos });
                    }
                }
            }
            catch (Exception ex)
            {
                LogWarningThrottled("CollectOrderedMineRockWorkItems error: " + ex.Message);
            }

            if (farthestFirst.Value)
            {
                rawItems.Sort(delegate (MineRockAreaWorkItem a, MineRockAreaWorkItem b)
                {
                    return (b.WorldPos - origin).sqrMagnitude.CompareTo((a.WorldPos - origin).sqrMagnitude);
                });
                return rawItems;
            }

            List<MineRockAreaWorkItem> ordered = new List<MineRockAreaWorkItem>(rawItems.Count);
            bool[] visited = new bool[rawItems.Count];
            Vector3 currentPos = origin;

            for (int step = 0; step < rawItems.Count; step++)
            {
                int bestIndex = -1;
                float bestSqrDist = float.MaxValue;

                for (int j = 0; j < rawItems.Count; j++)
                {
                    if (visited[j]) continue;
                    float sd = (rawItems[j].WorldPos - currentPos).sqrMagnitude;
                    if (sd < bestSqrDist)
                    {
                        bestSqrDist = sd;
                        bestIndex = j;
                    }
                }

                if (bestIndex < 0) break;

                visited[bestIndex] = true;
                MineRockAreaWorkItem chosen = rawItems[bestIndex];
                ordered.Add(chosen);
                currentPos = chosen.WorldPos;
            }

            return ordered;
        }

        /// <summary>
        /// One hit area on a specific MineRock, with its world position for ordering and effects.
        /// </summary>
        private struct MineRockAreaWorkItem
        {
            public MineRock Rock;
            public int AreaIndex;
            public Vector3 WorldPos;
        }

        /// <summary>
        /// Uses the same timer and batch logic as the MineRock5 coroutine. It has no single-rock
        /// validity check because items can belong to different rocks, which BreakMineRockStepBatch
        /// checks one by one.
        /// </summary>
        private static IEnumerator ExcavateMineRockCoroutine(int rootKey, List<MineRockAreaWorkItem> chain, Vector3 surfaceAnchor, float stepDelay, PickaxeProfile profile)
        {
            var dropBuffer = new Dictionary<GameObject, int>();
            int cursor = 0;
            float timer = 0f;
            float lastEffectTime = -10f;
            float lastFlushTime = Time.time;

            try
            {
                while (cursor < chain.Count)
                {
                    yield return null;

                    if (!ShouldContinueExcavation(surfaceAnchor))
                        break;

                    timer += Time.deltaTime;
                    if (timer < stepDelay) continue;

                    int steps = Mathf.Clamp(Mathf.FloorToInt(timer / stepDelay), 1, 4);
                    timer -= steps * stepDelay;

                    bool keepGoing = BreakMineRockStepBatch(chain, ref cursor, steps, surfaceAnchor, profile, dropBuffer, ref lastEffectTime);

                    if (surfaceStackLoot.Value && dropBuffer.Count > 0 && (Time.time - lastFlushTime) >= 0.25f)
                    {
                        FlushDropBuffer(dropBuffer, surfaceAnchor, profile.Cheated);
                        lastFlushTime = Time.time;
                    }

                    if (!keepGoing)
                        break;
                }
            }
            finally
            {
                if (dropBuffer.Count > 0)
                    FlushDropBuffer(dropBuffer, surfaceAnchor, profile.Cheated);
                activeExcavations.Remove(rootKey);
            }
        }

        /// <summary>
        /// For each item, it checks the rock's network view, claims ownership, skips areas already
        /// at 0, charges costs, writes 0 to the ZDO and sends "Hide" with the area index to
        /// everybody. It then plays a throttled effect, handles drops, and destroys the rock when
        /// it is marked for removal and all its areas are gone. Returns false only on a cost
        /// failure or an exception.
        /// </summary>
        private static bool BreakMineRockStepBatch(List<MineRockAreaWorkItem> chain, ref int cursor, int maxToBreak, Vector3 surfaceAnchor, PickaxeProfile profile, Dictionary<GameObject, int> dropBuffer, ref float lastEffectTime)
        {
            try
            {
                int broken = 0;
                while (cursor < chain.Count && broken < maxToBreak)
                {
                    MineRockAreaWorkItem item = chain[cursor++];
                    if (item.Rock == null) continue;

                    ZNetView nview = item.Rock.GetComponent<ZNetView>();
                    if (nview == null || !nview.IsValid() || nview.GetZDO() == null)
                        continue;

                    if (!nview.IsOwner())
                        nview.ClaimOwnership();

                    float mrMaxHealth = (m_mr_GetHealth != null) ? (float)m_mr_GetHealth.Invoke(item.Rock, null) : item.Rock.m_health;
                    string zdoHealthKey = "Health" + item.AreaIndex;

                    // Areas broken elsewhere since collection are skipped without cost.
                    if (nview.GetZDO().GetFloat(zdoHealthKey, mrMaxHealth) <= 0f)
                        continue;

                    if (!ApplyPerChunkPlayerCosts(profile))
                        return false;

                    nview.GetZDO().Set(zdoHealthKey, 0f);
                    nview.InvokeRPC(ZNetView.Everybody, "Hide", new object[] { item.AreaIndex });
                    broken++;

                    if ((Time.time - lastEffectTime) >= 0.14f && item.Rock.m_destroyedEffect != null)
                    {
                        lastEffectTime = Time.time;
                        item.Rock.m_destroyedEffect.Create(item.WorldPos, Quaternion.identity, null, 1f, -1, profile.AttackerZdoId);
                    }

                    if (surfaceStackLoot.Value)
                    {
                        AccumulateDropsFromTable(item.Rock.m_dropItems, dropBuffer);
                    }
                    else if (item.Rock.m_dropItems != null)
                    {
                        List<GameObject> drops = item.Rock.m_dropItems.GetDropList();
                        for (int dIdx = 0; dIdx < drops.Count; dIdx++)
                        {
                            if (drops[dIdx] != null)
                            {
                                Vector3 dropPos = item.WorldPos + UnityEngine.Random.insideUnitSphere * 0.3f;
                                ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(drops[dIdx], dropPos, Quaternion.identity), profile.Cheated);
                            }
                        }
                    }

                    bool allDestroyed = m_mr_AllDestroyed != null && (bool)m_mr_AllDestroyed.Invoke(item.Rock, null);
                    // Rocks not marked m_removeWhenDestroyed stay in place even after every area
                    // is broken.
                    if (item.Rock.m_removeWhenDestroyed && allDestroyed)
                        nview.Destroy();
                }
                return true;
            }
            catch (Exception ex)
            {
                LogWarningThrottled("BreakMineRockStepBatch error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs while the game is destroying the origin node, so the chain covers only its
        /// same-prefab neighbours. A hit point within 0.1 m of the world origin is replaced by the
        /// node's position. The delay is 1.75 times the normal delay and at least 0.08 s; for
        /// example, 0.22 s becomes 0.385 s. Every neighbour's ID is registered.
        /// </summary>
        private static void StartDestructibleClusterExcavation(Destructible originNode, HitData hit, PickaxeProfile profile)
        {
            if (originNode == null || instance == null || clusterSearchRadius.Value <= 0f)
                return;

            Vector3 originPos = hit.m_point.sqrMagnitude > 0.01f ? hit.m_point : originNode.transform.position;
            string cleanName = GetCleanPrefabName(originNode.gameObject.name);
            if (string.IsNullOrEmpty(cleanName)) return;

            List<Destructible> neighbors = FindOrderedNeighborDestructibles(originNode, originPos, cleanName, profile.ToolTier);
            if (neighbors.Count == 0)
                return;

            Vector3 surfaceAnchor = ComputeSafeSurfaceAnchor(originPos);
            float stepDelay = Mathf.Max(0.08f, CalculateChunkDelay(profile, originNode.m_health) * 1.75f);

            for (int i = 0; i < neighbors.Count; i++)
                activeExcavations.Add(neighbors[i].GetInstanceID());

            Hoverable hov = originNode.GetComponent<Hoverable>();
            // The hover name is preferred for the notification, with the cleaned prefab name as
            // fallback.
            string nodeDisplayName = hov != null ? hov.GetHoverName() : cleanName;
            NotifyExcavationStarted(nodeDisplayName, neighbors.Count, profile, stepDelay);
            instance.StartCoroutine(ExcavateDestructibleClusterCoroutine(neighbors, surfaceAnchor, stepDelay, profile));
        }

        /// <summary>
        /// Gathers same-prefab Destructibles in the radius that are mineable with the current tier.
        /// Each must not be in the registry, not spawn a replacement on destruction, not be built
        /// or living, not already be destroyed, have a valid network view, and have a drop table
        /// that passes validation. The result is ordered by transform position, either
        /// farthest-first or as a nearest-neighbour path.
        /// </summary>
        private static List<Destructible> FindOrderedNeighborDestructibles(Destructible originNode, Vector3 originPos, string cleanPrefabName, int toolTier)
        {
            List<Destructible> validNeighbors = new List<Destructible>();
            try
            {
                Collider[] cols = Physics.OverlapSphere(originPos, clusterSearchRadius.Value);
                for (int i = 0; i < cols.Length; i++)
                {
                    if (cols[i] == null) continue;
                    Destructible dest = cols[i].GetComponentInParent<Destructible>();
                    if (dest == null || dest == originNode || validNeighbors.Contains(dest) || activeExcavations.Contains(dest.GetInstanceID()))
                        continue;

                    // Nodes that spawn another object when destroyed are left to the normal game
                    // flow.
                    if (dest.m_spawnWhenDestroyed != null || toolTier < dest.m_minToolTier || IsPlayerBuiltOrLivingEntity(dest.gameObject))
                        continue;

                    bool isDead = f_dest_destroyed != null && (bool)f_dest_destroyed.GetValue(dest);
                    if (isDead)
                        continue;

                    ZNetView dNview = dest.GetComponent<ZNetView>();
                    if (dNview == null || !dNview.IsValid() || dNview.GetZDO() == null)
                        continue;

                    string neighborName = GetCleanPrefabName(dest.gameObject.name);
                    if (!string.Equals(neighborName, cleanPrefabName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    DropOnDestroyed dod = dest.GetComponent<DropOnDestroyed>();
                    if (dod == null || !IsDropTableValidTarget(dod.m_dropWhenDestroyed, cleanPrefabName))
                        continue;

                    validNeighbors.Add(dest);
                }
            }
            catch (Exception ex)
            {
                LogWarningThrottled("FindOrderedNeighborDestructibles error: " + ex.Message);
            }

            if (farthestFirst.Value)
            {
                validNeighbors.Sort(delegate (Destructible a, Destructible b)
                {
                    return (b.transform.position - originPos).sqrMagnitude.CompareTo((a.transform.position - originPos).sqrMagnitude);
                });
                return validNeighbors;
            }

            List<Destructible> ordered = new List<Destructible>(validNeighbors.Count);
            bool[] visited = new bool[validNeighbors.Count];
            Vector3 currentPos = originPos;

            for (int step = 0; step < validNeighbors.Count; step++)
            {
                int bestIndex = -1;
                float bestSqrDist = float.MaxValue;

                for (int j = 0; j < validNeighbors.Count; j++)
                {
                    if (visited[j]) continue;
                    float sd = (validNeighbors[j].transform.position - currentPos).sqrMagnitude;
                    if (sd < bestSqrDist)
                    {
                        bestSqrDist = sd;
                        bestIndex = j;
                    }
                }

                if (bestIndex < 0) break;

                visited[bestIndex] = true;
                Destructible chosen = validNeighbors[bestIndex];
                ordered.Add(chosen);
                currentPos = chosen.transform.position;
            }

            return ordered;
        }

        /// <summary>
        /// Breaks one neighbour per stepDelay, waiting before each one. The buffer is flushed after
        /// every break, with no 0.25 s limit. The finally block frees all neighbour IDs, including
        /// those never reached.
        /// </summary>
        private static IEnumerator ExcavateDestructibleClusterCoroutine(List<Destructible> neighbors, Vector3 surfaceAnchor, float stepDelay, PickaxeProfile profile)
        {
            var dropBuffer = new Dictionary<GameObject, int>();
            int cursor = 0;

            try
            {
                while (cursor < neighbors.Count)
                {
                    // Waiting first separates the player's own break from the first chained node.
                    yield return new WaitForSeconds(stepDelay);

                    if (!ShouldContinueExcavation(surfaceAnchor))
                        break;

                    Destructible target = neighbors[cursor++];
                    if (!BreakSingleNeighborDestructible(target, surfaceAnchor, profile, dropBuffer))
                        break;

                    if (surfaceStackLoot.Value && dropBuffer.Count > 0)
                        FlushDropBuffer(dropBuffer, surfaceAnchor, profile.Cheated);
                }
            }
            finally
            {
                if (dropBuffer.Count > 0)
                    FlushDropBuffer(dropBuffer, surfaceAnchor, profile.Cheated);

                for (int i = 0; i < neighbors.Count; i++)
                {
                    if (neighbors[i] != null)
                        activeExcavations.Remove(neighbors[i].GetInstanceID());
                }
            }
        }

        /// <summary>
        /// Returns true for targets that are gone, destroyed or unnetworked, so the chain moves on.
        /// It returns false only on a cost failure or an exception. A synthetic hit carrying the
        /// profile's tier, pickaxe damage and the local player as attacker drives the destruction.
        /// </summary>
        private static bool BreakSingleNeighborDestructible(Destructible target, Vector3 surfaceAnchor, PickaxeProfile profile, Dictionary<GameObject, int> dropBuffer)
        {
            if (target == null) return true;
            try
            {
                bool isDead = f_dest_destroyed != null && (bool)f_dest_destroyed.GetValue(target);
                if (isDead) return true;

                ZNetView nview = target.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid() || nview.GetZDO() == null)
                    return true;

                if (!nview.IsOwner())
                    nview.ClaimOwnership();

                if (!ApplyPerChunkPlayerCosts(profile))
                    return false;

                HitData neighborHit = new HitData();
                neighborHit.m_point = target.transform.position;
                neighborHit.m_dir = Vector3.up;
                neighborHit.m_toolTier = (short)profile.ToolTier;
                neighborHit.m_damage.m_pickaxe = profile.PickaxeDamage;

                if (Player.m_localPlayer != null)
                    neighborHit.SetAttacker(Player.m_localPlayer);

                // These flags are set only for this call. The Destroy patch then ignores the hit,
                // and the DropOnDestroyed patch diverts drops into this coroutine's buffer. The
                // finally block resets them even if destruction throws.
                isInternalExcavationCall = true;
                if (surfaceStackLoot.Value)
                {
                    activeDropRedirectAnchor = surfaceAnchor;
                    activeRedirectBuffer = dropBuffer;
                }
                try
                {
                    // Health is zeroed in the ZDO first. Destroy is then invoked directly, or
                    // Damage is used when the Destroy handle is missing.
                    nview.GetZDO().Set("health", 0f);
                    if (m_dest_Destroy != null)
                        m_dest_Destroy.Invoke(target, new object[] { neighborHit });
                    else
                        target.Damage(neighborHit);
                }
                finally
                {
                    activeDropRedirectAnchor = null;
                    activeRedirectBuffer = null;
                    isInternalExcavationCall = false;
                }
                return true;
            }
            catch (Exception ex)
            {
                LogWarningThrottled("BreakSingleNeighborDestructible error: " + ex.Message);
                return false;
            }
        }

        #region Harmony Patches

        /// <summary>
        /// The postfix acts only when the original DamageArea call returned true. The hit area
        /// index is passed on as the one already broken, so the chain skips it.
        /// </summary>
        [HarmonyPatch(typeof(MineRock5), "DamageArea")]
        private static class MineRock5_DamageArea_Patch
        {
            private static void Postfix(MineRock5 __instance, int hitAreaIndex, HitData hit, bool __result)
            {
                if (!__result || __instance == null)
                    return;

                PickaxeProfile profile;
                if (!TryValidatePlayerPickaxeHit(hit, out profile))
                    return;

                if (IsPlayerBuiltOrLivingEntity(__instance.gameObject))
                    return;

                string cleanName = GetCleanPrefabName(__instance.gameObject.name);
                if (!IsDropTableValidTarget(__instance.m_dropItems, cleanName))
                    return;

                StartMineRock5Excavation(__instance, hitAreaIndex, hit, profile);
            }
        }

        /// <summary>
        /// The prefix records, for the owner only, whether the hit area had health above 0 before
        /// the hit. The postfix starts a chain only when that same area is at or below 0
        /// afterwards. For example, health 20 before and 0 after starts a chain, but an area
        /// already at 0 does not.
        /// </summary>
        [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
        private static class MineRock_RPC_Hit_Patch
        {
            private static void Prefix(MineRock __instance, int hitAreaIndex, out bool __state)
            {
                __state = false;

                if (__instance == null || isInternalExcavationCall || !modEnabled.Value || !isOn.Value)
                    return;

                ZNetView nview = __instance.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid() || !nview.IsOwner() || nview.GetZDO() == null)
                    return;

                float mrMaxHealth = (m_mr_GetHealth != null) ? (float)m_mr_GetHealth.Invoke(__instance, null) : __instance.m_health;
                __state = nview.GetZDO().GetFloat("Health" + hitAreaIndex, mrMaxHealth) > 0f;
            }

            private static void Postfix(MineRock __instance, HitData hit, int hitAreaIndex, bool __state)
            {
                if (!__state || __instance == null)
                    return;

                ZNetView nview = __instance.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid() || nview.GetZDO() == null)
                    return;

                float mrMaxHealth = (m_mr_GetHealth != null) ? (float)m_mr_GetHealth.Invoke(__instance, null) : __instance.m_health;
                float newHealth = nview.GetZDO().GetFloat("Health" + hitAreaIndex, mrMaxHealth);
                if (newHealth > 0f)
                    return;

                PickaxeProfile profile;
                if (!TryValidatePlayerPickaxeHit(hit, out profile))
                    return;

                if (IsPlayerBuiltOrLivingEntity(__instance.gameObject))
                    return;

                string cleanName = GetCleanPrefabName(__instance.gameObject.name);
                if (!IsDropTableValidTarget(__instance.m_dropItems, cleanName))
                    return;

                StartMineRockExcavation(__instance, hitAreaIndex, hit, profile);
            }
        }

        /// <summary>
        /// Runs before the game destroys the node. Internal chain calls, nodes that spawn a
        /// replacement, and pickaxe-immune nodes are ignored.
        /// </summary>
        [HarmonyPatch(typeof(Destructible), "Destroy")]
        private static class Destructible_Destroy_Patch
        {
            private static void Prefix(Destructible __instance, HitData hit)
            {
                if (__instance == null || hit == null || isInternalExcavationCall)
                    return;

                if (__instance.m_spawnWhenDestroyed != null)
                    return;

                if (__instance.m_damages.m_pickaxe == HitData.DamageModifier.Immune)
                    return;

                PickaxeProfile profile;
                if (!TryValidatePlayerPickaxeHit(hit, out profile))
                    return;

                if (IsPlayerBuiltOrLivingEntity(__instance.gameObject))
                    return;

                DropOnDestroyed dod = __instance.GetComponent<DropOnDestroyed>();
                string cleanName = GetCleanPrefabName(__instance.gameObject.name);
                if (dod == null || !IsDropTableValidTarget(dod.m_dropWhenDestroyed, cleanName))
                    return;

                StartDestructibleClusterExcavation(__instance, hit, profile);
            }
        }

        // Active surface merged-stack drop coordinator
        [HarmonyPatch(typeof(DropOnDestroyed), "OnDestroyed")]
        private static class DropOnDestroyed_OnDestroyed_Patch
        {
            /// <summary>
            /// While the redirect is active, the node's drops are counted into the chain's buffer
            /// and false skips the original spawning. At all other times the original method runs
            /// unchanged.
            /// </summary>
            private static bool Prefix(DropOnDestroyed __instance)
            {
                if (!activeDropRedirectAnchor.HasValue || activeRedirectBuffer == null || __instance == null)
                    return true;

                AccumulateDropsFromTable(__instance.m_dropWhenDestroyed, activeRedirectBuffer);
                return false;
            }
        }

        #endregion
    }
}
