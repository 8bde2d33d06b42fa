/*
 * Checks how ChallengeAssigner deals challenges into permanent and temporary pools for a run
 * start, a campfire refresh and a single-category draw. It also checks how ActiveChallengeTracker
 * applies a received NetworkSyncPayload to local state and to the screen. Every block first calls
 * NetworkTests.Setup with the challenge ids it needs. Only then does it edit
 * ChallengeCatalog.Config, or a definition through Def, so those edits feed the Draw or payload
 * calls that follow. Payloads built here always carry one local player, actor 1, and Revealed
 * reads what the game shows after one is applied.
 */
using System.Collections.Generic;
using System.Linq;
using PeakChallengeMod.Managers;
using PeakChallengeMod.Models;
using Xunit;
using Tracker = PeakChallengeMod.Managers.ActiveChallengeTracker;

namespace PeakChallengeMod.Tests
{
    /// <summary>The draw rules (ChallengeAssigner) and how a received payload is applied (ActiveChallengeTracker).</summary>
    public class ChallengeAssignerTests
    {
        /// <summary>
        /// Tests assign to the objects this and Def return and expect the next draw to see the
        /// change, as the Either and IsUnique edits below show.
        /// </summary>
        static RunChallengeConfig Config => ChallengeCatalog.Config;
        static ChallengeDefinition Def(string id) => ChallengeCatalog.GetById(id);
        /// <summary>
        /// Keeps payload order, so Assert.Equal on it checks the order in which challenges were
        /// dealt, not only which ones.
        /// </summary>
        static string[] Ids(PlayerAssignedPayload p) => p.Challenges.Select(c => c.ChallengeId).ToArray();
        static List<PlayerAssignedPayload> Draw() => ChallengeAssigner.GenerateRunStartPayload().Players;

        /// <summary>
        /// Counts go only to some categories: permanents to Main and General, temporaries to
        /// General and Food. Every other listed category, RP included, gets zero of both. For
        /// example, ByCategory(2, 0, 0, 2) deals each player two permanent Main and two temporary
        /// Food challenges.
        /// </summary>
        static void ByCategory(int mainPerm, int generalPerm, int generalTemp, int foodTemp)
        {
            Config.DrawByCategory = true;
            foreach (var cat in new[] { ChallengeCategory.Main, ChallengeCategory.General, ChallengeCategory.Food, ChallengeCategory.RP })
            {
                Config.SetPermanentForCategory(cat, cat == ChallengeCategory.Main ? mainPerm : cat == ChallengeCategory.General ? generalPerm : 0);
                Config.SetTemporaryForCategory(cat, cat == ChallengeCategory.General ? generalTemp : cat == ChallengeCategory.Food ? foodTemp : 0);
            }
        }

        /// <summary>
        /// Name and Category are read from the catalog when this is called; temporary defaults to
        /// true and target to -1.
        /// </summary>
        static AssignedChallenge A(string id, bool temporary = true, int target = -1) =>
            new AssignedChallenge { ChallengeId = id, Name = Def(id).Name, Category = Def(id).Category, IsTemporary = temporary, TargetPlayerActorNumber = target };

        /// <summary>
        /// With campfire false and no NewlyAddedChallengeIds set, the tracker treats the payload as
        /// a run start, as the last assertion of the apply test shows.
        /// </summary>
        static NetworkSyncPayload Payload(bool campfire, params AssignedChallenge[] local) => new NetworkSyncPayload
        {
            IsCampfireRefresh = campfire,
            SkipRevealDelay = true,
            Players = { new PlayerAssignedPayload { ActorNumber = 1, PlayerName = "Scout", Challenges = local.ToList() } },
        };

        /// <summary>
        /// Runs the wait 3 and screen commands after the apply and returns their output, so callers
        /// can check which challenge names were revealed.
        /// </summary>
        static string Revealed(NetworkSyncPayload payload)
        {
            Tracker.ApplyNetworkSyncPayload(payload);
            return Game.Run("wait 3", "screen");
        }

