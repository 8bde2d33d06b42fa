/*
 * End-to-end tests for the movement, inventory, timer and proximity challenges, run through the
 * example host's commands, followed by direct tests of the tracker rules those mechanics use. Each
 * test starts a run with its challenges. Tests that change config or need extra players call
 * Redraw, which returns to the airport, runs setup commands and draws a new run on the island.
 * Force, Emote, Held and Slot read the local character's live state after each script. The luggage
 * tests build Luggage objects directly and feed opener records into ActiveChallengeTracker.
 */
using System.Linq;
using PeakChallengeMod.Managers;
using PeakChallengeMod.Models;
using UnityEngine;
using Xunit;
using STATUS = CharacterAfflictions.STATUSTYPE;

namespace PeakChallengeMod.Tests
{
    /// <summary>Challenge mechanics J15-J28, through the example host's commands.</summary>
    public class MechanicsTests
    {
        /// <summary>
        /// Movement force for the local character; in these tests 4 means no penalty and no boost.
        /// </summary>
        static float Force => Game.Local.refs.movement.GetMovementForce();
        static string Emote => Game.Local.refs.animations.currentEmote;
        const string PlayDead = "A_Scout_Emote_PlayDead";
        static string Held => Game.Local.data.currentItem?.name;
        static string Slot(int i) => Game.Local.player.itemSlots[i].prefab?.name;
        /// <summary>
        /// Weight of the PostVolume on the first object carrying component T.
        /// </summary>
        static float PostWeight<T>() where T : Component => Object.FindAnyObjectByType<T>().GetComponent<PostVolume>().weight;

        // The Scoutmaster's Bugle's share of the loot weights that `luggage` printed.
        static float BugleShare(string output)
        {
            // Parses the "poids : " line (an 8-character prefix) as name=weight pairs. With the
            // Bugle at 8 and a total of 100, the share is 0.08.
            var weights = output.Split('\n').Single(l => l.StartsWith("poids : ")).Substring(8).Split(", ")
                .Select(w => w.Split('=')).ToDictionary(w => w[0], w => float.Parse(w[1]));
            return weights["Bugle_Scoutmaster Variant"] / weights.Values.Sum();
        }

        // Back to the airport, these commands, then a new run drawn with the current config.
        static string Redraw(params string[] before) =>
            Game.Run(new[] { "airport" }.Concat(before).Concat(new[] { "island", "wait 1" }).ToArray());

        [Fact]
        public void J15_FardeauBardeUltimate_MissingItemSlowsAndUseBoosts()
        {
            Game.StartRunWith("main_fardeau_sacre", "main_barde", "main_ultimate");
            Game.Run("wait 20");
            // Three penalties give 4 * (1 - 0.25) = 3, so only the largest applies, capped at
            // 0.25.
            Assert.Equal(3f, Force, 2); // the largest penalty only (0.25 cap), not their product
            Assert.Contains("BING BONG MANQUANT", Game.Run("screen"));
            // Carrying the three items removes the penalties. Using two of them stacks two 1.05
            // boosts to about 4.41, and both have expired 16 seconds later.
            Game.Run("give BingBong", "give Bugle", "give Frisbee", "wait 2");
            Assert.Equal(4f, Force, 2);
            Game.Run("hold BingBong", "use", "hold Bugle", "use");
            Assert.Equal(4f * 1.05f * 1.05f, Force, 2);
            Game.Run("wait 16");
            Assert.Equal(4f, Force, 2);
        }

        [Fact]
        public void J16_AdorateurScoutMaster_LuggageBoostsBugleUntilSummoned()
        {
            Game.StartRunWith("main_adorateur_scoutmaster");
            // The challenge raises the Bugle's share to about 8%. Using the bugle gives a 1.15
            // boost and returns the Bugle to its own weight.
            Assert.InRange(BugleShare(Game.Run("luggage")), 0.075f, 0.085f);
            Game.Run("give Bugle_Scoutmaster Variant", "hold 0", "use");
            Assert.Equal(4f * 1.15f, Force, 2);
            Assert.True(BugleShare(Game.Run("luggage")) < 0.03f); // back to its own weight
        }

