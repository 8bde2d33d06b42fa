/*
 * Builds and caches a catalog of spawnable items by reading the game's item database through
 * reflection, rolls random items and status effects against blacklists, and applies a status
 * effect to a character. The `ItemDatabase` members are fetched once into static reflection
 * handles, so if the game lacks one, the reads yield null or empty results instead of throwing.
 * `GetAllCatalogItems` reads the database's `itemLookup` dictionary and runs each entry through
 * `ShouldIncludeCatalogItem` and `AllowsSoloOverride`. It keeps the result in the three cache
 * fields at the bottom and reuses it until 15 seconds pass or the database count changes.
 * `RollRandomItem` draws from that catalog. Name matching in the blacklist and target helpers goes
 * through `CleanItemKey` and `GetItemDisplayName`, so clone suffixes and localization keys compare
 * the same way everywhere.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace PeakChallengeMod.Managers
{
    public static class CursedItemAndEffectHelper
    {
        // --- CACHE RÉFLEXION (Performances) ---
        // AccessTools returns null for members it cannot find. Every use goes through ?., so a
        // missing member yields an empty or false result instead of an exception.
        private static readonly PropertyInfo ItemDbInstanceProp = AccessTools.Property(typeof(ItemDatabase), "Instance");
        /// <summary>
        /// Read only by the catalog scan, and only when `itemLookup` is missing or empty.
        /// </summary>
        private static readonly FieldInfo ItemDbObjectsField = AccessTools.Field(typeof(ItemDatabase), "Objects");
        /// <summary>
        /// Maps item ids to `Item` prefabs. The id lookup, the prefab-name resolver and the catalog
        /// scan all cast it to `Dictionary&lt;ushort, Item&gt;`, so a different runtime type reads
        /// as null.
        /// </summary>
        private static readonly FieldInfo ItemDbLookupField = AccessTools.Field(typeof(ItemDatabase), "itemLookup");
        /// <summary>
        /// Stays null if `Item` has no such method. The catalog filter then treats every item as
        /// valid to spawn.
        /// </summary>
        private static readonly MethodInfo ItemIsValidToSpawnMethod = AccessTools.Method(typeof(Item), "IsValidToSpawn");
        /// <summary>
        /// If this handle is null, `ApplyStatusEffect` treats every status as unaffected by
        /// difficulty and never rescales the amount.
        /// </summary>
        private static readonly MethodInfo StatusAffectedByDiffMethod = AccessTools.Method(typeof(CharacterAfflictions), "StatusAffectedByDifficultyMod");

        // --- OPTIONS PAR DÉFAUT ---
        public static readonly List<string> DefaultEffectBlacklist = new List<string> { "Petrify", "Curse", "Hunger", "Injury" };
        /// <summary>
        /// Entries are compared case-insensitively against either a catalog `Id` (cleaned prefab
        /// name) or a display name by the blacklist helpers below.
        /// </summary>
        public static readonly List<string> DefaultItemBlacklist = new List<string>
        {
            "Strange Gem", "AncientIdol", "BingBong", "Bugle", "Binoculars", "Compass", "Shell Big",
            "Flare", "Frog", "FrogLegs", "Guidebook", "Scorpion", "Torch", "Frisbee", "Pirate Compass",
            "ScoutsHonor", "ScoutEffigy", "Amulet_InfiniteStamina", "Bugle_Scoutmaster Variant", "Amulet_Healing",
            "Amulet_Clone", "Amulet_SuperJump", "BookOfBones", "RopeShooterAnti", "Anti-Rope Spool",
            "AntiZooka", "Berrynana Peel Blue Variant", "Berrynana Peel Brown Variant", "Berrynana Peel Pink Variant",
            "Berrynana Peel Yellow", "HealingDart Variant", "Flag_Plantable_Checkpoint", "Cure-All", "Cursed Skull",
            "Lantern_Faerie", "Item_Honeycomb", "Beehive", "PandorasBox", "RitualDagger",
            "SakuraDaruma", "SakuraBruceTheMeanie", "SakuraKamiShizuku", "SakuraHikariGoke"
        };

        /// <summary>
        /// Items exclus du vol malus Pickpocket.
        /// </summary>
        public static readonly List<string> DefaultPickpocketItemBlacklist = new List<string>
        {
            "Item_Coconut", "Frisbee", "BingBong", "AncientIdol", "EarlyWorm", "Frog", "Bugle",
            "Bugle_Scoutmaster Variant", "Amulet_Healing", "Amulet_InfiniteStamina", "Amulet_Clone",
            "Amulet_SuperJump", "SakuraDaruma", "SakuraBruceTheMeanie"
        };

        // --- LISTE COMPLÈTE DES EFFETS PEAK ---
        public static readonly List<StatusEffectOption> AllEffects = new List<StatusEffectOption>
        {
            new StatusEffectOption { Id = "Hot", StatusType = CharacterAfflictions.STATUSTYPE.Hot, DisplayName = "Brûlure", AllowForMasochiste = true },
            new StatusEffectOption { Id = "Poison", StatusType = CharacterAfflictions.STATUSTYPE.Poison, DisplayName = "Poison", AllowForMasochiste = true },
            new StatusEffectOption { Id = "Cold", StatusType = CharacterAfflictions.STATUSTYPE.Cold, DisplayName = "Froid (Gelure)", AllowForMasochiste = true },
            new StatusEffectOption { Id = "Drowsy", StatusType = CharacterAfflictions.STATUSTYPE.Drowsy, DisplayName = "Somnolence", AllowForMasochiste = true },
            new StatusEffectOption { Id = "Hunger", StatusType = CharacterAfflictions.STATUSTYPE.Hunger, DisplayName = "Faim", AllowForMasochiste = true },
            new StatusEffectOption { Id = "Injury", StatusType = CharacterAfflictions.STATUSTYPE.Injury, DisplayName = "Blessure", AllowForMasochiste = false },
            new StatusEffectOption { Id = "Curse", StatusType = CharacterAfflictions.STATUSTYPE.Curse, DisplayName = "Malédiction", AllowForMasochiste = true },
            new StatusEffectOption { Id = "Spores", StatusType = CharacterAfflictions.STATUSTYPE.Spores, DisplayName = "Spores", AllowForMasochiste = true },
            new StatusEffectOption { Id = "Petrify", StatusType = CharacterAfflictions.STATUSTYPE.Petrify, DisplayName = "Pétrification", AllowForMasochiste = true }
        };

        // --- MÉTHODES UTILITAIRES ITEMS ---
        public const string RANDOM_EFFECT_ID = "Random";

        /// <summary>
        /// Returns false, with `item` null, when the database, its lookup, or the id is missing. It
        /// also returns false when the id maps to a null entry, and when reflection throws, because
        /// the empty catch discards the exception.
        /// </summary>
        public static bool TryGetItemById(ushort itemId, out Item item)
        {
            item = null;
            try
            {
                object dbInstance = ItemDbInstanceProp?.GetValue(null);
                if (dbInstance != null)
                {
                    Dictionary<ushort, Item> lookup = ItemDbLookupField?.GetValue(dbInstance) as Dictionary<ushort, Item>;
                    if (lookup != null)
                    {
                        return lookup.TryGetValue(itemId, out item) && item != null;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Resolves a prefab name in two passes over the lookup. First it looks for an exact
        /// case-insensitive prefab-name match, returning the game's own casing, so "flare" becomes
        /// "Flare" if the game has "Flare". Only then does it try each alias against both the
        /// prefab name and the display name. Within a pass, the first match in dictionary
        /// enumeration order wins. If nothing matches or reading fails, `preferredPrefabName` comes
        /// back unchanged.
        /// </summary>
        public static string ResolveItemPrefabName(string preferredPrefabName, string[] fallbackAliases = null)
        {
            try
            {
                // Priorité au préfabriqué déclaré par le jeu via la base de données des items.
                object dbInstance = ItemDbInstanceProp?.GetValue(null);
                if (dbInstance != null)
                {
                    Dictionary<ushort, Item> lookup = ItemDbLookupField?.GetValue(dbInstance) as Dictionary<ushort, Item>;
                    if (lookup != null)
                    {
                        foreach (var entry in lookup)
                        {
                            Item itemRef = entry.Value;
                            if (itemRef == null || itemRef.gameObject == null)
                                continue;

                            string prefabNameFromGame = itemRef.gameObject.name;
                            if (string.Equals(prefabNameFromGame, preferredPrefabName, StringComparison.OrdinalIgnoreCase))
                                return prefabNameFromGame;
                        }

                        // Sinon, tenter des alias (nom interne peut varier selon le patch du jeu).
                        if (fallbackAliases != null && fallbackAliases.Length > 0)
                        {
                            foreach (var entry in lookup)
                            {
                                Item itemRef = entry.Value;
                                if (itemRef == null || itemRef.gameObject == null)
                                    continue;

                                string prefabNameFromGame = itemRef.gameObject.name;
                                // Computed once per item, outside the alias loop, because
                                // `GetItemDisplayName` may call into game code.
                                string displayName = GetItemDisplayName(itemRef);

                                for (int i = 0; i < fallbackAliases.Length; i++)
                                {
                                    string alias = fallbackAliases[i];
                                    if (string.Equals(prefabNameFromGame, alias, StringComparison.OrdinalIgnoreCase)
                                        || string.Equals(displayName, alias, StringComparison.OrdinalIgnoreCase))
                                    {
                                        return prefabNameFromGame;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Erreur résolution prefab item ({preferredPrefabName}) : {ex.Message}");
            }

            // The caller always gets a non-exception result. An unresolved name is returned as
            // given, possibly null if null was passed.
            return preferredPrefabName;
        }


        // --- MÉTHODES UTILITAIRES ---
        public static StatusEffectOption GetEffectById(string effectId)
        {
            // Blank and unknown ids both fall back to the first entry, Hot. Any id not in
            // `AllEffects`, including `RANDOM_EFFECT_ID`, therefore resolves to Hot here.
            if (string.IsNullOrWhiteSpace(effectId)) return AllEffects[0];
            return AllEffects.FirstOrDefault(e => e.Id.Equals(effectId.Trim(), StringComparison.OrdinalIgnoreCase)) ?? AllEffects[0];
        }

        /// <summary>
        /// Libellé affichable d'un id de sort de malus (inclut <see cref="RANDOM_EFFECT_ID"/>).
        /// </summary>
        public static string GetEffectDisplayName(string effectId)
        {
            // "Random" is checked before the lookup because `GetEffectById` would otherwise turn
            // it into Hot's display name.
            if (string.Equals(effectId, RANDOM_EFFECT_ID, StringComparison.OrdinalIgnoreCase))
                return "Aléatoire";
            return GetEffectById(effectId).DisplayName;
        }

        /// <summary>
        /// Sorts autorisés pour le Masochiste (hors blessure). <see cref="StatusEffectOption.AllowForMasochiste"/>
        /// regroupe la même liste que « Aléatoire » dans l'onglet Masochiste.
        /// </summary>
        public static List<StatusEffectOption> GetMasochisteEffectChoices()
        {
            // Yields eight of the nine entries, all except Injury, in `AllEffects` order. Hot
            // stays first, which the Masochiste fallback relies on.
            return AllEffects.Where(e => e.AllowForMasochiste).ToList();
        }

        /// <summary>
        /// Draws uniformly from the effects whose `Id` or `DisplayName` is not in the trimmed,
        /// case-insensitive blacklist. With `DefaultEffectBlacklist`, five effects remain (Hot,
        /// Poison, Cold, Drowsy, Spores) and `rng.Next(5)` picks index 0 to 4. A null or
        /// whitespace-only blacklist leaves all nine.
        /// </summary>
        public static StatusEffectOption RollRandomEffect(List<string> blacklistedEffectIds, System.Random rng)
        {
            HashSet<string> blacklist = new HashSet<string>(
                (blacklistedEffectIds ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()),
                StringComparer.OrdinalIgnoreCase);

            List<StatusEffectOption> allowed = AllEffects.Where(e => !blacklist.Contains(e.Id) && !blacklist.Contains(e.DisplayName)).ToList();
            // A blacklist covering every effect would make `rng.Next(0)` return 0 and index an
            // empty list. Falling back to the full list keeps a result possible.
            if (allowed.Count == 0) allowed = new List<StatusEffectOption>(AllEffects);

            return allowed[rng.Next(allowed.Count)];
        }

        /// <summary>
        /// "Random" draws from the eight Masochiste choices. Any other value is matched by trimmed
        /// id, and null, unknown ids and "Injury" (not among the choices) all fall back to
        /// `choices[0]`, which is Hot.
        /// </summary>
        public static StatusEffectOption ResolveMasochisteEffect(string configuredEffectId, System.Random rng)
        {
            List<StatusEffectOption> choices = GetMasochisteEffectChoices();
            if (string.Equals(configuredEffectId, RANDOM_EFFECT_ID, StringComparison.OrdinalIgnoreCase))
                return choices[rng.Next(choices.Count)];

            return choices.FirstOrDefault(e => e.Id.Equals(configuredEffectId?.Trim() ?? "", StringComparison.OrdinalIgnoreCase)) ?? choices[0];
        }

        /// <summary>
        /// Strips the `(Clone)` suffix Unity adds to instantiated objects, so live items compare
        /// equal to their prefabs. Example: " Flare (Clone) " trims to "Flare (Clone)", finds the
        /// suffix at index 6, keeps "Flare " and trims again to "Flare". Everything after the first
        /// "(Clone)" is dropped, and blank input gives "".
        /// </summary>
        public static string CleanItemKey(string rawName)
        {
            if (string.IsNullOrWhiteSpace(rawName)) return "";
            string key = rawName.Trim();
            int cloneIndex = key.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase);
            if (cloneIndex >= 0) key = key.Substring(0, cloneIndex).Trim();
            return key;
        }

        // Nom affichable côté jeu.
        // En debug, les Name localisés peuvent être "LOC:..." => on ignore ces cas.
        public static string GetItemDisplayName(Item item)
        {
            // Tries three sources in order: `GetName()`, then `UIData.itemName`, then the cleaned
            // object name. A null item gives "".
            if (item == null) return "";
            try
            {
                string name = item.GetName();
                // Names starting with "LOC:" or "NAME_" are treated as untranslated keys and
                // skipped, so matching falls through to `UIData`.
                if (!string.IsNullOrWhiteSpace(name)
                    && !name.StartsWith("LOC:", StringComparison.OrdinalIgnoreCase)
                    && !name.StartsWith("NAME_", StringComparison.OrdinalIgnoreCase))
                {
                    return name.Trim();
                }
            }
            catch { }

            // Reached both when `GetName` returned an unusable name and when it threw.
            if (item.UIData != null && !string.IsNullOrWhiteSpace(item.UIData.itemName))
                return item.UIData.itemName.Trim();

            return CleanItemKey(item.name);
        }

        /// <summary>
        /// Decides catalog membership. The order of checks is: null or blank name, skin or secret
        /// items, the `HiddenPrefabs` set, name-pattern filters, then the spawn-validity check.
        /// Only the last of these can be overridden, through `AllowsSoloOverride`.
        /// </summary>
        private static bool ShouldIncludeCatalogItem(Item item, string spawnName)
        {
            if (item == null || string.IsNullOrWhiteSpace(spawnName)) return false;

            // Exclure les items skin/secret (info bulle ou transformation)
            if (item.isSecretlyOtherItemPrefab != null) return false;
            // Exact-name exclusions. Several names here would also be caught by the pattern checks
            // below, so removing one from this set does not always bring it back into the catalog.
            if (HiddenPrefabs.Contains(spawnName)) return false;

            // Exclure les préfabs techniques/cachés
            if (spawnName.StartsWith("C_", StringComparison.OrdinalIgnoreCase)
                || spawnName.StartsWith("GuidebookPage", StringComparison.OrdinalIgnoreCase)
                || spawnName.StartsWith("Basketball", StringComparison.OrdinalIgnoreCase)
                || spawnName.StartsWith("Cheat ", StringComparison.OrdinalIgnoreCase)
                || spawnName.IndexOf("_Prop",       StringComparison.OrdinalIgnoreCase) >= 0
                || spawnName.EndsWith("_UNUSED",    StringComparison.OrdinalIgnoreCase)
                || spawnName.EndsWith("_TEMP",      StringComparison.OrdinalIgnoreCase)
                || spawnName.EndsWith("_Hidden",    StringComparison.OrdinalIgnoreCase))
                return false;

            // Exclure les items non valides au spawn, sauf exception solo/réseau
            bool validToSpawn = true;
            if (ItemIsValidToSpawnMethod != null)
            {
                // If the call throws, the item is kept, the same as when the method cannot be
                // found.
                try { validToSpawn = (bool)ItemIsValidToSpawnMethod.Invoke(item, null); }
                catch { validToSpawn = true; }
            }
            if (!validToSpawn)
            {
                if (!AllowsSoloOverride(item, spawnName))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Items masqués en réseau mais utilisables en solo : liste + flag <c>banInSolo</c> (ex. Bugle_Magic).
        /// </summary>
        private static bool AllowsSoloOverride(Item item, string spawnName)
        {
            // Names in `MultiplayerOverrideItems` pass regardless of network state or loot flags.
            if (MultiplayerOverrideItems.Contains(spawnName))
                return true;

            // Counts as solo when Photon is in offline mode, when not in a room, or when the
            // current room has at most one player. A room with two or more players returns false
            // right away.
            bool soloContext = PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom
                || (PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.PlayerCount <= 1);
            if (!soloContext)
                return false;

            try
            {
                // `GetComponent` may find no `LootData`. In that case, or if it throws, the item
                // stays excluded.
                LootData lootData = item.GetComponent<LootData>();
                if (lootData != null && lootData.banInSolo)
                    return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Catalogue des items de la base du jeu.
        /// Actualisation forcée toutes les ~15 s ou dès que le nombre d'items de la base change.
        /// </summary>
        public static List<CatalogItemOption> GetAllCatalogItems(bool forceRefresh = false)
        {
            // The -1 sentinel matches the initial `_lastItemDbCount`, so an unreadable database
            // alone does not force a rescan. An empty cache still forces one.
            int currentItemDbCount = -1;
            try
            {
                object dbInstance = ItemDbInstanceProp?.GetValue(null);
                if (dbInstance != null)
                {
                    Dictionary<ushort, Item> lookup = ItemDbLookupField?.GetValue(dbInstance) as Dictionary<ushort, Item>;
                    if (lookup != null)
                        currentItemDbCount = lookup.Count;
                }
            }
            catch { }

            // The cached list is reused only when all of these hold: no forced refresh, a
            // non-empty cache, an unchanged database count, and under 15 real-time seconds since
            // the last scan. The list itself is returned, not a copy, so callers must not modify
            // it.
            if (!forceRefresh && _cachedCatalogItems != null && _cachedCatalogItems.Count > 0
                && currentItemDbCount == _lastItemDbCount
                && Time.realtimeSinceStartup - _lastCatalogScanTime < 15f)
                return _cachedCatalogItems;

            // The timestamp and count are recorded before scanning. A scan that throws partway
            // still counts as fresh, and its partial result is cached for up to 15 seconds.
            _lastCatalogScanTime = Time.realtimeSinceStartup;
            _lastItemDbCount = currentItemDbCount;

            // Keys are the cleaned prefab names, compared case-insensitively. Two prefabs whose
            // names differ only in case or `(Clone)` suffix collapse into one entry.
            Dictionary<string, CatalogItemOption> byId = new Dictionary<string, CatalogItemOption>(StringComparer.OrdinalIgnoreCase);

            void TryRegisterItem(Item item)
            {
                if (item == null) return;

                string spawnName = CleanItemKey(item.name);
                if (!ShouldIncludeCatalogItem(item, spawnName)) return;

                string displayName = GetItemDisplayName(item);
                // Falling back to the spawn name keeps every entry sortable and shown with some
                // label.
                if (string.IsNullOrWhiteSpace(displayName)) displayName = spawnName;

                // First registration wins, so for duplicate spawn names the display name comes
                // from whichever item the enumeration reached first.
                if (!byId.ContainsKey(spawnName))
                {
                    byId[spawnName] = new CatalogItemOption
                    {
                        Id = spawnName,
                        DisplayName = displayName,
                        PrefabName = spawnName
                    };
                }
            }

            try
            {
                object dbInstance = ItemDbInstanceProp?.GetValue(null);
                if (dbInstance != null)
                {
                    Dictionary<ushort, Item> lookup = ItemDbLookupField?.GetValue(dbInstance) as Dictionary<ushort, Item>;
                    if (lookup != null && lookup.Count > 0)
                    {
                        foreach (var entry in lookup)
                            TryRegisterItem(entry.Value);
                    }
                    else if (ItemDbObjectsField?.GetValue(dbInstance) is IEnumerable<Item> objects)
                    {
                        foreach (Item dbItem in objects)
                            TryRegisterItem(dbItem);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Erreur lecture ItemDatabase : {ex.Message}");
            }

            // Sorted by display name using the current culture, then by id as a stable tiebreak
            // between entries with the same label.
            _cachedCatalogItems = byId.Values
                .OrderBy(x => x.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
                .ToList();

            return _cachedCatalogItems;
        }

        /// <summary>
        /// Draws uniformly from the catalog after removing blacklisted ids and display names. When
        /// Sakura Sanctuary is loaded but not active on the current island, its items are removed
        /// too. Two relaxations follow if nothing remains: first the blacklist is dropped but the
        /// Sakura filter kept, then the full catalog is used.
        /// </summary>
        public static CatalogItemOption RollRandomItem(List<string> blacklistedItemIds, System.Random rng)
        {
            List<CatalogItemOption> allItems = GetAllCatalogItems();

            // 1. Nettoyage de la liste noire(Anti-nulls)
            HashSet<string> blacklist = new HashSet<string>(
                (blacklistedItemIds ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()),
                StringComparer.OrdinalIgnoreCase);

            // Evaluated once so every item in the filter sees the same island state.
            bool excludeInactiveSakuraItems = SakuraSanctuaryCompat.IsLoaded && !SakuraSanctuaryCompat.IsActiveOnCurrentIsland();

            // 2. On garde les items non blacklistés et non Sakura inactifs sur l'île.
            List<CatalogItemOption> allowed = allItems.Where(it =>
                !blacklist.Contains(it.Id)
                && !blacklist.Contains(it.DisplayName)
                && (!excludeInactiveSakuraItems || !SakuraSanctuaryCompat.IsSakuraItemKey(it.Id))).ToList();

            // 3. Fallbacks successifs
            // Si tout est blacklisté, on ignore les items Sakura inactifs.
            if (allowed.Count == 0)
                allowed = allItems.Where(it => !excludeInactiveSakuraItems || !SakuraSanctuaryCompat.IsSakuraItemKey(it.Id)).ToList();

            // Si vraiment il n'y a rien (cas catastrophique), on prend l'intégralité du catalogue
            if (allowed.Count == 0)
                allowed = allItems;

            // 4. Sécurité finale : on évite le crash si allItems est vide (jeu pas chargé)
            if (allowed.Count > 0)
            {
                // Reached whenever the catalog has at least one item, so the coconut default below
                // only appears when the database could not be read or yielded nothing.
                return allowed[rng.Next(allowed.Count)];
            }

            // On renvoie un item par défaut pour éviter un crash
            return new CatalogItemOption { Id = "Coconut", DisplayName = "Noix de coco", PrefabName = "Coconut" };
        }

        /// <summary>
        /// Entries are compared untrimmed against the catalog `Id` and `DisplayName`, so " Flare"
        /// does not match "Flare" here. `IsItemInBlacklist` trims. Null or empty lists never match.
        /// </summary>
        public static bool IsItemBlacklisted(CatalogItemOption item, List<string> blacklist)
        {
            if (item == null || blacklist == null || blacklist.Count == 0) return false;
            for (int i = 0; i < blacklist.Count; i++)
            {
                string blacklisted = blacklist[i];
                if (string.IsNullOrWhiteSpace(blacklisted)) continue;
                if (blacklisted.Equals(item.Id, StringComparison.OrdinalIgnoreCase) ||
                    blacklisted.Equals(item.DisplayName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Works on a live `Item` rather than a catalog entry. It checks each trimmed entry against
        /// five names: the cleaned object name, the cleaned secret-prefab name, the display name,
        /// the `UIData` name, and the Minecraft food name, bare or with the "MCFood_" prefix. Empty
        /// names are skipped, so a blank entry never matches an unnamed item.
        /// </summary>
        public static bool IsItemInBlacklist(Item item, List<string> blacklist)
        {
            if (item == null || blacklist == null || blacklist.Count == 0) return false;

            string cleanedName = CleanItemKey(item.name);
            string transformedName = item.isSecretlyOtherItemPrefab != null ? CleanItemKey(item.isSecretlyOtherItemPrefab.name) : "";
            string displayName = GetItemDisplayName(item);
            string uiDataName = item.UIData != null ? (item.UIData.itemName ?? "").Trim() : "";

            // The return value is ignored. Only a non-empty `foodName` takes part in the
            // comparisons.
            FoodItemHelper.TryGetMinecraftFoodInfo(item,
                out string foodName,
                out _);

            for (int i = 0; i < blacklist.Count; i++)
            {
                string blacklisted = blacklist[i]?.Trim();
                if (string.IsNullOrEmpty(blacklisted)) continue;

                if ((!string.IsNullOrEmpty(cleanedName) && blacklisted.Equals(cleanedName, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(transformedName) && blacklisted.Equals(transformedName, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(displayName) && blacklisted.Equals(displayName, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(uiDataName) && blacklisted.Equals(uiDataName, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(foodName) && (blacklisted.Equals(foodName, StringComparison.OrdinalIgnoreCase) || blacklisted.Equals("MCFood_" + foodName, StringComparison.OrdinalIgnoreCase))))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Vrai si l’item tenu matche la cible configurée.
        /// - Priorise toujours l’item id (`item.name`)
        /// - Matche aussi la nourriture Minecraft (nom ou préfixe `MCFood_`)
        /// - Fallback sur le nom affiché (`GetItemDisplayName`)
        /// </summary>
        public static bool IsItemMatching(Item heldItem, string targetItemId, string targetItemDisplayName)
        {
            // The id checks run only when `targetItemId` is non-blank. The display-name check runs
            // only when `targetItemDisplayName` is non-blank. If both are blank, the result is
            // false.
            if (heldItem == null) return false;

            string heldId = CleanItemKey(heldItem.name);

            if (!string.IsNullOrWhiteSpace(targetItemId))
            {
                // L'id brut correspond directement
                if (heldId.Equals(targetItemId, StringComparison.OrdinalIgnoreCase))
                    return true;

                // Si l'item transforme un item sécrétement en une autre forme
                if (heldItem.isSecretlyOtherItemPrefab != null)
                {
                    // Matching the secret prefab lets a disguised item count as the item it stands
                    // in for when a target id is configured.
                    string transformedPrefab = CleanItemKey(heldItem.isSecretlyOtherItemPrefab.name);
                    if (transformedPrefab.Equals(targetItemId, StringComparison.OrdinalIgnoreCase))
                        return true;
                }

                // Nourriture Minecraft : nom ou préfixe MCFood_
                if (FoodItemHelper.TryGetMinecraftFoodInfo(heldItem, out string foodName, out _))
                {
                    // Accepts the configured id either as the bare food name or with the "MCFood_"
                    // prefix, so both spellings in the config reach the same item.
                    if (!string.IsNullOrEmpty(foodName) && 
                        (targetItemId.Equals(foodName, StringComparison.OrdinalIgnoreCase) || 
                         targetItemId.Equals("MCFood_" + foodName, StringComparison.OrdinalIgnoreCase)))
                    {
                        return true;
                    }
                }
            }

            // Essai sur le nom final affiché par le jeu (y compris les noms custom du sanctuaire Sakura)
            if (!string.IsNullOrWhiteSpace(targetItemDisplayName))
            {
                // Reached when no id check succeeded. This also covers a non-blank target id that
                // matched nothing.
                string heldDisplay = GetItemDisplayName(heldItem);
                if (!string.IsNullOrWhiteSpace(heldDisplay)
                    && heldDisplay.Equals(targetItemDisplayName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        // --- APPLICATION DU MALUS ---
        public static void ApplyStatusEffect(Character targetChar, string effectId, float amount, bool exactAmount = false)
        {
            // Does nothing for a null character, a character still in the airport, or amounts of
            // 0.0001 or less, including negatives.
            if (targetChar == null || targetChar.inAirport || amount <= 0.0001f) return;
            CharacterAfflictions afflictions = targetChar.refs?.afflictions;
            if (afflictions == null) return;

            // The effect id is resolved through `GetEffectById`, so unknown ids and "Random" apply
            // Hot.
            StatusEffectOption effect = GetEffectById(effectId);
            CharacterAfflictions.STATUSTYPE statType = effect.StatusType;

            try
            {
                float adjustedAmount = amount;

                // Applique les malus via AddStatus en ajustant du malus Ascension 
                if (exactAmount)
                {
                    // If the difficulty check is unavailable, the amount is passed through
                    // unscaled even when `exactAmount` is set.
                    bool isAffected = false;
                    if (StatusAffectedByDiffMethod != null)
                    {
                        isAffected = (bool)StatusAffectedByDiffMethod.Invoke(afflictions, new object[] { statType });
                    }
                    
                    if (isAffected)
                    {
                        // Le jeu va accélérer l'effet via le multiplicateur d'Ascension.
                        // On divise d'avance pour obtenir l'impact exact voulu !
                        float damageMultiplier = Ascents.etcDamageMultiplier;
                        // Multipliers at or below 0.001 skip the division, avoiding a huge or
                        // infinite amount. Example: amount 0.1 with a multiplier of 2 passes 0.05
                        // to `AddStatus`.
                        if (damageMultiplier > 0.001f)
                        {
                            adjustedAmount = amount / damageMultiplier;
                        }
                    }
                }

                // Sécurité : minimum strict de 0.01f pour la Pétrification
                if (statType == CharacterAfflictions.STATUSTYPE.Petrify && adjustedAmount < 0.01f)
                {
                    // The floor applies after any Ascension scaling. A Petrify request of 0.005 is
                    // raised to 0.01, and so is one scaled down below 0.01.
                    adjustedAmount = 0.01f;
                }

                // Any exception from reflection or `AddStatus` is logged with the effect id and
                // the original amount, then swallowed.
                afflictions.AddStatus(statType, adjustedAmount, false, true, true, false, false);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Erreur ApplyStatusEffect ({effectId}, {amount}) : {ex.Message}");
            }
        }

        // --- FILTRES & VALIDATION ---
        // Préfabs retirés du catalogue (non obtenables en jeu ou purement techniques)
        private static readonly HashSet<string> HiddenPrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // Préfabs techniques/cachés (Guidebook, etc.)
            "ClimbingChalk", "Climbing Chalk", "Clusterberry_UNUSED",
            "FireWood", "GuidebookPage_13_FirstTeams", "Megaphone",
            "Mushroom Glow", "Weird Shroom", "Stone", "Skull",
            "Warpsketball", "Basketball", "Cheat Compass", "Cheat Compass 1",
            "BingBong_Prop Variant", "Binoculars_Prop", "Bugle_Prop Variant",
            "GuidebookPage", "GuidebookPageScroll Variant", "Lollipop_Prop",
            "Mandrake_Hidden", "Parasol_Roots Variant", "Parachute", "AUTOPARACHUTE",
            "ScoutCookies_Vanilla", "Warp Compass", "RescueHook_Infinite",
            "ScoutmasterSoul", "Passport"
        };

        /// <summary>
        /// Names that pass the catalog's spawn-validity check unconditionally, even in multiplayer.
        /// </summary>
        private static readonly HashSet<string> MultiplayerOverrideItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Fannypack",
            "Cursed Skull",
            "Bugle_Magic",
            "ScoutEffigy",
            "HealingDart Variant",
            "RitualDagger"
        };

        /// <summary>
        /// Shared by every caller of `GetAllCatalogItems`. There is no locking, so it assumes calls
        /// come from Unity's main thread.
        /// </summary>
        private static List<CatalogItemOption> _cachedCatalogItems = null;
        /// <summary>
        /// The -999 start makes the first call's elapsed time exceed 15 seconds. The null cache
        /// forces that first scan anyway.
        /// </summary>
        private static float _lastCatalogScanTime = -999f;
        /// <summary>
        /// Holds the database count from the last scan. A change in that count triggers a rescan
        /// even within the 15-second window.
        /// </summary>
        private static int _lastItemDbCount = -1;
    }
}