        [Fact]
        public void Draw_UniquesAcrossPlayers_CountsPerCategoryAndGlobal_EitherInBothPools()
        {
            // Only player 0 ends up with the two Main challenges, so no one else is dealt them,
            // while rp_arachnophobe reaches every player. With temporaries at zero, all three are
            // permanents.
            NetworkTests.Setup(2, "main_fardeau_sacre", "main_barde", "rp_arachnophobe");
            Config.TemporaryChallengesPerPlayer = 0;
            var players = Draw();
            Assert.Equal(3, players[0].Challenges.Count);
            Assert.All(players.Skip(1), p => Assert.Equal(new[] { "rp_arachnophobe" }, Ids(p)));

            // With every challenge enabled, one permanent slot and two temporary ones, each list
            // holds the permanent first and then the two temporaries.
            NetworkTests.Setup(1, Config.Challenges.Select(c => c.Id).ToArray());
            Config.PermanentChallengesPerPlayer = 1;
            Config.TemporaryChallengesPerPlayer = 2;
            Assert.All(Draw(), p => Assert.Equal(new[] { false, true, true }, p.Challenges.Select(c => c.IsTemporary)));
            // Per-category counts deal the Main permanents before the Food temporaries, which is
            // the order the tuple list checks.
            ByCategory(mainPerm: 2, generalPerm: 0, generalTemp: 0, foodTemp: 2);
            Assert.All(Draw(), p => Assert.Equal(new[] { (ChallengeCategory.Main, false), (ChallengeCategory.Main, false), (ChallengeCategory.Food, true), (ChallengeCategory.Food, true) },
                p.Challenges.Select(c => (c.Category, c.IsTemporary))));

            NetworkTests.Setup(1, "gen_tdah");
            // Either lets the challenge be dealt into whichever pool has a slot, but each player
            // still gets only one copy, as Single checks.
            Def("gen_tdah").DurationMode = ChallengeDurationMode.Either;
            Config.PermanentChallengesPerPlayer = 1;
            Assert.All(Draw(), p => Assert.False(p.Challenges.Single().IsTemporary)); // drawn once, as a permanent
            // With no permanent slot left, the same challenge lands in the temporary pool.
            Config.PermanentChallengesPerPlayer = 0;
            Assert.All(Draw(), p => Assert.True(p.Challenges.Single().IsTemporary));

            // At a campfire, a unique kept as a permanent stays taken; the player's old temporaries are dropped.
            Def("gen_tdah").IsUnique = true;
            // Maps each actor number to what that player held before the fire. Actor 2 held
            // nothing, and with gen_tdah the only enabled challenge and still taken by actor 1's
            // permanent, actor 2 is dealt none.
            var kept = new Dictionary<int, List<AssignedChallenge>> { [1] = new List<AssignedChallenge> { A("gen_tdah", false) }, [2] = new List<AssignedChallenge>() };
            Assert.Equal(new[] { 1, 0 }, ChallengeAssigner.GenerateCampfireRefreshPayload(kept).Players.Select(p => p.Challenges.Count));
            // Once the kept copy is temporary it is dropped at the fire, yet actor 1 still ends up
            // holding gen_tdah, now as a temporary, and actor 2 still gets nothing.
            // SingleOrDefault gives null for an empty list, so that player prints as 2:.
            kept[1][0].IsTemporary = true;
            Assert.Equal(new[] { "1:True", "2:" }, ChallengeAssigner.GenerateCampfireRefreshPayload(kept).Players
                .Select(p => $"{p.ActorNumber}:{p.Challenges.SingleOrDefault()?.IsTemporary}"));
        }

        [Fact]
        public void Sacrificiel_BonusFromTemporaryPool_NoRpNoTargetNoTakenUnique()
        {
            // Only Sacrificiel fills the one General temporary slot. Its bonus comes from the
            // temporary pool, where rp_casse_couille is RP and food_vegane_extreme now needs a
            // target; the test name rules both out, which leaves food_toxic.
            NetworkTests.Setup(1, "gen_sacrificiel", "food_toxic", "food_vegane_extreme", "rp_casse_couille");
            Def("gen_sacrificiel").IsUnique = false;
            Def("food_vegane_extreme").RequiresTargetPlayer = true;
            ByCategory(mainPerm: 0, generalPerm: 0, generalTemp: 1, foodTemp: 0);
            var players = Draw();
            // Player 0 gets food_toxic as its bonus and a target of actor 2. Player 1 gets an
            // empty bonus, because the one eligible bonus is already taken by player 0.
            Assert.Equal(("gen_sacrificiel", "food_toxic", 2), (players[0].Challenges[0].ChallengeId, players[0].Challenges[0].BonusSubChallengeId, players[0].Challenges[0].TargetPlayerActorNumber));
            Assert.Equal(("gen_sacrificiel", ""), (players[1].Challenges[0].ChallengeId, players[1].Challenges[0].BonusSubChallengeId));

            NetworkTests.Setup(0, "gen_sacrificiel", "gen_objet_maudit");
            ByCategory(mainPerm: 0, generalPerm: 0, generalTemp: 1, foodTemp: 0);
            // Moved to Food after ByCategory gave Food zero slots, so it can only arrive as
            // Sacrificiel's bonus.
            Def("gen_objet_maudit").Category = ChallengeCategory.Food; // in the bonus pool only
            var sacrificiel = Draw()[0].Challenges.Single();
            Assert.Equal("gen_objet_maudit", sacrificiel.BonusSubChallengeId);
            // A cursed-item bonus fills CursedItemId and prefixes the bonus description, while
            // Sacrificiel's own Description stays the catalog one.
            Assert.NotEqual("", sacrificiel.CursedItemId);
            Assert.StartsWith("Objet maudit : ", sacrificiel.BonusSubChallengeDescription);
            Assert.Equal(Def("gen_sacrificiel").Description, sacrificiel.Description);
        }