        [Fact]
        public void J17_MalAuDos_BackpacksDroppedAndRefused()
        {
            Game.StartRunWith("main_mal_au_dos");
            // The backpack worn during the redraw is dropped and its Item is active in the world
            // again.
            Redraw("ground Backpack", "wear");
            Assert.True(Game.Local.player.backpackSlot.IsEmpty());
            Assert.True(((Item)GUIManager.instance.currentInteractable).gameObject.activeSelf); // dropped, back in the world
            // Wearing or picking the backpack up afterwards is refused, and it does not go into a
            // hand slot either.
            Game.Run("ground Backpack", "wear", "pickup");
            Assert.True(Game.Local.player.backpackSlot.IsEmpty());
            Assert.All(Game.Local.player.itemSlots, s => Assert.True(s.IsEmpty()));
        }

        [Fact]
        public void J18_SacPerce_LastSlotEmptiedNeverFilledNorSelected()
        {
            Game.StartRunWith("main_sac_perce");
            // Slot 2 is emptied and stays empty, selecting it holds nothing, and a further give
            // reports a full inventory.
            Redraw("give Lantern", "give Stone", "give Compass", "hold 2");
            Assert.Null(Slot(2));
            Assert.False(Game.Local.player.HasEmptySlot(0));
            Assert.Null(Held);
            Assert.Contains("inventaire plein", Game.Run("give Compass"));
            Game.Run("hold 2");
            Assert.Null(Held);
        }

        [Fact]
        public void J19_Bactrachophilie_FrogInWaterBoostsAndPoisonBlocked()
        {
            Game.StartRunWith("main_bactrachophilie");
            // Frog in hand while in water gives 4 * 1.1 = 4.4, and the frog's poison is blocked.
            Game.Run("give Frog", "hold Frog", "water on");
            Assert.Equal(4.4f, Force, 2);
            Game.Run("frog");
            Assert.Equal(0f, Game.Status(STATUS.Poison));
        }

        [Fact]
        public void J20_Narcoleptique_DrowsyOfConfiguredAmountEvery120To240s()
        {
            Game.StartRunWith("gen_narcoleptique");
            // The amount is set before Redraw so the new draw uses it. None at 118 s; 0.3 by 239.5
            // s, inside the 120-240 s window.
            ChallengeCatalog.Config.NarcoleptiqueDrowsyAmount = 0.3f;
            Redraw();
            Game.Run("wait 118");
            Assert.Equal(0f, Game.Status(STATUS.Drowsy));
            Game.Run("wait 121.5");
            Assert.Equal(0.3f, Game.Status(STATUS.Drowsy), 3);
        }

        [Fact]
        public void J21_Yamakasi_BackflipEvery120sWithCountdown()
        {
            Game.StartRunWith("gen_yamakasi");
            // The countdown shows at 112 s and the backflip plays by 120 s.
            Game.Run("wait 112");
            Assert.NotEqual("A_Scout_Emote_Backflip", Emote);
            Assert.Contains("Salto dans", Game.Run("screen"));
            Game.Run("wait 8");
            Assert.Equal("A_Scout_Emote_Backflip", Emote);
        }

        [Fact]
        public void J22_Covid19_CloseOrTouchingPlayerTriggersPlayDead()
        {
            Game.StartRunWith("gen_covid19");
            // A player one unit away triggers at once. At distance 5 the emote ends within 11 s,
            // and a touch triggers it again.
            Game.Run("player Scout2 1 0");
            Assert.Equal(PlayDead, Emote);
            Game.Run("move Scout2 5 0", "wait 11");
            Assert.NotEqual(PlayDead, Emote);
            Game.Run("touch Scout2");
            Assert.Equal(PlayDead, Emote);
        }

