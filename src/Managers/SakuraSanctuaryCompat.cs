using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace PeakChallengeMod.Managers
{
    /// <summary>
    /// Compatibilité (dépendance optionnelle) avec le mod Sakura Sanctuary : reconnaît ses objets par leur clé.
    /// </summary>
    public static class SakuraSanctuaryCompat
    {
        private const string SakuraSanctuaryGuid = "mirts.SakuraSanctuary";
        private const string SakuraKeyPrefix = "Sakura";

        /// <summary>Clés des aliments et boissons Sakura que FoodItemHelper classe.</summary>
        private static readonly HashSet<string> SakuraFoodOrDrinkKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "SakuraSakuranbo", "SakuraDango", "SakuraYakiDango", "SakuraMatcha", "SakuraShiitake", "SakuraTsukiyotake",
            "SakuraOnigiri", "SakuraKamiShizuku", "SakuraMochi", "SakuraBruceTheMeanie", "SakuraTaiyaki"
        };

        public static bool IsLoaded { get; private set; }

        /// <summary>Détecte Sakura Sanctuary. Aucun patch de son code n'est nécessaire, aucun n'est appliqué.</summary>
        public static void Initialize(Harmony harmony)
        {
            IsLoaded = Chainloader.PluginInfos.ContainsKey(SakuraSanctuaryGuid);
            Plugin.Log.LogInfo(IsLoaded
                ? "[Sakura Sanctuary] Mod détecté : ses objets sont reconnus par les règles de nourriture."
                : "[Sakura Sanctuary] Mod absent : compatibilité désactivée.");
        }

        public static bool TryGetSakuraItemId(Item item, out string sakuraItemId)
        {
            sakuraItemId = null;
            if (!IsLoaded || item == null) return false;

            string key = CursedItemAndEffectHelper.CleanItemKey(item.name);
            if (!IsSakuraItemKey(key)) return false;

            sakuraItemId = key;
            return true;
        }

        public static bool IsSakuraItemKey(string key)
        {
            return !string.IsNullOrEmpty(key) && key.StartsWith(SakuraKeyPrefix, StringComparison.Ordinal);
        }

        public static bool IsSakuraFoodOrDrinkKey(string key)
        {
            return key != null && SakuraFoodOrDrinkKeys.Contains(key);
        }

        /// <summary>Le contenu Sakura est présent sur l'île quand un objet vivant porte une clé Sakura.</summary>
        public static bool IsActiveOnCurrentIsland()
        {
            if (Item.ALL_ITEMS == null) return false;
            foreach (Item item in Item.ALL_ITEMS)
            {
                if (item != null && IsSakuraItemKey(CursedItemAndEffectHelper.CleanItemKey(item.name))) return true;
            }
            return false;
        }
    }
}