        [Fact]
        public void Twins_Reciprocal_ReplaceSameDurationFirst_ThenNewlyAdded_WithActorKeys()
        {
            NetworkTests.Setup(1, "gen_jumeau_a_vie", "gen_tdah", "food_vegane_extreme");
            // With gen_tdah permanent only, the counts deal it to the General permanent slot,
            // gen_jumeau_a_vie to the General temporary slot and food_vegane_extreme to the Food
            // temporary slot.
            Def("gen_tdah").DurationMode = ChallengeDurationMode.Permanent;
            ByCategory(mainPerm: 0, generalPerm: 1, generalTemp: 1, foodTemp: 1);
            var players = Draw();
            Assert.Equal(new[] { "gen_tdah", "gen_jumeau_a_vie", "food_vegane_extreme" }, Ids(players[0]));
            // Player 0's twin targets actor 2, and actor 2 receives the reciprocal twin pointing
            // back at actor 1.
            Assert.Equal(2, players[0].Challenges[1].TargetPlayerActorNumber);
            var twin = players[1].Challenges[1]; // the temporary Food challenge is replaced, not the permanent General one
            Assert.Equal(new[] { "gen_tdah", "gen_jumeau_a_vie" }, Ids(players[1]));
            // The reciprocal carries the name and category of the challenge whose place it took.
            Assert.Equal((1, true, "Végane de l'extrême", ChallengeCategory.Food), (twin.TargetPlayerActorNumber, twin.IsReciprocalTwin, twin.ReplacedChallengeName, twin.ReplacedChallengeCategory));

            NetworkTests.Setup(1, "gen_jumeau_a_vie", "gen_narcoleptique");
            var current = new Dictionary<int, List<AssignedChallenge>>
            {
                [1] = new List<AssignedChallenge> { A("gen_narcoleptique") },
                [2] = new List<AssignedChallenge> { A("gen_tdah") },
            };
            // Draws only General challenges against what each player already holds; the returned
            // lists include the challenges each player kept.
            var delta = ChallengeAssigner.GenerateSingleCategoryPayload(ChallengeCategory.General, true, current);
            Assert.Equal(new[] { "gen_narcoleptique", "gen_jumeau_a_vie" }, Ids(delta.Players[0]));
            Assert.Equal(new[] { "gen_tdah", "gen_jumeau_a_vie" }, Ids(delta.Players[1])); // the newly drawn Narcoleptique made way
            // Each added challenge is keyed as actor:id, one key per player who gained the twin,
            // which is the form the apply test below feeds the tracker.
            Assert.Equal(new[] { "1:gen_jumeau_a_vie", "2:gen_jumeau_a_vie" }, delta.NewlyAddedChallengeIds.OrderBy(k => k));

            // A second twin aimed at a player already paired leaves that pair as it is.
            NetworkTests.Setup(2, "gen_tdah");
            // Actors 1 and 2 each hold a permanent twin aimed at actor 3, and gen_tdah is the only
            // enabled challenge.
            current = new Dictionary<int, List<AssignedChallenge>>
            {
                [1] = new List<AssignedChallenge> { A("gen_jumeau_a_vie", false, 3) },
                [2] = new List<AssignedChallenge> { A("gen_jumeau_a_vie", false, 3) },
            };
            // Single throws unless every player ends with exactly one twin, so the expected 3, 3,
            // 1 also proves that the third player got one twin, aimed at actor 1.
            var pairs = ChallengeAssigner.GenerateSingleCategoryPayload(ChallengeCategory.General, true, current).Players
                .Select(p => p.Challenges.Single(c => c.ChallengeId == "gen_jumeau_a_vie").TargetPlayerActorNumber);
            Assert.Equal(new[] { 3, 3, 1 }, pairs);
        }