        [Fact]
        public void J23_Macarena_LookedAtBlocksMovementAndDances()
        {
            Game.StartRunWith("gen_macarena");
            // Scout2 stands 10 units ahead. Only looking at them blocks movement and jumping and
            // starts the dance.
            Game.Run("player Scout2 0 10");
            Assert.True(Game.Local.CheckMovement());
            Game.Run("look Scout2");
            Assert.False(Game.Local.CheckMovement());
            Assert.False(Game.Local.CheckJump());
            Assert.Equal("A_Scout_Emote_Dance1", Emote);
        }

        [Fact]
        public void J24_Pickpocket_StealsFromNearestBackpackAfterCooldown()
        {
            Game.StartRunWith("gen_pickpocket");
            // After 121 s the BingBong is not taken because it is blacklisted. Scout3's Lantern is
            // then taken within a second, and the timer restarts below 2 s.
            Game.Run("player Scout2 1 0", "backpack Scout2 BingBong", "wait 121");
            Assert.Null(Slot(0)); // BingBong is blacklisted
            Assert.Contains("[PICKPOCKET ACTIF]", Game.Run("screen"));
            Game.Run("player Scout3 -1 0", "backpack Scout3 Lantern", "wait 1");
            Assert.Equal("Lantern", Slot(0));
            Assert.False(ActiveChallengeTracker.ShowPickpocketIndicator);
            Assert.True(ActiveChallengeTracker.PickpocketTimer < 2f);
        }

        [Fact]
        public void J25_Sacrificiel_BonusSubChallengeCancelledWhenTargetDies()
        {
            Game.StartRunWith("gen_sacrificiel", "food_digestion_difficile");
            // With category order, the general Sacrificiel is drawn before the food challenge and
            // can take it as its bonus.
            ChallengeCatalog.Config.DrawByCategory = true; // General is drawn before Food
            Redraw("player Scout2 5 0");
            var sacrifice = ActiveChallengeTracker.GetAssignedChallenge("gen_sacrificiel");
            Assert.Equal("food_digestion_difficile", sacrifice.BonusSubChallengeId);
            Assert.Equal("Scout2", sacrifice.TargetPlayerName);
            Game.Run("kill Scout2");
            // Killing the target cancels the sacrifice and removes its bonus challenge.
            Assert.True(sacrifice.IsCancelled);
            Assert.False(ActiveChallengeTracker.HasChallenge("food_digestion_difficile"));
        }

        [Fact]
        public void J26_RegleZero_TargetDeathCompletesAndGivesReward()
        {
            Game.StartRunWith("gen_regle_zero");
            // Permanent keeps the challenge past the campfire so completion can still be checked
            // there.
            ChallengeCatalog.GetById("gen_regle_zero").DurationMode = ChallengeDurationMode.Permanent; // kept at the campfire
            Redraw("player Scout2 5 0");
            Assert.Null(Held);
            // The reward is not given while climbing; it arrives once climbing stops, as one of
            // the listed items.
            Game.Run("climb on", "kill Scout2", "wait 1", "campfire", "wait 1");
            Assert.True(ActiveChallengeTracker.GetAssignedChallenge("gen_regle_zero").IsCompleted);
            Assert.Null(Held); // not while climbing, but the reward is still owed after the campfire
            Game.Run("climb off", "wait 1");
            Assert.Contains(Held, new[] { "AntiZooka", "Lantern_Faerie", "PandorasBox", "BookOfBones", "Cure-All" });
        }

        [Fact]
        public void J27_TDAH_StandingStillAddsDrowsy()
        {
            Game.StartRunWith("gen_tdah");
            // No Drowsy after 0.5 s still; between 0.1 and 0.2 after 4.5 s.
            Game.Run("wait 0.5");
            Assert.Equal(0f, Game.Status(STATUS.Drowsy));
            Game.Run("wait 4");
            Assert.InRange(Game.Status(STATUS.Drowsy), 0.1f, 0.2f);
        }

