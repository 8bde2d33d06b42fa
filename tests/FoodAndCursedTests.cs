/*
 * Unit tests for FoodItemHelper's food classifiers and for CursedItemAndEffectHelper's blacklist
 * matching, random draws and status application, run against bare GameObjects built in-process.
 * Each test gets fresh game state from the constructor's Game.Reset. Items are built through Make
 * and its wrappers, and Dispose destroys every object those helpers recorded. Expect checks many
 * (item, expected) pairs against one rule. WithSakuraLoaded registers a second plug-in and re-runs
 * compat detection, then always unregisters it and detects again, so later tests see the plug-in
 * absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using PeakChallengeMod.Managers;
using UnityEngine;
using Xunit;
using static CharacterAfflictions.STATUSTYPE;
using static PeakChallengeMod.Managers.FoodItemHelper;
using Object = UnityEngine.Object;

namespace PeakChallengeMod.Tests
{
    /// <summary>FoodItemHelper's classifications and their order; CursedItemAndEffectHelper's matching, draws and effects.</summary>
    public class FoodAndCursedTests : IDisposable
    {
        /// <summary>
        /// Every GameObject that Make creates is recorded here so Dispose can destroy it after the
        /// test. Objects created elsewhere, such as the one in WithSakuraLoaded, must be destroyed
        /// by their own code.
        /// </summary>
        readonly List<GameObject> _made = new List<GameObject>();

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from a reset game.
        /// </summary>
        public FoodAndCursedTests() => Game.Reset();

        public void Dispose() => _made.ForEach(go => Object.DestroyImmediate(go));

        /// <summary>
        /// Prepend puts Item first, so Make("Thing", ItemTags.None, typeof(Action_RestoreHunger))
        /// yields a GameObject with Item and then the action, and GetComponent finds the Item.
        /// </summary>
        Item Make(string name, ItemTags tags = ItemTags.None, params Type[] parts)
        {
            var go = new GameObject(name, parts.Prepend(typeof(Item)).ToArray());
            _made.Add(go);
            var item = go.GetComponent<Item>();
            item.itemTags = tags;
            return item;
        }

        /// <summary>
        /// Adds an ItemCooking with timesCookedLocal set. For example, Cooked("MCFood_bread", 2) is
        /// the twice-cooked bread that the poison test expects to be poisonous.
        /// </summary>
        Item Cooked(string name, int times, ItemTags tags = ItemTags.None)
        {
            Item item = Make(name, tags);
            item.gameObject.AddComponent<ItemCooking>().timesCookedLocal = times;
            return item;
        }

        /// <summary>
        /// The sign of amount decides the outcome in the rules below: Poison +0.1 counts as
        /// poisonous and -0.1 does not, while Injury -0.3 counts as healing and +0.3 does not.
        /// </summary>
        Item Modifies(string name, CharacterAfflictions.STATUSTYPE type, float amount, params Type[] parts)
        {
            Item item = Make(name, ItemTags.None, parts);
            var action = item.gameObject.AddComponent<Action_ModifyStatus>();
            action.statusType = type;
            action.changeAmount = amount;
            return item;
        }

        /// <summary>
        /// Assert.True with a message reports a failure as, for example, "IsFruit(Mango) should be
        /// True". The name comes from the delegate's method, so rule should be a named method
        /// group.
        /// </summary>
        static void Expect(Func<Item, bool> rule, params (Item item, bool want)[] cases)
        {
            foreach (var (item, want) in cases) Assert.True(rule(item) == want, $"{rule.Method.Name}({item.name}) should be {want}");
        }

        // The plug-in as it runs with the Sakura Sanctuary plug-in loaded (registered, then detected).
        static void WithSakuraLoaded(Action body)
        {
            // Registration must come before Initialize, because Initialize detects the plug-in
            // from the registered list. IsLoaded is checked before body runs.
            var go = new GameObject("SakuraSanctuary");
            Chainloader.Register(go.AddComponent<SakuraSanctuary.SakuraSanctuaryPlugin>());
            SakuraSanctuaryCompat.Initialize(null);
            try { Assert.True(SakuraSanctuaryCompat.IsLoaded); body(); }
            finally
            {
                // Runs even when body throws: it removes the registry entry, destroys the object
                // and detects again, so IsLoaded reverts for the tests that follow.
                Chainloader.PluginInfos.Remove("mirts.SakuraSanctuary");
                Object.DestroyImmediate(go);
                SakuraSanctuaryCompat.Initialize(null);
            }
        }

        [Fact]
        public void FoodOrDrink_StickFirstThenTagsActionsAndNames()
        {
            // The stick name rejects the item despite its Berry tag and hunger action, so that
            // check runs first. After that, any tag, a RestoreHunger action, a food word or the
            // MCFood_ prefix makes an item food, and Lantern has none of these.
            Expect(IsFoodOrDrink,
                (Make("Popsicle Stick", ItemTags.Berry, typeof(Action_RestoreHunger)), false),
                (Make("Pebble", ItemTags.Mushroom), true),
                (Make("Thing", ItemTags.None, typeof(Action_RestoreHunger)), true),
                (Make("Honey Jar"), true),
                (Make("MCFood_"), true),
                (Make("Lantern"), false));
        }

        [Fact]
        public void Vegan_SportsDrinkThenMeatTagThenAnimalWordsBeforePlants()
        {
            // Sports Drink passes despite its Meat tag, so that name is checked first. A Meat tag
            // then rejects even a Berry name. A name rejected despite its Berry tag shows that
            // name words are checked before plant tags. MCFood_ ids split the same way: bread is
            // allowed, melon_seeds is not.
            Expect(IsVeganAllowed,
                (Make("Sports Drink", ItemTags.Meat), true),
                (Make("Berry", ItemTags.Meat), false),
                (Make("Apple Pie", ItemTags.Berry), false),
                (Make("Toadstool", ItemTags.Mushroom), true),
                (Make("Wild Carrot"), true),
                (Make("Lantern"), false),
                (Make("MCFood_bread"), true),
                (Make("MCFood_melon_seeds"), false));
        }

        [Fact]
        public void CookedFruitAndRestrictedDiet()
        {
            // One recorded cooking makes even a Lantern cooked. Names or ids can also count as
            // cooked (Roasted, bread), while raw beef does not.
            Expect(IsCooked,
                (Cooked("Lantern", 1), true),
                (Make("Roasted Nut"), true),
                (Make("MCFood_bread"), true),
                (Make("MCFood_beef"), false));
            // A Berry tag alone makes a Pebble fruit, and fruit ids and fruit names count as well.
            Expect(IsFruit,
                (Make("Pebble", ItemTags.Berry), true),
                (Make("MCFood_golden_apple"), true),
                (Make("Mango"), true),
                (Make("MCFood_bread"), false));
            // Fruit and cooked items pass the restricted diet, while Marshmallow, which is
            // neither, is refused.
            Expect(IsRestrictedDietAllowed,
                (Make("Mango"), true),
                (Make("Roasted Nut"), true),
                (Make("Marshmallow"), false));
        }

        [Fact]
        public void Poisonous_MinecraftStagesPurpleBerryActionsAndNames()
        {
            // Cooking moves an MCFood_ item through stages: raw chicken is poisonous and cooked
            // once is not, but bread cooked twice becomes poisonous. The purple berry loses its
            // poison once cooked. Only a positive Poison change counts, and poison or
            // random-mushroom actions and a burnt name also count.
            Expect(IsPoisonousFood,
                (Make("MCFood_chicken"), true),
                (Cooked("MCFood_chicken", 1), false),
                (Cooked("MCFood_bread", 2), true),
                (Make("Bub Berry Purple"), true),
                (Cooked("Bub Berry Purple", 1), false),
                (Modifies("Flask", Poison, 0.1f), true),
                (Modifies("Flask", Poison, -0.1f), false),
                (Make("Shroom", ItemTags.None, typeof(Action_InflictPoison)), true),
                (Make("Shroom", ItemTags.None, typeof(Action_RandomMushroomEffect)), true),
                (Make("Burnt Toast"), true),
                (Make("Berry"), false));
        }

        [Fact]
        public void SweetsMeatHealingAndPuriste()
        {
            // Sweets and drinks match by MCFood_ id or by name words, while Steak and Rock do not.
            Expect(IsSweetOrDrink, (Make("MCFood_cookie"), true), (Make("Candy Bar"), true), (Make("Iced Tea"), true), (Make("Steak"), false), (Make("Rock"), false));
            // The Meat tag is enough on its own, otherwise meat names or ids decide, and
            // Champignon does not match as meat.
            Expect(IsMeatFood,
                (Make("Pebble", ItemTags.Meat), true),
                (Make("Ham"), true),
                (Make("Champignon"), false),
                (Make("MCFood_rabbit_stew"), true),
                (Make("Frog Legs"), true),
                (Make("Berry"), false));
            // A negative Injury change heals, but the same flask with a RestoreHunger action is
            // excluded, so food does not count as healing. ClearAllStatus counts as healing
            // without any status change.
            Expect(IsHealingItem,
                (Make("Bandages"), true),
                (Make("MCFood_golden_apple"), true),
                (Modifies("Flask", Injury, -0.3f), true),
                (Modifies("Flask", Injury, -0.3f, typeof(Action_RestoreHunger)), false),
                (Modifies("Flask", Injury, 0.3f), false),
                (Make("Flask", ItemTags.None, typeof(Action_ClearAllStatus)), true));
            // Matching is finer than a shared word: DynamiteJumper is forbidden but Dynamite
            // Launcher is not, and Rope Glider is allowed while a RopeSpool component is
            // forbidden. Warp actions, chorus fruit and the grappling hook are forbidden.
            Expect(IsForbiddenForPuriste,
                (Make("Rope Glider"), false),
                (Make("DynamiteJumper"), true),
                (Make("Dynamite Launcher"), false),
                (Make("Spool", ItemTags.None, typeof(RopeSpool)), true),
                (Make("Shell", ItemTags.None, typeof(Action_WarpToBiome)), true),
                (Make("MCFood_chorus_fruit"), true),
                (Make("Grappling Hook"), true),
                (Make("Lantern"), false));
        }

        [Fact]
        public void MinecraftFoodInfo_MarkerDecidesElseName()
        {
            // Without a marker the name decides: the (Clone) suffix and the prefix are dropped and
            // the id is lower-cased, giving "cooked_beef", while the stage comes from preCooked 2.
            Item named = Make("MCFood_Cooked_Beef (Clone)");
            named.gameObject.AddComponent<ItemCooking>().preCooked = 2;
            Assert.True(TryGetMinecraftFoodInfo(named, out string id, out int stage));
            Assert.Equal(("cooked_beef", 2), (id, stage));

            // A FoodMarker overrides the name entirely. This Lantern reports ("apple", 3), so the
            // marker's Stage wins over the single cooking.
            Item marked = Cooked("Lantern", 1);
            var marker = marked.gameObject.AddComponent<MinecraftFoods.FoodMarker>();
            marker.foodId = "apple";
            marker.Stage = 3;
            Assert.True(TryGetMinecraftFoodInfo(marked, out id, out stage));
            Assert.Equal(("apple", 3), (id, stage));

            // An empty marker id fails even though the name carries the prefix, so once a marker
            // is present it is the only thing that decides.
            Make("MCFood_beef").gameObject.AddComponent<MinecraftFoods.FoodMarker>().foodId = "";
            Assert.False(TryGetMinecraftFoodInfo(_made.Last().GetComponent<Item>(), out _, out _));
            // A prefix followed only by (Clone) leaves an empty id, which also fails.
            Assert.False(TryGetMinecraftFoodInfo(Make("MCFood_ (Clone)"), out _, out _));
        }

        /// <summary>
        /// Each row gives the expected result with the plug-in loaded and without it. For example,
        /// SakuraDaruma with a hunger action is food normally but not while loaded, so its key
        /// decides before the usual checks.
        /// </summary>
        [Fact]
        public void SakuraKeys_DecideFirstOnlyWhileLoaded()
        {
            // (rule, item, loaded, not loaded)
            var cases = new (Func<Item, bool> rule, Item item, bool loaded, bool ordinary)[]
            {
                (IsFoodOrDrink, Make("SakuraDaruma", ItemTags.None, typeof(Action_RestoreHunger)), false, true),
                (IsFoodOrDrink, Make("SakuraDango"), true, false),
                (IsVeganAllowed, Make("SakuraDango", ItemTags.None, typeof(Action_RestoreHunger)), true, false),
                (IsFruit, Make("SakuraApple", ItemTags.Berry), false, true),
                (IsCooked, Cooked("SakuraDango", 1), true, true),
                (IsCooked, Make("SakuraMochi"), true, false),
                (IsPoisonousFood, Make("SakuraTsukiyotake"), true, false),
                (IsPoisonousFood, Make("SakuraPoisonBerry"), true, true),
                (IsSweetOrDrink, Make("SakuraDrink"), false, true),
                (IsMeatFood, Make("SakuraMeat", ItemTags.Meat), false, true),
                (IsHealingItem, Make("SakuraBandage"), false, true),
                (IsHealingItem, Make("SakuraKamiShizuku"), true, false),
                (IsForbiddenForPuriste, Make("SakuraRope"), false, true),
            };
            // Without the plug-in the keys have no effect, so ordinary rules give the ordinary
            // column. The loaded pass reuses the same item objects.
            foreach (var c in cases) Expect(c.rule, (c.item, c.ordinary));
            WithSakuraLoaded(() => { foreach (var c in cases) Expect(c.rule, (c.item, c.loaded)); });
        }

        [Fact]
        public void Blacklists_MatchCleanedDisplaySecretAndMinecraftNames()
        {
            // One item carrying three names: its object name with (Clone), a display name with a
            // trailing space, and a secret prefab named Torch.
            Item lantern = Make("Lantern(Clone)");
            lantern.UIData.itemName = "Lampe ";
            lantern.isSecretlyOtherItemPrefab = Make("Torch");
            bool InList(Item item, params string[] list) => CursedItemAndEffectHelper.IsItemInBlacklist(item, list.ToList());
            // Entries are trimmed and compared without case against every one of those names.
            Assert.True(InList(lantern, " lantern "));
            Assert.True(InList(lantern, "LAMPE"));
            Assert.True(InList(lantern, "Torch"));
            // Blank, whitespace and null entries never match.
            Assert.False(InList(lantern, "", "  ", null, "Compass"));
            Item steak = Make("Steak");
            // The marker id matches both on its own and with the MCFood_ prefix, in any case.
            steak.gameObject.AddComponent<MinecraftFoods.FoodMarker>().foodId = "beef";
            Assert.True(InList(steak, "beef"));
            Assert.True(InList(steak, "mcfood_BEEF"));
            // A null list matches nothing.
            Assert.False(CursedItemAndEffectHelper.IsItemInBlacklist(lantern, null));

            var option = new CatalogItemOption { Id = "Lantern", DisplayName = "Lampe" };
            // A catalog option matches through its DisplayName when the Id does not, and the blank
            // entry is ignored.
            Assert.True(CursedItemAndEffectHelper.IsItemBlacklisted(option, new List<string> { " ", "lampe" }));
            Assert.False(CursedItemAndEffectHelper.IsItemBlacklisted(option, new List<string> { "Torch" }));

            // Either the id or the display name can match, including through the secret prefab. A
            // blank id with an empty display name matches nothing.
            Assert.True(CursedItemAndEffectHelper.IsItemMatching(lantern, "lantern", null));
            Assert.True(CursedItemAndEffectHelper.IsItemMatching(lantern, "Torch", null));
            Assert.True(CursedItemAndEffectHelper.IsItemMatching(lantern, "Compass", "lampe"));
            Assert.True(CursedItemAndEffectHelper.IsItemMatching(steak, "MCFood_beef", ""));
            Assert.False(CursedItemAndEffectHelper.IsItemMatching(lantern, "Compass", "Boussole"));
            Assert.False(CursedItemAndEffectHelper.IsItemMatching(lantern, " ", ""));
        }

        [Fact]
        public void Draws_NeverPickABlacklistedItemOrEffect()
        {
            // A fixed seed keeps the draws reproducible.
            var rng = new System.Random(7);
            var ids = CursedItemAndEffectHelper.GetAllCatalogItems(true).Select(i => i.Id).ToList();
            Assert.Contains("Lantern", ids);
            // The flag-true catalog includes Lantern but excludes Stone.
            Assert.DoesNotContain("Stone", ids);
            var allButLantern = ids.Where(id => id != "Lantern").ToList();
            // With every other id blacklisted, all ten draws must return Lantern.
            Assert.All(Enumerable.Range(0, 10), _ => Assert.Equal("Lantern", CursedItemAndEffectHelper.RollRandomItem(allButLantern, rng).Id));

            // Bans match an id in any case ("hot"), a padded id (" Poison ") and a display label,
            // which here excludes Cold.
            var banned = new List<string> { "hot", " Poison ", "Froid (Gelure)" };
            Assert.All(Enumerable.Range(0, 30), _ =>
                Assert.DoesNotContain(CursedItemAndEffectHelper.RollRandomEffect(banned, rng).Id, new[] { "Hot", "Poison", "Cold" }));

            // "random" never resolves to Injury. A padded name is trimmed, and both "Injury" and
            // null fall back to Hot.
            Assert.All(Enumerable.Range(0, 30), _ =>
                Assert.NotEqual("Injury", CursedItemAndEffectHelper.ResolveMasochisteEffect("random", rng).Id));
            Assert.Equal("Cold", CursedItemAndEffectHelper.ResolveMasochisteEffect(" cold ", rng).Id);
            Assert.Equal("Hot", CursedItemAndEffectHelper.ResolveMasochisteEffect("Injury", rng).Id);
            Assert.Equal("Hot", CursedItemAndEffectHelper.ResolveMasochisteEffect(null, rng).Id);
        }

        [Fact]
        public void ApplyStatusEffect_SkipsAirportAndTinyAmountsScalesExactAmounts()
        {
            // The game is not in a run yet, so a valid application is skipped and Drowsy stays 0.
            var local = Game.Local;
            CursedItemAndEffectHelper.ApplyStatusEffect(local, "Drowsy", 0.1f);
            Assert.Equal(0f, Game.Status(Drowsy));

            // Expected results: 0.0001 Drowsy is dropped, the unknown "nope" lands as Hot 0.05,
            // and Petrify 0.001 reads back as 0.01.
            Game.StartRunWith();
            CursedItemAndEffectHelper.ApplyStatusEffect(local, "Drowsy", 0.0001f);
            CursedItemAndEffectHelper.ApplyStatusEffect(local, "nope", 0.05f);
            CursedItemAndEffectHelper.ApplyStatusEffect(local, "Petrify", 0.001f);
            // With multiplier 2, the exact Poison and Drowsy stay 0.1 while Spores doubles to 0.2.
            // The finally block restores 1 for other tests.
            Ascents.etcDamageMultiplier = 2f;
            try
            {
                CursedItemAndEffectHelper.ApplyStatusEffect(local, "Poison", 0.1f, exactAmount: true);
                CursedItemAndEffectHelper.ApplyStatusEffect(local, "Spores", 0.1f);
                CursedItemAndEffectHelper.ApplyStatusEffect(local, "Drowsy", 0.1f, exactAmount: true);
            }
            finally { Ascents.etcDamageMultiplier = 1f; }
            Assert.Equal(new[] { 0.05f, 0.01f, 0.1f, 0.2f, 0.1f },
                new[] { Hot, Petrify, Poison, Spores, Drowsy }.Select(Game.Status).ToArray());
        }
    }
}