        [Fact]
        public void ApplyPayload_RevealsStartCampfireDelta_KeepsCompletedRegleZero_Resets()
        {
            NetworkTests.Setup(0);
            Game.Run("island", "wait 1");
            // A campfire refresh shows the temporary it brings but not the permanent Fardeau sacré
            // carried over.
            string campfire = Revealed(Payload(true, A("main_fardeau_sacre", false), A("gen_narcoleptique")));
            Assert.Contains("Narcoleptique", campfire);
            Assert.DoesNotContain("Fardeau sacré", campfire);
            var delta = Payload(false, A("main_fardeau_sacre", false), A("gen_narcoleptique"), A("gen_covid19"));
            // Only the key for actor 1, the local player, is revealed. The 2: key names another
            // actor, so Fardeau sacré stays hidden even though it is in the local list, and
            // Narcoleptique, which is not newly added, is not shown again.
            delta.NewlyAddedChallengeIds = new List<string> { "1:gen_covid19", "2:main_fardeau_sacre" };
            string added = Revealed(delta);
            Assert.Contains("Covid 19", added);
            Assert.DoesNotContain("Narcoleptique", added);
            Assert.DoesNotContain("Fardeau sacré", added);

            // Applying changes the payload's own challenge objects, so the asserts below read
            // completion straight from the payload that was applied.
            Tracker.ApplyNetworkSyncPayload(Payload(false, A("gen_regle_zero", false, 2)));
            Tracker.LocalActiveChallenges[0].IsCompleted = true;
            var refresh = Payload(true, A("gen_regle_zero", false, 2));
            Tracker.ApplyNetworkSyncPayload(refresh);
            Assert.True(refresh.Players[0].Challenges[0].IsCompleted && !refresh.Players[0].Challenges[0].RewardClaimed); // the reward is still owed
            Tracker.LocalActiveChallenges[0].RewardClaimed = true;
            refresh = Payload(true, A("gen_regle_zero", false, 2));
            Tracker.ApplyNetworkSyncPayload(refresh);
            Assert.True(refresh.Players[0].Challenges[0].IsCompleted && refresh.Players[0].Challenges[0].RewardClaimed);
            // A temporary copy of the same challenge starts uncompleted, even after the permanent
            // one was completed and claimed.
            var temporary = Payload(true, A("gen_regle_zero", true, 2));
            Tracker.ApplyNetworkSyncPayload(temporary);
            Assert.False(temporary.Players[0].Challenges[0].IsCompleted);
            Tracker.LocalActiveChallenges[0].IsCompleted = true;
            // A run-start payload drops the completion a permanent carried.
            Tracker.ApplyNetworkSyncPayload(Payload(false, A("gen_regle_zero", false, 2)));
            Assert.False(Tracker.LocalActiveChallenges[0].IsCompleted);

            var two = Payload(false, A("main_adorateur_scoutmaster", false));
            // Actor 2 comes with no challenges but still gets an entry in AllPlayerAssignments.
            two.Players.Add(new PlayerAssignedPayload { ActorNumber = 2, PlayerName = "Bob" });
            Tracker.ApplyNetworkSyncPayload(two);
            Assert.Equal(new[] { 1, 2 }, Tracker.AllPlayerAssignments.Keys.OrderBy(k => k));
            Tracker.MarkScoutmasterSummoned(1);
            // This campfire payload lists only actor 1, and afterwards key 1 is the only one left,
            // so the assignment map is replaced rather than merged.
            Tracker.ApplyNetworkSyncPayload(Payload(true, A("main_adorateur_scoutmaster", false)));
            Assert.Equal(new[] { 1 }, Tracker.AllPlayerAssignments.Keys);
            Assert.True(Tracker.HasScoutmasterSpeedBoost); // a campfire keeps a summon under a permanent Adorateur
            Tracker.ApplyNetworkSyncPayload(Payload(true, A("main_adorateur_scoutmaster")));
            Assert.False(Tracker.HasScoutmasterSpeedBoost); // ... not under a temporary one
            // Summoned again because the temporary campfire above cleared the boost.
            Tracker.MarkScoutmasterSummoned(1);
            var keep = Payload(false, A("main_adorateur_scoutmaster"), A("gen_tdah"));
            keep.NewlyAddedChallengeIds = new List<string> { "1:gen_tdah" };
            Tracker.ApplyNetworkSyncPayload(keep);
            Assert.True(Tracker.HasScoutmasterSpeedBoost); // a delta keeps it under any Adorateur
            Tracker.ApplyNetworkSyncPayload(Payload(false, A("main_adorateur_scoutmaster", false)));
            Assert.False(Tracker.HasScoutmasterSpeedBoost); // a run start resets it
        }
    }
}