        [Fact]
        public void J28_Vertige_ClimbingLookingDownShakesCameraAndRaisesPostProcess()
        {
            Game.StartRunWith("gen_vertige");
            // Climbing adds camera shake, changes the field of view, and sets the FallPost weight
            // to 0.9 and PassOutPost to 0.45. Stopping restores a 70 field of view and a FallPost
            // weight of 0.
            Game.Run("climb on", "wait 1");
            Assert.True(GamefeelHandler.instance.rotationShake.magnitude > 0f);
            Assert.NotEqual(70f, Camera.main.fieldOfView);
            Assert.Equal(0.9f, PostWeight<FallPost>(), 2);
            Assert.Equal(0.45f, PostWeight<PassOutPost>(), 2);
            Game.Run("climb off", "wait 1");
            Assert.Equal(70f, Camera.main.fieldOfView);
            Assert.Equal(0f, PostWeight<FallPost>());
        }

        // --- The rules these mechanics rest on ---

        [Fact]
        public void ChallengeItemChecks_MatchTagOrNameAndRejectLookalikes()
        {
            // These objects are built without Make, so they are recorded in made and destroyed at
            // the end of this test.
            Game.Reset();
            var made = new System.Collections.Generic.List<GameObject>();
            T New<T>(string name, string uiName = "", ItemTags tags = ItemTags.None) where T : Item
            {
                var item = new GameObject(name).AddComponent<T>();
                item.itemTags = tags;
                item.UIData.itemName = uiName;
                made.Add(item.gameObject);
                return item;
            }
            Item I(string name, string uiName = "", ItemTags tags = ItemTags.None) => New<Item>(name, uiName, tags);
            Backpack Pack(BackpackSlot.BackpackType type) { var b = New<Backpack>("Backpack"); b.backpackType = type; return b; }
            // An unhelpful name with a FrogTongue child still counts as a frog because of the
            // component.
            var frogWithTongue = I("Item_17");
            new GameObject("Tongue").AddComponent<FrogTongue>().transform.SetParent(frogWithTongue.transform);

            // Each rule accepts a tag, name or display name, and rejects lookalikes such as
            // coconut halves, shells and FrogMushroom. Only SpecialBackpack is a forbidden
            // backpack.
            Assert.True(ActiveChallengeTracker.IsBingBongItem(I("Stone", tags: ItemTags.Rock)));
            Assert.True(ActiveChallengeTracker.IsBingBongItem(I("AncientIdol")));
            Assert.False(ActiveChallengeTracker.IsBingBongItem(I("Lantern")));
            Assert.True(ActiveChallengeTracker.IsBugleItem(I("Item_9", "Golden Trumpet")));
            Assert.False(ActiveChallengeTracker.IsBugleItem(I("Lantern")));
            Assert.True(ActiveChallengeTracker.IsUltimateItem(I("Item_Coconut(Clone)")));
            Assert.True(ActiveChallengeTracker.IsUltimateItem(I("Item_4", "Flying Disc")));
            Assert.False(ActiveChallengeTracker.IsUltimateItem(I("Item_Coconut_half")));
            Assert.False(ActiveChallengeTracker.IsUltimateItem(I("CoconutShell")));
            Assert.True(ActiveChallengeTracker.IsFrogItem(I("Frog(Clone)")));
            Assert.True(ActiveChallengeTracker.IsFrogItem(I("Item_3", " frog ")));
            Assert.True(ActiveChallengeTracker.IsFrogItem(frogWithTongue));
            Assert.False(ActiveChallengeTracker.IsFrogItem(I("FrogMushroom")));
            Assert.True(ActiveChallengeTracker.IsForbiddenBackpack(Pack(BackpackSlot.BackpackType.SpecialBackpack)));
            Assert.False(ActiveChallengeTracker.IsForbiddenBackpack(Pack(BackpackSlot.BackpackType.Fannypack)));
            Assert.False(ActiveChallengeTracker.IsForbiddenBackpack(I("Backpack")));
            made.ForEach(go => Object.DestroyImmediate(go));
        }

