/*
 * Drives the mod's run-start, campfire, single-category, clear, luggage and twin flows through
 * Game.Run commands. It checks both what the tracker holds and which Photon events the local
 * player (actor 1) logged. Setup and Start reset the shared Game state and rewrite the global
 * ChallengeCatalog.Config, so each scenario starts from that reset rather than from another test's
 * leftovers. Sent pulls an event's JSON out of the console log, and FromTwin turns it into the
 * partner's version so it can be replayed through a 'recv' command. Capture collects console
 * output for calls made outside Game.Run.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using PeakChallengeMod.Managers;
using PeakChallengeMod.Models;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;
using Tracker = PeakChallengeMod.Managers.ActiveChallengeTracker;

namespace PeakChallengeMod.Tests
{
    /// <summary>Assignment and network jobs J9-J14 and J42, through the example host.</summary>
    public class NetworkTests
    {
        /// <summary>
        /// Names for the extra players Setup adds, in order; asking for more than three others runs
        /// the index past this array and Setup throws.
        /// </summary>
        static readonly string[] Names = { "Bob", "Eve", "Max" };

        /// <summary>Back to the airport with these other players in the room and only these challenges enabled (global counts).</summary>
        internal static void Setup(int others, params string[] ids)
        {
            Game.Reset();
            // Extra player i is created with 3*(i+1), so with one other the command is 'player Bob
            // 3 0', and that player is actor 2 in the tests below.
            for (int i = 0; i < others; i++) Game.Run($"player {Names[i]} {3 * (i + 1)} 0");
            var config = ChallengeCatalog.Config;
            // Enables exactly the listed ids and disables every other challenge, so the draw can
            // only pick from ids.
            foreach (var c in config.Challenges) c.Enabled = ids.Contains(c.Id);
            config.DrawByCategory = false;
            // With category drawing off, the per-player counts apply to the whole pool; both are
            // set to the number of enabled ids, e.g. two ids ask for two permanents and two
            // temporaries per player.
            config.PermanentChallengesPerPlayer = config.TemporaryChallengesPerPlayer = ids.Length;
        }

        static string Start(int others, params string[] ids)
        {
            Setup(others, ids);
            // Entering the island starts the run; the one-second wait lets the host draw and log
            // event 150 before the output is returned.
            return Game.Run("island", "wait 1");
        }

        /// <summary>The content of the event CODE that the local player (actor 1) sent to TO.</summary>
        static string Sent(string output, int code, string to)
        {
            // Only events sent by actor 1 match, and TO must appear exactly as the log writes it,
            // e.g. 'All', 'MasterClient' or 'actors 2'; only the first match in the output is
            // returned.
            var m = Regex.Match(output, $@"\[Photon\] event {code} from 1 to {to}: (.*)");
            Assert.True(m.Success, $"event {code} to {to} not sent in:\n{output}");
            // '.' stops at '\n' but not at '\r', so a trailing carriage return from Windows line
            // endings is stripped before the JSON is parsed or compared.
            return m.Groups[1].Value.TrimEnd('\r');
        }

        /// <summary>What a message from actor 1 to actor 2 reads like when actor 2 sends it to actor 1.</summary>
        static string FromTwin(string json) => json.Replace("\"TargetActor\":2,\"SenderActor\":1", "\"TargetActor\":1,\"SenderActor\":2");

        /// <summary>
        /// Returns whatever the action writes to Console.Out, for calls made directly rather than
        /// through Game.Run, which already returns its own output.
        /// </summary>
        static string Capture(Action action)
        {
            var console = Console.Out;
            var captured = new StringWriter();
            Console.SetOut(captured);
            // The previous writer is restored in finally, so an action that throws does not leave
            // later output going to this StringWriter.
            try { action(); } finally { Console.SetOut(console); }
            return captured.ToString();
        }

        /// <summary>
        /// Challenge ids the local player holds, in tracker order; used to compare assignments
        /// before and after a replayed payload.
        /// </summary>
        static string[] LocalIds => Tracker.LocalActiveChallenges.Select(c => c.ChallengeId).ToArray();

        /// <summary>
        /// Opens a fresh luggage and returns the loot weight last recorded for the scoutmaster
        /// bugle. The tests pass the same opener every time, so any change in the weight comes from
        /// the 154 events keyed by the view id given here.
        /// </summary>
        static int BugleWeightOfLuggageOpenedBy(Character opener, int viewId)
        {
            var luggage = new GameObject("Luggage").AddComponent<Luggage>();
            // Event 154 names a luggage by this view id, so a received 'ViewId' can match the
            // luggage built here.
            luggage.gameObject.AddComponent<PhotonView>().ViewID = viewId;
            luggage.transform.position = new Vector3(50f, 0f, 50f);
            luggage.Interact_CastFinished(opener);
            // Spawned items and the luggage are destroyed at once so the next call starts from an
            // empty scene; the weight is read afterwards from LootData.lastWeights.
            foreach (var item in luggage.spawnedItems) Object.DestroyImmediate(item.gameObject);
            Object.DestroyImmediate(luggage.gameObject);
            // The bugle is looked up by item name to get the itemID that indexes lastWeights.
            ItemDatabase.TryGetItem("Bugle_Scoutmaster Variant", out Item bugle);
            return LootData.lastWeights[bugle.itemID];
        }

        /// <summary>
        /// Clicking the draw button in the airport is refused and starts no run. On the island, the
        /// host sends event 150 to everyone with one entry per actor, the tracker holds both, and
        /// the local list equals the payload's first entry. The reveal comes after a delay: it is
        /// absent at 1 s and shown by 6 s. Later, the same button redraws everything and shows the
        /// reveal within 0.1 s.
        /// </summary>
        [Fact]
        public void J9_RunStart_DrawsForEveryPlayer_ButtonSkipsTheDelay_RefusedInAirport()
        {
            Game.Reset();
            Assert.Contains("Impossible dans l'aéroport", Game.Run("player Bob 3 0", "key F3", "click Tirer les défis de Run maintenant", "screen"));
            Assert.False(Tracker.IsInActiveRun);
            string room = Game.Run("island", "wait 1", "screen");
            var payload = JsonConvert.DeserializeObject<NetworkSyncPayload>(Sent(room, 150, "All"));
            Assert.Equal(new[] { 1, 2 }, payload.Players.Select(p => p.ActorNumber));
            Assert.Equal(new[] { 1, 2 }, Tracker.AllPlayerAssignments.Keys.OrderBy(k => k));
            Assert.Equal(payload.Players[0].Challenges.Select(c => c.ChallengeId), LocalIds);
            Assert.DoesNotContain("DÉBUT D'ASCENSION", room);
            Assert.Contains("DÉBUT D'ASCENSION", Game.Run("wait 5", "screen"));

            var first = Tracker.LocalActiveChallenges.ToList();
            string now = Game.Run("wait 10", "click Tirer les défis de Run maintenant", "wait 0.1", "screen");
            Assert.Contains("DÉBUT D'ASCENSION", now);
            // None of the challenges from the first draw survives the forced redraw.
            Assert.DoesNotContain(Tracker.LocalActiveChallenges, c => first.Contains(c));
        }

        /// <summary>
        /// Outside a room nothing goes through Photon and challenges apply at once. A client whose
        /// host is someone else sends nothing and stays out of a run even after six seconds,
        /// because it waits for the host's event 150.
        /// </summary>
        [Fact]
        public void RunStart_SoloAppliesLocally_ANonHostWaitsForTheHostsPayload()
        {
            Game.Reset();
            string solo = Game.Run("island", "wait 1");
            Assert.DoesNotContain("[Photon]", solo);
            Assert.Contains("Hors room : application locale des défis de début de run", solo);
            Assert.Equal(4, Tracker.LocalActiveChallenges.Count); // default: 1 Main permanent + General, Food, RP temporaries

            Game.Reset();
            // 'master Bob' makes the added player host before the island, so the local player is a
            // plain client here.
            Assert.DoesNotContain("[Photon]", Game.Run("player Bob 3 0", "master Bob", "island", "wait 6"));
            Assert.False(Tracker.IsInActiveRun);
        }

        /// <summary>
        /// Lighting a campfire keeps the permanent and replaces every temporary, without redrawing
        /// any old temporary. A second 'campfire' command changes nothing and logs nothing, while
        /// the config window's button forces another temporary redraw.
        /// </summary>
        [Fact]
        public void J10_Campfire_RedrawsTemporariesOncePerCampfire_AndItsButton()
        {
            Game.Reset();
            Game.Run("island", "wait 1");
            var before = Tracker.LocalActiveChallenges.ToList();
            string lit = Game.Run("campfire");
            Assert.Contains("défis temporaires (feu de camp)", lit);
            var after = Tracker.LocalActiveChallenges.ToList();
            Assert.Equal(4, after.Count);
            Assert.Equal(before.Where(c => !c.IsTemporary), after.Where(c => !c.IsTemporary)); // the same permanent, kept
            Assert.Empty(after.Where(c => c.IsTemporary).Intersect(before));
            Assert.Contains("FEU DE CAMP ALLUMÉ", Game.Run("wait 0.1", "screen"));

            // The second campfire command draws nothing and leaves the list unchanged.
            Assert.DoesNotContain("feu de camp", Game.Run("campfire"));
            Assert.Equal(after, Tracker.LocalActiveChallenges);

            Game.Run("key F3", "click Tirer nouveaux défis Temporaires (Feu)");
            Assert.Equal(after.Where(c => !c.IsTemporary), Tracker.LocalActiveChallenges.Where(c => !c.IsTemporary));
            Assert.Empty(Tracker.LocalActiveChallenges.Where(c => c.IsTemporary).Intersect(after));
        }

        /// <summary>
        /// The single-category button appends one permanent Main challenge to each player without
        /// touching earlier ones. It sends event 150 whose NewlyAddedChallengeIds has one
        /// 'actor:challengeId' entry per player, e.g. '2:&lt;id&gt;' for actor 2.
        /// </summary>
        [Fact]
        public void J11_SingleCategory_AddsOneOfThatCategoryToEveryPlayer()
        {
            Game.Reset();
            Game.Run("player Bob 3 0", "island", "wait 1");
            var before = Tracker.AllPlayerAssignments.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
            string sent = Game.Run("key F3", "click Tirer 1 Permanent (Principal)");
            var payload = JsonConvert.DeserializeObject<NetworkSyncPayload>(Sent(sent, 150, "All"));
            Assert.Equal(2, payload.NewlyAddedChallengeIds.Count);
            foreach (var actor in new[] { 1, 2 })
            {
                var now = Tracker.AllPlayerAssignments[actor];
                // The earlier assignments stay as the prefix of the new list, in the same order,
                // and the new one is last.
                Assert.Equal(before[actor].Select(c => c.ChallengeId), now.Take(before[actor].Count).Select(c => c.ChallengeId));
                var added = now.Last();
                Assert.Equal((ChallengeCategory.Main, false), (added.Category, added.IsTemporary));
                Assert.Contains($"{actor}:{added.ChallengeId}", payload.NewlyAddedChallengeIds);
            }

            // Once the category has nothing left to draw, nothing is sent (nor replayed as a run start).
            foreach (var c in ChallengeCatalog.Config.Challenges) c.Enabled = false;
            string none = Game.Run("click Tirer 1 Permanent (Principal)");
            Assert.DoesNotContain("[Photon]", none);
            Assert.Contains("Plus aucun défi permanent (Main) à tirer", none);
        }

        /// <summary>
        /// Four ways of clearing. The clear button and RunManager's EndGame both send event 151 to
        /// everyone and empty the tracker. The local character's EndGame clears without any Photon
        /// event, and returning to the airport clears and leaves the run. Each case first redraws
        /// with the run-start button of the window opened once by 'key F3'.
        /// </summary>
        [Fact]
        public void J12_Clear_ByButtonEndGamesAndAirport()
        {
            Game.Reset();
            Game.Run("player Bob 3 0", "island", "wait 1", "key F3");
            const string draw = "click Tirer les défis de Run maintenant";

            Sent(Game.Run("click Effacer tous les défis"), 151, "All");
            Assert.Empty(Tracker.LocalActiveChallenges);
            Assert.False(Tracker.IsInActiveRun);

            Game.Run(draw);
            // EndGame is called directly, so Capture is needed to read the Photon log it writes.
            Sent(Capture(() => RunManager.Instance.EndGame()), 151, "All");
            Assert.Empty(Tracker.AllPlayerAssignments);

            Game.Run(draw);
            Assert.NotEmpty(Tracker.LocalActiveChallenges);
            Assert.DoesNotContain("[Photon]", Capture(() => Game.Local.EndGame()));
            Assert.Empty(Tracker.LocalActiveChallenges);

            Game.Run(draw);
            Game.Run("airport");
            Assert.Empty(Tracker.LocalActiveChallenges);
            Assert.False(Tracker.IsInActiveRun);
        }

        /// <summary>
        /// A 151 from actor 2 clears the local list, then the host's own event 150 is replayed as
        /// if actor 2 had sent it, and the same ids come back from the payload's entry for actor 1.
        /// After the host changes, opening luggage sends event 154 to the MasterClient only, with
        /// the local actor number, and a 151 from actor 2 still clears everything.
        /// </summary>
        [Fact]
        public void J13_Network_SentToOthers_AndEventsFromOthersApply()
        {
            Game.Reset();
            string payload = Sent(Game.Run("player Bob 3 0", "island", "wait 1"), 150, "All");
            var ids = LocalIds;
            Assert.Contains("Défis reçus du joueur #2", Game.Run("recv 2 151", "recv 2 150 " + payload));
            Assert.Equal(ids, LocalIds);
            // Once Bob is the host, a luggage opened here is told to him.
            Assert.Contains("\"ActorNumber\":1}", Sent(Game.Run("master Bob", "luggage"), 154, "MasterClient"));
            Game.Run("recv 2 151");
            Assert.Empty(Tracker.LocalActiveChallenges);
        }

        /// <summary>
        /// Only the scoutmaster challenge is enabled and made non-unique. A 154 from actor 2 naming
        /// a view id raises the bugle's weight for that luggage above the base of 1. After a 155
        /// from actor 2, a later 154 no longer raises it and the local speed boost stays off. Using
        /// the bugle locally sends 155 to everyone with the local actor number and turns the boost
        /// on.
        /// </summary>
        [Fact]
        public void ScoutmasterEvents_ALuggageOpenedByAClientBoostsUntilItsSummon()
        {
            Setup(1, "main_adorateur_scoutmaster");
            // Non-unique so the draw can give this challenge to both players rather than to one.
            ChallengeCatalog.GetById("main_adorateur_scoutmaster").IsUnique = false;
            Game.Run("island", "wait 1");
            var bob = Game.Host.Find("Bob");
            Assert.Equal(1, BugleWeightOfLuggageOpenedBy(bob, 901)); // opener unknown: nobody near it
            // Actor 2 reports opening the luggage with view 902, so that luggage gets the raised
            // weight.
            Game.Run("recv 2 154 {\"ViewId\":902,\"InstanceId\":-1,\"ActorNumber\":2}");
            Assert.True(BugleWeightOfLuggageOpenedBy(bob, 902) > 1);
            // The 155 from actor 2 arrives before the 154 for view 903, which then gets the base
            // weight of 1 again.
            Game.Run("recv 2 155 {\"ActorNumber\":2}", "recv 2 154 {\"ViewId\":903,\"InstanceId\":-1,\"ActorNumber\":2}");
            Assert.Equal(1, BugleWeightOfLuggageOpenedBy(bob, 903));
            Assert.False(Tracker.HasScoutmasterSpeedBoost);

            string summon = Sent(Game.Run("give Bugle_Scoutmaster Variant", "hold 0", "use"), 155, "All");
            Assert.Equal("{\"ActorNumber\":1}", summon);
            Assert.True(Tracker.HasScoutmasterSpeedBoost);
        }

        /// <summary>
        /// Twin pairing is mutual: actor 1 targets 2 and 2 targets 1. Local stamina changes go only
        /// to the twin as event 152: the 0.2 drain as Mode 0, the -0.1 command as Mode 1.
        /// Afflictions go as event 153 with the status as its enum number and the amount. Received
        /// changes apply locally: stamina drops from 1 to 0.8, and Cold reaches 0.2, which is 0.1
        /// set locally plus 0.1 from the twin.
        /// </summary>
        [Fact]
        public void J14_Twins_PairedBothWays_StaminaAndStatusesShared()
        {
            Start(1, "gen_jumeau_a_vie");
            Assert.Equal(2, Tracker.AllPlayerAssignments[1].Single().TargetPlayerActorNumber);
            Assert.Equal(1, Tracker.AllPlayerAssignments[2].Single().TargetPlayerActorNumber);

            string drain = Sent(Game.Run("stamina 0.2"), 152, "actors 2");
            Assert.Contains("\"Mode\":0,", drain);
            Assert.Contains("\"Mode\":1", Sent(Game.Run("stamina -0.1"), 152, "actors 2"));
            string cold = Sent(Game.Run("affliction Cold 0.1"), 153, "actors 2");
            Assert.Contains($"\"StatusType\":{(int)CharacterAfflictions.STATUSTYPE.Cold},\"Amount\":0.1", cold);

            Game.Local.data.currentStamina = 1f;
            // FromTwin rewrites the captured drain so it reads as sent by actor 2 to actor 1; it
            // only matches the exact property order and spacing of the sent JSON.
            Game.Run("recv 2 152 " + FromTwin(drain), "wait 0.1");
            Assert.Equal(0.8f, Game.Local.data.currentStamina, 3); // no regen within 0.25 s
            Game.Run("wait 0.3");
            // At 0.4 s in total, regeneration has started again.
            Assert.True(Game.Local.data.currentStamina > 0.8f);
            Game.Run("recv 2 153 " + FromTwin(cold));
            Assert.Equal(0.2f, Game.Status(CharacterAfflictions.STATUSTYPE.Cold), 3);
        }

        /// <summary>
        /// A received twin change is applied without being sent back, so two twins cannot bounce a
        /// change between them. Hunger is excluded both ways: a local Hunger change sends nothing,
        /// and a received 153 rewritten to Hunger is not applied. Only the local 0.2 is added to
        /// the starting value, and a two-decimal tolerance would catch the extra 0.1.
        /// </summary>
        [Fact]
        public void TwinSync_ReceivedChangesAreNotSentBack_HungerIsNotShared()
        {
            Start(1, "gen_jumeau_a_vie");
            string drain = FromTwin(Sent(Game.Run("stamina 0.2"), 152, "actors 2"));
            Assert.DoesNotContain("[Photon]", Game.Run("recv 2 152 " + drain));
            string cold = FromTwin(Sent(Game.Run("affliction Cold 0.1"), 153, "actors 2"));
            Assert.DoesNotContain("[Photon]", Game.Run("recv 2 153 " + cold));
            float hunger = Game.Status(CharacterAfflictions.STATUSTYPE.Hunger);
            Assert.DoesNotContain("[Photon]", Game.Run("affliction Hunger 0.2"));
            // Replaces only the status number in the Cold message and keeps its amount of 0.1.
            Game.Run("recv 2 153 " + cold.Replace($"\"StatusType\":{(int)CharacterAfflictions.STATUSTYPE.Cold}", $"\"StatusType\":{(int)CharacterAfflictions.STATUSTYPE.Hunger}"));
            Assert.Equal(hunger + 0.2f, Game.Status(CharacterAfflictions.STATUSTYPE.Hunger), 2);
        }

        /// <summary>
        /// With both RP ids enabled, Yandere is given the other player as target by actor number
        /// and name, and that player draws Arachnophobe. After 15 s the HUD lists both, with the
        /// target's name.
        /// </summary>
        [Fact]
        public void J42_RpChallenges_DrawnShownAndTargeted()
        {
            Start(1, "rp_arachnophobe", "rp_yandere");
            var yandere = Tracker.GetAssignedChallenge("rp_yandere");
            Assert.Equal((2, "Bob"), (yandere.TargetPlayerActorNumber, yandere.TargetPlayerName));
            Assert.Contains(Tracker.AllPlayerAssignments[2], c => c.ChallengeId == "rp_arachnophobe");
            string hud = Game.Run("wait 15", "screen");
            Assert.Contains("Arachnophobe", hud);
            Assert.Contains("Yandere — Cible : Bob", hud);
        }
    }
}
