/*
 * Sorts game items into diet and challenge categories: food or drink, vegan-allowed, cooked,
 * fruit, poisonous, sweet or drink, meat, healing, and forbidden for the purist challenge. Each
 * predicate tries several sources in a fixed order and returns at the first one that decides. The
 * sources are the Sakura item id, the item's cooking state, item tags, the food id and cook stage
 * from TryGetMinecraftFoodInfo, the action array read by GetActions, and substring matches through
 * ActiveChallengeTracker.ItemNameContains. Because of that order, moving a check changes which
 * source wins when they disagree. Every public method gives false or an empty array for a null
 * item.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace PeakChallengeMod.Managers;

public static class FoodItemHelper
{
    /// <summary>
    /// Reflection handle to Item's "itemActions" field, resolved once when the class is first used.
    /// If AccessTools finds no such field it stays null, and GetActions then returns an empty array
    /// for every item.
    /// </summary>
    private static readonly FieldInfo ItemActionsField = AccessTools.Field(typeof(Item), "itemActions");

    /// <summary>
    /// Never returns null, so callers can foreach over the result directly. The array itself can
    /// still hold null entries: HasCustomModFoodAction skips them explicitly, and the `is` tests
    /// elsewhere are false for null.
    /// </summary>
    public static ItemActionBase[] GetActions(Item item)
    {
        if (item == null || ItemActionsField == null)
        {
            return Array.Empty<ItemActionBase>();
        }

        // A field that holds null comes back as an empty array rather than null, which keeps the
        // null-free guarantee.
        return (ItemActionBase[])ItemActionsField.GetValue(item) ?? Array.Empty<ItemActionBase>();
    }

    /// <summary>
    /// Reports true only when a non-empty food id was found. The id comes from a marker component
    /// found by type name or, if none exists, from a name prefix. cookStage always starts from the
    /// cooking component, and only the marker's Stage property can replace it.
    /// </summary>
    public static bool TryGetMinecraftFoodInfo(Item item, out string foodId, out int cookStage)
    {
        foodId = null;
        cookStage = 0;

        if (item == null)
        {
            return false;
        }

        if (item.cooking != null)
        {
            // Takes the larger of the two cook counters, e.g. timesCookedLocal 0 and preCooked 1
            // give 1. This value survives when there is no marker, when the marker has no Stage
            // property, or when reading Stage throws.
            cookStage = Mathf.Max(item.cooking.timesCookedLocal, item.cooking.preCooked);
        }

        // The component type is matched by its full name string rather than by a type reference,
        // so nothing here needs that type at compile time.
        foreach (MonoBehaviour behaviour in item.GetComponents<MonoBehaviour>())
        {
            if (behaviour == null)
            {
                continue;
            }

            Type type = behaviour.GetType();
            if (type.FullName != "MinecraftFoods.FoodMarker")
            {
                continue;
            }

            // Both members are looked up on every call. A missing field leaves foodId null, which
            // makes the method return false below.
            FieldInfo idField = AccessTools.Field(type, "foodId");
            if (idField != null)
            {
                foodId = idField.GetValue(behaviour) as string;
            }

            PropertyInfo stageProperty = AccessTools.Property(type, "Stage");
            if (stageProperty != null)
            {
                // Any exception from reading or converting Stage is swallowed, and the stage taken
                // from the cooking component is kept.
                try
                {
                    cookStage = Convert.ToInt32(stageProperty.GetValue(behaviour));
                }
                catch
                {
                }
            }

            // Returns at the first marker component found. A marker with an empty id gives false
            // without trying the name fallback.
            return !string.IsNullOrEmpty(foodId);
        }

        // Name fallback. For example, "MCFood_Baked_Potato (1)" becomes "Baked_Potato " after the
        // prefix and is cut at '('. Trimming and lower-casing then give "baked_potato". On this
        // path cookStage comes only from the cooking component.
        string name = item.name ?? "";
        int markerIndex = name.IndexOf("MCFood_", StringComparison.OrdinalIgnoreCase);
        if (markerIndex >= 0)
        {
            string id = name.Substring(markerIndex + "MCFood_".Length);
            int parenIndex = id.IndexOf('(');
            if (parenIndex >= 0)
            {
                id = id.Substring(0, parenIndex);
            }

            foodId = id.Trim().ToLowerInvariant();
            // A name ending right after the prefix, such as "MCFood_", trims to an empty id and
            // returns false.
            return !string.IsNullOrEmpty(foodId);
        }

        return false;
    }

    /// <summary>
    /// Checks each action's runtime full type name against a fixed set, with exact, case-sensitive
    /// comparison. The first match returns true.
    /// </summary>
    public static bool HasCustomModFoodAction(Item item)
    {
        if (item == null)
        {
            return false;
        }

        foreach (ItemActionBase action in GetActions(item))
        {
            if (action == null)
            {
                continue;
            }

            string typeName = action.GetType().FullName ?? "";
            if (typeName == "MinecraftFoods.FoodEatAction" ||
                typeName == "WakeBerry.Behaviours.Action_WakeUp" ||
                typeName == "SakuraSanctuary.Game.KamiDrink" ||
                typeName == "SakuraSanctuary.Game.BruceMeanie")
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The order is: the Sakura id decides alone, stick names are rejected, then the marker, tags,
    /// a hunger-restoring action, custom actions, and finally name keywords.
    /// </summary>
    public static bool IsFoodOrDrink(Item item)
    {
        if (item == null)
        {
            return false;
        }

        // Every Sakura item is answered only by IsSakuraFoodOrDrinkKey, and none of the later
        // checks run for it.
        if (SakuraSanctuaryCompat.TryGetSakuraItemId(item, out string sakuraItemId))
        {
            return SakuraSanctuaryCompat.IsSakuraFoodOrDrinkKey(sakuraItemId);
        }

        // Checked before the tag, action and keyword tests, so a stick is rejected even if it
        // carries a food tag or a hunger action.
        if (ActiveChallengeTracker.ItemNameContains(item, "popcicle stick", "popsicle stick", "palito de", "patyczek od loda"))
        {
            return false;
        }

        if (TryGetMinecraftFoodInfo(item, out _, out _))
        {
            return true;
        }

        // Any one of the four tags is enough.
        if ((item.itemTags & (ItemTags.Bird | ItemTags.Berry | ItemTags.Mushroom | ItemTags.Meat)) != 0)
        {
            return true;
        }

        foreach (ItemActionBase action in GetActions(item))
        {
            if (action is Action_RestoreHunger)
            {
                return true;
            }
        }

        if (HasCustomModFoodAction(item))
        {
            return true;
        }

        // Last resort. The "mcfood_" entry catches names that carry the prefix but gave no id in
        // TryGetMinecraftFoodInfo, such as a bare "MCFood_".
        return ActiveChallengeTracker.ItemNameContains(
            item,
            "berry", "baie", "bubberry", "blubbaie", "wakeberry", "baieallo",
            "mushroom", "champignon", "antigravshroom", "food", "meat",
            "egg", "honey", "hotdog", "hot-dog", "glizzy", "steamie",
            "alldressed", "all-dressed", "marshmallow", "soda", "drink",
            "energy", "milk", "coconut", "banana", "apple", "fruit",
            "root", "stew", "soup", "lollipop", "icrecream", "icecream",
            "ice lolly", "gobstopper", "gob_stopper", "gob stopper", "candy", "chrisps",
            "chips", "beans", "drumstick", "chickenleg",
            "watermelon", "melon", "poutine", "bigjoe", "big joe",
            "gros joe", "pawcake", "paw cake", "pudding", "pouding",
            "cheesecurd", "cheese curd", "fromage en grains", "tourtiere", "tourtière", "maple",
            "érable", "hostcutting", "host cutting", "hostie", "papino", "toffee",
            "taffy", "coffeebar", "coffee bar", "fudge", "sucre à la crème",
            "sprucebeer", "spruce beer", "bière d'épinette",
            "partydadd", "party dadd",
            "mcfood_");
    }

    /// <summary>
    /// The order is: Sakura allowlist, marker allowlist, a "sports drink" allowance, Bird or Meat
    /// tags deny, an animal, dairy and sweets name list denies, Berry or Mushroom tags allow, plant
    /// names allow, and anything else gives false.
    /// </summary>
    public static bool IsVeganAllowed(Item item)
    {
        if (item == null)
        {
            return false;
        }

        if (SakuraSanctuaryCompat.TryGetSakuraItemId(item, out string sakuraItemId))
        {
            // Any Sakura id not listed here, including unknown ones, is not allowed.
            return sakuraItemId switch
            {
                "SakuraSakuranbo" => true,
                "SakuraDango" => true,
                "SakuraYakiDango" => true,
                "SakuraMatcha" => true,
                "SakuraShiitake" => true,
                "SakuraTsukiyotake" => true,
                "SakuraOnigiri" => true,
                "SakuraKamiShizuku" => true,
                "SakuraMochi" => true,
                "SakuraBruceTheMeanie" => true,
                _ => false
            };
        }

        // When a food id is found the switch decides alone, so an unlisted id like "beef" gives
        // false without the name checks being run.
        if (TryGetMinecraftFoodInfo(item, out string foodId, out _))
        {
            return foodId switch
            {
                "apple" => true,
                "bread" => true,
                "melon_slice" => true,
                "pumpkin_pie" => true,
                "sweet_berries" => true,
                "beetroot_soup" => true,
                "mushroom_stew" => true,
                "golden_carrot" => true,
                "glow_berries" => true,
                "chorus_fruit" => true,
                "baked_potato" => true,
                "golden_apple" => true,
                "carrot" => true,
                "potato" => true,
                "poisonous_potato" => true,
                "beetroot" => true,
                "suspicious_stew" => true,
                _ => false
            };
        }

        // Placed ahead of the tag and name denials, so an item whose name contains "sports drink"
        // is allowed whatever its tags.
        if (ActiveChallengeTracker.ItemNameContains(item, "sports drink"))
        {
            return true;
        }

        if ((item.itemTags & (ItemTags.Bird | ItemTags.Meat)) != 0)
        {
            return false;
        }

        // This denial runs before the Berry/Mushroom tag allowance. For example, a berry-tagged
        // item whose name contains "honey" is still rejected.
        if (ActiveChallengeTracker.ItemNameContains(
            item,
            "egg", "oeuf", "honey", "miel", "hotdog", "hot-dog", "glizzy", "steamie", "alldressed", "all-dressed",
            "bird", "oiseau", "meat", "viande", "chicken", "drumstick", "pork", "porkchop", "beef", "steak",
            "mutton", "rabbit", "fish", "cod", "salmon", "pufferfish", "crab", "tick", "frog", "spider_eye",
            "rotten_flesh", "marshmallow", "milk", "cheese", "fromage", "curds", "poutine", "tourtiere", "tourtière",
            "soda", "energy", "sprucebeer", "spruce beer", "ice lolly", "icecream", "gobstopper", "gob_stopper", "gob stopper",
            "candy", "chocolate", "cookie", "cake", "pie", "pouding", "bigjoe", "big joe", "gros joe",
            "pawcake", "paw cake", "partydadd", "party dadd", "papino", "toffee", "taffy", "fudge", "sucre à la crème",
            "hostcutting", "host cutting", "hostie", "packaged", "ration"))
        {
            return false;
        }

        if ((item.itemTags & (ItemTags.Berry | ItemTags.Mushroom)) != 0)
        {
            return true;
        }

        return ActiveChallengeTracker.ItemNameContains(
            item,
            "berry", "baie", "bubberry", "blubbaie", "wakeberry", "baieallo",
            "mushroom", "champignon", "antigravshroom", "napberry", "medicinal root",
            "mandrake", "scorchberry", "root", "racine", "herb", "plant", "carrot",
            "potato", "turnip", "beetroot", "aloe vera", "watermelon", "melon",
            "apple", "banana", "coconut", "fruit");
    }

    /// <summary>
    /// Any positive cook counter counts at once. Otherwise Sakura ids decide alone, then the
    /// marker's stage or id, then name keywords.
    /// </summary>
    public static bool IsCooked(Item item)
    {
        if (item == null)
        {
            return false;
        }

        if (item.cooking != null &&
            (item.cooking.timesCookedLocal > 0 || item.cooking.preCooked > 0))
        {
            return true;
        }

        if (SakuraSanctuaryCompat.TryGetSakuraItemId(item, out string sakuraItemId))
        {
            // The Sakura list is exclusive: an unlisted Sakura id is uncooked, and the name
            // keywords are not checked.
            return sakuraItemId == "SakuraYakiDango" ||
                   sakuraItemId == "SakuraOnigiri" ||
                   sakuraItemId == "SakuraTaiyaki" ||
                   sakuraItemId == "SakuraMochi";
        }

        if (TryGetMinecraftFoodInfo(item, out string foodId, out int cookStage))
        {
            // Reaching here means both counters were zero or less. A stage of 1 or more can
            // therefore only come from the marker's Stage property.
            if (cookStage >= 1)
            {
                return true;
            }

            // Listed ids count as cooked even at stage 0. Unlisted ids fall through to the name
            // check rather than returning false.
            switch (foodId)
            {
                case "baked_potato":
                case "bread":
                case "cake":
                case "cookie":
                case "pumpkin_pie":
                case "rabbit_stew":
                case "cooked_beef":
                case "mushroom_stew":
                case "cooked_mutton":
                case "beetroot_soup":
                case "cooked_rabbit":
                case "cooked_salmon":
                case "suspicious_stew":
                case "cooked_porkchop":
                case "cooked_chicken":
                case "cooked_cod":
                    return true;
            }
        }

        return ActiveChallengeTracker.ItemNameContains(
            item,
            "cooked", "roasted", "grilled", "baked", "cuit", "poutine",
            "tourtiere", "tourtière", "alldressed", "all-dressed", "steamie", "glizzy",
            "pouding", "poor man's pudding", "poor man pudding");
    }

    public static bool IsFruit(Item item)
    {
        if (item == null)
        {
            return false;
        }

        // Only this one Sakura id counts as fruit, and the other checks are skipped for Sakura
        // items.
        if (SakuraSanctuaryCompat.TryGetSakuraItemId(item, out string sakuraItemId))
        {
            return string.Equals(sakuraItemId, "SakuraSakuranbo", StringComparison.OrdinalIgnoreCase);
        }

        // The Berry tag is enough on its own and is checked before the marker id.
        if ((item.itemTags & ItemTags.Berry) != 0)
        {
            return true;
        }

        // Unlisted marker ids are not rejected here; they go on to the name keywords.
        if (TryGetMinecraftFoodInfo(item, out string foodId, out _))
        {
            switch (foodId)
            {
                case "apple":
                case "golden_apple":
                case "enchanted_golden_apple":
                case "melon_slice":
                case "sweet_berries":
                case "glow_berries":
                case "chorus_fruit":
                    return true;
            }
        }

        return ActiveChallengeTracker.ItemNameContains(
            item,
            "berry", "baie", "bubberry", "blubbaie", "wakeberry", "baieallo",
            "fruit", "apple", "banana", "coconut", "orange", "mango",
            "peach", "pear", "watermelon", "melon", "pineapple", "grape",
            "plum", "chorus");
    }

    /// <summary>
    /// Passes if either test does. For example, a cooked meat item is allowed through IsCooked even
    /// though it is not fruit.
    /// </summary>
    public static bool IsRestrictedDietAllowed(Item item)
    {
        return IsFruit(item) || IsCooked(item);
    }

    /// <summary>
    /// Unlike most predicates, this one does not let the Sakura id decide alone. Marker, name,
    /// Sakura id, action and name checks all run in turn until one returns true.
    /// </summary>
    public static bool IsPoisonousFood(Item item)
    {
        if (item == null)
        {
            return false;
        }

        if (TryGetMinecraftFoodInfo(item, out string foodId, out int cookStage))
        {
            // A marker stage of 2 or more returns true for any id. For example, "bread" with Stage
            // 2 counts as poisonous.
            if (cookStage >= 2)
            {
                return true;
            }

            if (foodId == "pufferfish" ||
                foodId == "spider_eye" ||
                foodId == "rotten_flesh" ||
                foodId == "poisonous_potato" ||
                foodId == "suspicious_stew")
            {
                return true;
            }

            // Raw meats count only at stage 0. At stage 1, "chicken" skips this switch and the
            // later checks decide.
            if (cookStage == 0)
            {
                switch (foodId)
                {
                    case "chicken":
                    case "beef":
                    case "porkchop":
                    case "mutton":
                    case "rabbit":
                    case "salmon":
                    case "cod":
                    case "tropical_fish":
                        return true;
                }
            }
        }

        // The purple berry names count only while timesCookedLocal is zero or below; preCooked is
        // not consulted here.
        if (ActiveChallengeTracker.ItemNameContains(
            item,
            "bub berry purple", "purple bubberry", "blubbaie violet", "purple_bub_berry") &&
            (item.cooking == null ||
            item.cooking.timesCookedLocal <= 0))
        {
            return true;
        }

        if (SakuraSanctuaryCompat.TryGetSakuraItemId(item, out string sakuraItemId) &&
            string.Equals(sakuraItemId, "SakuraTsukiyotake", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // An action triggers on any of three things: a status change that raises Poison by a
        // positive amount, an inflict-poison action, or the random mushroom effect.
        foreach (ItemActionBase action in GetActions(item))
        {
            if (action is Action_ModifyStatus modifyStatus
                && modifyStatus.statusType == CharacterAfflictions.STATUSTYPE.Poison
                && modifyStatus.changeAmount > 0f)
            {
                return true;
            }

            if (action is Action_InflictPoison)
            {
                return true;
            }

            if (action is Action_RandomMushroomEffect)
            {
                return true;
            }
        }

        return ActiveChallengeTracker.ItemNameContains(
            item,
            "poison", "toxic", "venom", "rotten", "burnt",
            "charred", "toadstool", "deathcap", "pufferfish",
            "spider_eye", "spider eye", "poisonous_potato", "poisonous potato");
    }

    /// <summary>
    /// Sakura ids decide alone from the list below. Listed marker ids return true, and other ids
    /// fall through to the name keywords.
    /// </summary>
    public static bool IsSweetOrDrink(Item item)
    {
        if (item == null)
        {
            return false;
        }

        if (SakuraSanctuaryCompat.TryGetSakuraItemId(item, out string sakuraItemId))
        {
            return sakuraItemId == "SakuraDango" ||
                   sakuraItemId == "SakuraYakiDango" ||
                   sakuraItemId == "SakuraMatcha" ||
                   sakuraItemId == "SakuraTaiyaki" ||
                   sakuraItemId == "SakuraMochi" ||
                   sakuraItemId == "SakuraKamiShizuku";
        }

        if (TryGetMinecraftFoodInfo(item, out string foodId, out _))
        {
            switch (foodId)
            {
                case "cookie":
                case "cake":
                case "sweet_berries":
                case "pumpkin_pie":
                case "golden_apple":
                case "enchanted_golden_apple":
                case "milk_bucket":
                case "honey_bottle":
                    return true;
            }
        }

        // "tea" is also found inside "steak" and "steamie", so it counts only without them.
        return (ActiveChallengeTracker.ItemNameContains(item, "tea") && !ActiveChallengeTracker.ItemNameContains(item, "steak", "steam")) ||
            ActiveChallengeTracker.ItemNameContains(
            item,
            "soda", "drink", "energy", "juice", "milk", "coffee", "potion", "elixir",
            "sprucebeer", "spruce beer", "bière d'épinette", "lollipop", "ice lolly", "icecream", "gobstopper", "gob_stopper", "gob stopper",
            "candy", "sugar", "sweet", "honey", "miel", "marshmallow", "guimauve", "chocolate",
            "cookie", "cake", "pie", "donut", "syrup", "bar", "bigjoe", "big joe", "gros joe",
            "pawcake", "paw cake", "pudding", "pouding", "maple", "érable", "toffee", "taffy",
            "fudge", "sucre à la crème", "papino", "partydadd", "party dadd");
    }

    public static bool IsMeatFood(Item item)
    {
        if (item == null)
        {
            return false;
        }

        // Every Sakura item is treated as non-meat, whatever its name or tags.
        if (SakuraSanctuaryCompat.TryGetSakuraItemId(item, out _))
        {
            return false;
        }

        // Only the Meat tag is tested here. Bird-tagged items depend on name keywords such as
        // "bird".
        if ((item.itemTags & ItemTags.Meat) != 0)
        {
            return true;
        }

        if (TryGetMinecraftFoodInfo(item, out string foodId, out _))
        {
            // Unlisted marker ids still reach the name keywords below.
            switch (foodId)
            {
                case "beef":
                case "cooked_beef":
                case "chicken":
                case "cooked_chicken":
                case "mutton":
                case "cooked_mutton":
                case "porkchop":
                case "cooked_porkchop":
                case "rabbit":
                case "cooked_rabbit":
                case "rabbit_stew":
                case "cod":
                case "cooked_cod":
                case "salmon":
                case "cooked_salmon":
                case "pufferfish":
                case "tropical_fish":
                case "spider_eye":
                case "rotten_flesh":
                    return true;
            }
        }

        // "ham" is also found inside "champignon", so it counts only without it.
        return (ActiveChallengeTracker.ItemNameContains(item, "ham") && !ActiveChallengeTracker.ItemNameContains(item, "champignon")) ||
            ActiveChallengeTracker.ItemNameContains(
            item,
            "meat", "viande", "bird", "chicken", "drumstick", "chickenleg", "turkey", "duck",
            "hotdog", "hot-dog", "glizzy", "steamie", "alldressed", "all-dressed", "sausage",
            "tourtiere", "tourtière", "steak", "flesh", "bacon", "pork", "porkchop",
            "beef", "mutton", "rabbit", "cod", "salmon", "pufferfish", "tropical_fish",
            "crab", "frog", "scorpion", "bug", "worm", "spider_eye", "spider eye");
    }

    /// <summary>
    /// A Sakura item heals only if it has this one id. Otherwise the checks are marker ids, then
    /// name keywords, then the item's actions.
    /// </summary>
    public static bool IsHealingItem(Item item)
    {
        if (item == null)
        {
            return false;
        }

        if (SakuraSanctuaryCompat.TryGetSakuraItemId(item, out string sakuraItemId))
        {
            return string.Equals(sakuraItemId, "SakuraKamiShizuku", StringComparison.OrdinalIgnoreCase);
        }

        if (TryGetMinecraftFoodInfo(item, out string foodId, out _))
        {
            if (foodId == "golden_apple" ||
                foodId == "enchanted_golden_apple" ||
                foodId == "honey_bottle" ||
                foodId == "milk_bucket")
            {
                return true;
            }
        }

        if (ActiveChallengeTracker.ItemNameContains(
            item,
            "bandage", "bandaid", "plaster", "tirita", "curita", "medkit", "firstaid",
            "first_aid", "antidote", "heal", "medicine", "medicinal root", "pill", "syringe",
            "salve", "splint", "cure", "remedy", "panacea", "golden_apple", "golden apple",
            "honey_bottle", "honey bottle", "milk_bucket", "milk bucket"))
        {
            return true;
        }

        // Clearing all statuses, or lowering Injury or Poison, marks an item as healing. Any
        // hunger-restoring action vetoes this, so an item that both feeds and cures is not a
        // healing item.
        bool hasHungerEffect = false;
        bool hasHealingEffect = false;

        foreach (ItemActionBase action in GetActions(item))
        {
            if (action is Action_RestoreHunger)
            {
                hasHungerEffect = true;
            }

            if (action is Action_ClearAllStatus)
            {
                hasHealingEffect = true;
            }

            if (action is Action_ModifyStatus modifyStatus &&
                (modifyStatus.statusType == CharacterAfflictions.STATUSTYPE.Injury ||
                 modifyStatus.statusType == CharacterAfflictions.STATUSTYPE.Poison) &&
                modifyStatus.changeAmount < 0f)
            {
                hasHealingEffect = true;
            }
        }

        // Worked case: actions RestoreHunger plus ModifyStatus Poison -0.2 set both flags, so the
        // result is false. With ModifyStatus alone the result is true.
        return hasHealingEffect && !hasHungerEffect;
    }

    public static bool IsForbiddenForPuriste(Item item)
    {
        if (item == null)
        {
            return false;
        }

        // Sakura items are never forbidden, whatever their names or components.
        if (SakuraSanctuaryCompat.TryGetSakuraItemId(item, out _))
        {
            return false;
        }

        // Glider and parasol names are allowed before any ban check, so no later component, action
        // or keyword can forbid them.
        if (ActiveChallengeTracker.ItemNameContains(
            item,
            "glider", "parachute", "parasol", "umbrella", "parapluie", "ombrelle", "wagasa"))
        {
            return false;
        }

        // Explicitly banned for Purist.
        if (ActiveChallengeTracker.ItemNameContains(
            item,
            "dynamitejumper", "dynamite jumper", "saute-dynamite", "salta-dinamite",
            "dynamit-springer", "saltadinamita"))
        {
            return true;
        }

        // Explicitly allowed for Purist.
        if (ActiveChallengeTracker.ItemNameContains(
            item,
            "dynamitelauncher", "dynamite launcher", "dynamiteguided",
            "lance-dynamite", "lanciadinamite", "dynamit-werfer", "lanzadinamita"))
        {
            // This allowance has to stay above the final keyword list, which contains "launcher"
            // and would otherwise forbid these launchers.
            return false;
        }

        // Only these two marker ids are banned by id. Other marker foods continue to the component
        // and name checks.
        if (TryGetMinecraftFoodInfo(item, out string foodId, out _))
        {
            if (foodId == "chorus_fruit" || foodId == "suspicious_stew")
            {
                return true;
            }
        }

        // Having any one of these climbing or rope components is enough to forbid the item.
        if (item.GetComponent<ClimbingSpikeComponent>() != null ||
            item.GetComponent<RopeSpool>() != null ||
            item.GetComponent<RopeTier>() != null ||
            item.GetComponent<RopeShooter>() != null ||
            item.GetComponent<VineShooter>() != null ||
            item.GetComponent<RescueHook>() != null)
        {
            return true;
        }

        // IceAxe is matched by its short type name, so a component with that class name in any
        // namespace matches.
        MonoBehaviour[] behaviours = item.GetComponents<MonoBehaviour>();
        foreach (MonoBehaviour behaviour in behaviours)
        {
            if (behaviour != null && behaviour.GetType().Name == "IceAxe")
            {
                return true;
            }
        }

        // Any warp action, whether to a random player or to a biome, forbids the item.
        foreach (ItemActionBase action in GetActions(item))
        {
            if (action is Action_WarpToRandomPlayer || action is Action_WarpToBiome)
            {
                return true;
            }
        }

        // Broad final keyword list. Items reach it only after the allowances above, which is why
        // the glider and launcher checks must stay earlier.
        return ActiveChallengeTracker.ItemNameContains(
            item,
            "rope", "corde", "piton", "spike", "claw", "grapple", "hook", "launcher",
            "ender", "warp", "teleport", "pearl", "ladder", "échelle", "chain",
            "anchor", "iceaxe", "ice axe", "climberschalk", "climber's chalk", "magnesio", "magnezja",
            "antigravshroom", "chorus_fruit", "chorus fruit", "papino", "sugarfudge",
            "maple fudge", "sucre à la crème", "suspicious_stew", "suspicious stew");
    }
}