        [Fact]
        public void UltimateMalus_CapFromConfigAfterGraceAndItemInAnySlot()
        {
            Game.StartRunWith("main_ultimate");
            // Penalty 0.5 gives 4 * (1 - 0.5) = 2. At 8 s the 10 s grace still holds, and an item
            // in any slot removes the penalty.
            ChallengeCatalog.Config.UltimateSpeedPenalty = 0.5f;
            Redraw();
            Game.Run("wait 8");
            Assert.Equal(4f, Force, 2); // Ultimate's 10 s grace
            Game.Run("wait 45");
            Assert.Equal(2f, Force, 2);
            Game.Run("give Item_Coconut", "wait 3"); // in a slot, not in hand
            Assert.Equal(4f, Force, 2);
        }

        [Fact]
        public void FrogBoost_NeedsFrogInHandAndWater()
        {
            Game.StartRunWith("main_bactrachophilie");
            // The frog must be in hand and the character in water; either condition alone leaves
            // force at 4.
            Game.Run("give Frog", "give Lantern", "hold Lantern", "water on");
            Assert.Equal(4f, Force, 2);
            Game.Run("hold Frog", "water off");
            Assert.Equal(4f, Force, 2);
        }

        /// <summary>
        /// With viewId 0 no PhotonView is added, so records for that luggage use its instance id
        /// instead.
        /// </summary>
        static Luggage NewLuggage(float z, int viewId = 0)
        {
            var luggage = new GameObject("Luggage").AddComponent<Luggage>();
            if (viewId > 0) luggage.gameObject.AddComponent<Photon.Pun.PhotonView>().ViewID = viewId;
            luggage.transform.position = new Vector3(0f, 0f, z);
            return luggage;
        }

        [Fact]
        public void LuggageOpener_RecordUsedOnceWhileFreshElseNearestStandingPlayer()
        {
            Game.StartRunWith("main_adorateur_scoutmaster");
            Game.Run("player Scout2 0 20");
            var byView = NewLuggage(50f, 900);
            var byInstance = NewLuggage(50f);
            var stale = NewLuggage(50f, 901);
            var nearScout2 = NewLuggage(21f);
            var nearMe = NewLuggage(1f);
            // Records are (viewId, instanceId, opener). Consume returns a record once, then -1.
            ActiveChallengeTracker.RecordLuggageOpener(900, -1, 5);
            ActiveChallengeTracker.RecordLuggageOpener(0, byInstance.GetInstanceID(), 6);
            ActiveChallengeTracker.RecordLuggageOpener(901, -1, 7);
            Assert.Equal(5, ActiveChallengeTracker.ConsumeLuggageOpener(byView));
            Assert.Equal(-1, ActiveChallengeTracker.ConsumeLuggageOpener(byView));
            Assert.Equal(6, ActiveChallengeTracker.ConsumeLuggageOpener(byInstance));
            // After 16 s the record is stale and is not used. Without a record, the nearest
            // standing player is the opener: 2 for z 21 next to Scout2 at z 20, and 1 near the
            // origin. After Scout2 dies, that luggage gives -1.
            Game.Run("wait 16");
            Assert.Equal(-1, ActiveChallengeTracker.ConsumeLuggageOpener(stale));
            Assert.Equal(2, ActiveChallengeTracker.ConsumeLuggageOpener(nearScout2));
            Assert.Equal(1, ActiveChallengeTracker.ConsumeLuggageOpener(nearMe));
            Game.Run("kill Scout2");
            Assert.Equal(-1, ActiveChallengeTracker.ConsumeLuggageOpener(nearScout2));
            foreach (var l in new[] { byView, byInstance, stale, nearScout2, nearMe }) Object.DestroyImmediate(l.gameObject);
        }

        [Fact]
        public void ScoutmasterBugleBoost_OnlyForAnOpenerWithTheChallenge_NotInTheRarePool()
        {
            Game.StartRunWith("main_adorateur_scoutmaster");
            Game.Run("player Scout2 0 20");
            ItemDatabase.TryGetItem("Bugle_Scoutmaster Variant", out Item bugle);
            ItemDatabase.TryGetItem("Lantern", out Item lantern);
            // Opens luggage just in front of the opener with a distinct view id for each pool,
            // then returns the Bugle weight the loot roll recorded.
            int Open(SpawnPool pool, Character by)
            {
                var luggage = NewLuggage(by.transform.position.z + 1f, 950 + (int)pool);
                luggage.spawnPool = pool;
                luggage.Interact_CastFinished(by);
                Object.DestroyImmediate(luggage.gameObject);
                return LootData.lastWeights[bugle.itemID];
            }
            // Rare weights are added so the Rare pool holds both items, and the finally block
            // removes them.
            bugle.GetComponent<LootData>().spawnWeights[SpawnPool.Rare] = 1;
            lantern.GetComponent<LootData>().spawnWeights[SpawnPool.Rare] = 50;
            try
            {
                // The Bugle keeps weight 1 both for an opener without the challenge and for the
                // Rare pool.
                Assert.Equal(1, Open(SpawnPool.Normal, Game.Host.Find("Scout2"))); // Scout2 has no challenge
                Assert.Equal(1, Open(SpawnPool.Rare, Game.Local));
            }
            finally
            {
                bugle.GetComponent<LootData>().spawnWeights.Remove(SpawnPool.Rare);
                lantern.GetComponent<LootData>().spawnWeights.Remove(SpawnPool.Rare);
            }
        }

        [Fact]
        public void SacPerce_ScrollSkipsTheHiddenSlotBothWays()
        {
            Game.StartRunWith("main_sac_perce");
            var items = Game.Local.refs.items;
            // From slot 1, scrolling forward skips hidden slot 2 and lands on 3, and scrolling
            // back returns to 1.
            Game.Run("give Lantern", "give Stone", "hold 1", "scroll +");
            Assert.Equal(3, items.currentSelectedSlot.Value);
            Game.Run("scroll -");
            Assert.Equal(1, items.currentSelectedSlot.Value);
        }

        [Fact]
        public void CovidAndMacarena_IgnoreFarAndDeadPlayers()
        {
            Game.StartRunWith("gen_covid19", "gen_macarena");
            // 1.5 units is too far to trigger, and a dead player does not trigger even when
            // touched. Looking from 25 units does not block movement, from 10 it does, and death
            // releases the block.
            Game.Run("player Scout2 1.5 0");
            Assert.NotEqual(PlayDead, Emote);
            Game.Run("kill Scout2", "move Scout2 0.5 0", "touch Scout2");
            Assert.NotEqual(PlayDead, Emote);
            Game.Run("player Scout3 0 25", "look Scout3");
            Assert.True(Game.Local.CheckMovement());
            Game.Run("move Scout3 0 10", "look Scout3");
            Assert.False(Game.Local.CheckMovement());
            Game.Run("kill Scout3");
            Assert.True(Game.Local.CheckMovement());
        }

        [Fact]
        public void TDAH_MovingResetsTheStillTimer()
        {
            Game.StartRunWith("gen_tdah");
            // Moving every 1.5 s keeps the still timer from ever reaching its threshold.
            Game.Run("move me 1 0", "wait 1.5", "move me 2 0", "wait 1.5", "move me 3 0", "wait 1.5");
            Assert.Equal(0f, Game.Status(STATUS.Drowsy));
        }

        [Fact]
        public void Pickpocket_TakesFromAGroundBackpackOnlyAfterTheCooldown()
        {
            Game.StartRunWith("gen_pickpocket");
            Game.Run("ground Backpack");
            var pack = (Backpack)GUIManager.instance.currentInteractable;
            pack.Stash(Game.Host.Spawn("Lantern", pack.transform.position));
            // The Lantern in the ground backpack is not taken after 58 s, but is taken by 121 s.
            Game.Run("wait 58");
            Assert.Null(Slot(0));
            Game.Run("wait 63");
            Assert.Equal("Lantern", Slot(0));
        }
    }
}
