/*
 * Exercises the host-only configuration window and its editors, the HUD and the start-of-run
 * reveal by driving Game.Run commands. After every click the saved config file is read back.
 * Controls are found on the recorded screen by the text of a line above them and the start of
 * their own label, then clicked or typed into by number. Each test starts from Game.Reset, usually
 * through OpenWindow. Click returns the file's contents, not the in-memory config, so saving after
 * each click is part of what is checked.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using PeakChallengeMod.Managers;
using PeakChallengeMod.Models;
using PeakChallengeMod.UI;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PeakChallengeMod.Tests
{
    /// <summary>Start, config window, blacklist editors, player wheel, HUD and reveal (J1-J8), through the example host.</summary>
    public class WindowTests
    {
        /// <summary>
        /// ObjectCreationHandling.Replace makes Json.NET build fresh lists and dictionaries from
        /// the file instead of adding to any the constructor may already fill, so the result equals
        /// exactly what was saved.
        /// </summary>
        static RunChallengeConfig Saved() => JsonConvert.DeserializeObject<RunChallengeConfig>(File.ReadAllText(Game.ConfigFile),
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });

        static string Screen() => Game.Run("screen");

        /// <summary>Number of the first control drawn after the line holding AFTER whose text starts with CONTROL.</summary>
        static int Control(string after, string control)
        {
            // Control lines read '#<number> <label>', e.g. '#12 [+]' yields 12. AFTER picks the
            // first line containing it, and only controls below that line are searched.
            var lines = GUIRecorder.Screen().Split('\n');
            int start = Array.FindIndex(lines, l => l.Contains(after));
            Assert.True(start >= 0, "no line " + after);
            // First throws when no later control matches, which fails the test.
            string line = lines.Skip(start + 1).First(l => l.StartsWith("#") && l.Substring(l.IndexOf(' ') + 1).StartsWith(control));
            return int.Parse(line.Substring(1, line.IndexOf(' ') - 1));
        }

        static RunChallengeConfig Click(string text)
        {
            // Fails if the host found no control for the text, then returns the config as saved on
            // disk, so a change that is not written out fails the caller's assert.
            Assert.DoesNotContain("aucun contrôle", Game.Run("click " + text));
            return Saved();
        }

        static RunChallengeConfig Click(string after, string control) => Click(Control(after, control).ToString());

        /// <summary>Types into the text field after that line with the host's `type` (spaces kept).</summary>
        static void Type(string after, string text) => Game.Run($"type {Control(after, "text:")} {text}");

        /// <summary>Airport, default config, config window open.</summary>
        static void OpenWindow()
        {
            // Reset returns to the airport with the default config, and F3 opens the window
            // because the local player is host.
            Game.Reset();
            Game.Run("key F3");
        }

        static void OpenEditor(string button)
        {
            OpenWindow();
            // Opens the General tab, then the editor whose button label matches, e.g. 'eff)' or
            // 'obj)'.
            Game.Run("click [2] Défis Généraux", "click " + button);
        }

        /// <summary>
        /// An unreadable config file is logged as a warning and replaced by the defaults; loading
        /// still succeeds and F3 opens the window.
        /// </summary>
        [Fact]
        public void J1_Start_OnAnUnreadableFile_ReplacesItLogsAndCreatesTheComponents()
        {
            // A new directory per run keeps the broken file apart from any other test's config.
            string dir = Path.Combine(Path.GetTempPath(), "peak-host-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "PeakChallenges.json");
            File.WriteAllText(file, "{ pas du json");
            string output = Game.RunProgram(dir, "", "key F3", "screen");
            Assert.Contains("Chargement de PEAK Challenge & Malus Mod v1.0.0...", output);
            Assert.Contains("[Warning:PEAK Challenge & Malus Mod] Erreur lecture PeakChallenges.json, réinitialisation par défaut", output);
            Assert.Contains("PEAK Challenge & Malus Mod chargé avec succès ! Appuyez sur F3", output);
            Assert.Contains("== PEAK — CONFIGURATION DES DÉFIS & MALUS", output);
            // The file is rewritten with the default catalogue, in the same id order.
            Assert.Equal(ChallengeCatalog.CreateDefaultChallenges().Select(c => c.Id),
                JsonConvert.DeserializeObject<RunChallengeConfig>(File.ReadAllText(file)).Challenges.Select(c => c.Id));

            // Game.Host is read only for its getter's effect, before the scene is searched.
            _ = Game.Host;
            // The three UI components are expected on the same GameObject as the runner.
            var root = Object.FindAnyObjectByType<ChallengeModRunner>().gameObject;
            Assert.NotNull(root.GetComponent<ChallengeConfigUI>());
            Assert.NotNull(root.GetComponent<ChallengeRevealAnimUI>());
            Assert.NotNull(root.GetComponent<ActiveChallengesHudUI>());
        }

        /// <summary>
        /// Each click's effect is read back from the saved file: one [+] on the permanents count
        /// gives 2, and one [+] on the Fardeau sacré penalty gives 0.3, which also reaches the
        /// tracker at once. The window is host-only: after another player becomes master it is
        /// closed, and F3 no longer opens it.
        /// </summary>
        [Fact]
        public void J2_ConfigWindow_F3TogglesItForTheHostOnlyAndEveryClickIsSaved()
        {
            OpenWindow();
            Assert.True(Click("Voir les défis des alliés").ShowOtherPlayersChallengesInHud);
            Assert.Equal(1, Click("Alimentaire:", "[+]").PermanentPerCategory["Food"]);
            Assert.False(Click("Mode de Tirage").DrawByCategory);
            Assert.Equal(2, Click("PERMANENTS par joueur", "[+]").PermanentChallengesPerPlayer);

            Assert.Equal(0.3f, Click("Fardeau sacré", "[+]").FardeauSacreSpeedPenalty);
            Assert.Equal(0.3f, ActiveChallengeTracker.ActiveFardeauSacreMaxPenalty);
            // Challenges[0] is the Fardeau sacré entry, so its duration, uniqueness and enabled
            // flag are read there; clicking the name itself disables it.
            Assert.Equal(ChallengeDurationMode.Temporary, Click("Fardeau sacré", "[Durée").Challenges[0].DurationMode);
            Assert.False(Click("Fardeau sacré", "[UNIQUE]").Challenges[0].IsUnique);
            Assert.False(Click("Fardeau sacré").Challenges[0].Enabled);
            // '[Cat' opens a category picker for Barde; the choice is made by the next click.
            Click("Barde", "[Cat");
            Assert.Equal(ChallengeCategory.Food, Click("Choisir la catégorie", "[Alimentaire]").Challenges.Single(c => c.Id == "main_barde").Category);

            Game.Run("click [2] Défis Généraux");
            Assert.Equal(0.55f, Click("Narcoleptique", "[+]").NarcoleptiqueDrowsyAmount);
            Assert.Equal(1.5f, Click("Peste", "[-]").PesteDistance);
            Assert.Equal(5.5f, Click("Dépendance affective", "[+]").DependanceAffectiveDistance);
            // The effect control is clicked before Aléatoire, which is saved as 'Random'.
            Game.Run("click Effet : Brûlure");
            Assert.Equal("Random", Click("Aléatoire").MasochisteEffect);
            Assert.All(Click("Tout désactiver").Challenges.Where(c => c.Category == ChallengeCategory.General), c => Assert.False(c.Enabled));
            Game.Run("click [4] Défis R.P.");
            Assert.True(Click("Arachnophobe", "[Cible : NON]").Challenges.Single(c => c.Id == "rp_arachnophobe").RequiresTargetPlayer);
            // A second F3 closes the window.
            Assert.DoesNotContain("CONFIGURATION", Game.Run("key F3", "screen"));

            // Another player becomes host: the open window closes and F3 no longer opens it.
            Assert.DoesNotContain("CONFIGURATION", Game.Run("key F3", "player Bob 5 0", "master Bob", "screen"));
            // After the host change, F3 still shows nothing.
            Assert.DoesNotContain("CONFIGURATION", Game.Run("key F3", "screen"));
        }

        /// <summary>
        /// Adding with an empty title changes nothing. A title typed with spaces is trimmed and
        /// saved as a custom RP challenge with the default description, listed as '[x] Muet'. Its
        /// [X] removes it from both the list and the screen.
        /// </summary>
        [Fact]
        public void J3_CustomRP_AddsWithDefaultRuleIgnoresBlankTitleAndRemoves()
        {
            OpenWindow();
            Game.Run("click [4] Défis R.P.");
            int count = Saved().Challenges.Count;
            Assert.Equal(count, Click("+ Ajouter à la liste RP").Challenges.Count);
            Type("Titre :", "  Muet  ");
            var added = Click("+ Ajouter à la liste RP").Challenges.Last();
            Assert.Equal(("Muet", "Défi RP personnalisé.", ChallengeCategory.RP, true), (added.Name, added.Description, added.Category, added.IsCustomRP));
            Assert.Contains("[x] Muet", Screen());
            Assert.Equal(count, Click("Muet", "[X]").Challenges.Count);
            Assert.DoesNotContain("Muet", Screen());
        }

        /// <summary>
        /// Effect and item blacklists each go to all, default and none, and clicking a '✓' entry
        /// blacklists it. The filter 'lant' matches Lantern and Lantern_Faerie regardless of case
        /// and hides other items, and the filtered buttons act on every match at once.
        /// </summary>
        [Fact]
        public void J4_CursedBlacklistEditor_EffectsItemsFilterManualNamesAndIntensity()
        {
            OpenEditor("eff)");
            Assert.Equal(CursedItemAndEffectHelper.AllEffects.Count, Click("Tout blacklister").CursedEffectBlacklist.Count);
            Assert.Equal(CursedItemAndEffectHelper.DefaultEffectBlacklist, Click("Par défaut").CursedEffectBlacklist);
            Assert.Empty(Click("Tout autoriser").CursedEffectBlacklist);
            Assert.Equal(new[] { "Drowsy" }, Click("✓ Somnolence").CursedEffectBlacklist);

            Assert.Empty(Click("2. OBJETS", "[Tout autoriser]").CursedItemBlacklist);
            Assert.Equal(new[] { "Lantern" }, Click("✓ Lantern").CursedItemBlacklist);
            Type("Rechercher", "lant");
            Assert.DoesNotContain("Backpack", Screen());
            Assert.Equal(new[] { "Lantern", "Lantern_Faerie" }, Click("Blacklister (filtre)").CursedItemBlacklist);
            Assert.Empty(Click("Autoriser (filtre)").CursedItemBlacklist);
            Type("Blacklister un nom manuel", "  Truc ");
            Assert.Equal(new[] { "Truc" }, Click("+ Bannir").CursedItemBlacklist);
            // Adding 'truc' after 'Truc' leaves a single entry, so manual names are compared
            // without case.
            Type("Blacklister un nom manuel", "truc");
            Assert.Equal(new[] { "Truc" }, Click("+ Bannir").CursedItemBlacklist);
            Assert.Empty(Click("✗ Truc [Retirer]").CursedItemBlacklist);
            Assert.Equal(CursedItemAndEffectHelper.DefaultItemBlacklist, Click("2. OBJETS", "[Par défaut]").CursedItemBlacklist);

            // One [+] from the default gives 0.06; at 0.5, [+] leaves the value unchanged, so 0.5
            // is the top of the range.
            Assert.Equal(0.06f, Click("Intensité en main", "[+]").CursedItemEffectPerSecond);
            ChallengeCatalog.Config.CursedItemEffectPerSecond = 0.5f;
            Assert.Equal(0.5f, Click("Intensité en main", "[+]").CursedItemEffectPerSecond);
        }

        /// <summary>
        /// Uses the same controls as the cursed editor, but for the pickpocket list. Expect checks
        /// both the saved file and the tracker's active copy after every step, so an edit that is
        /// saved but not pushed to the tracker fails.
        /// </summary>
        [Fact]
        public void J5_PickpocketBlacklistEditor_EveryChangeIsSavedAndReachesTheTracker()
        {
            OpenEditor("obj)");
            void Expect(params string[] list)
            {
                Assert.Equal(list, Saved().PickpocketItemBlacklist);
                Assert.Equal(list, ActiveChallengeTracker.ActivePickpocketItemBlacklist);
            }
            Click("Tout autoriser");
            Expect();
            Click("✓ Lantern");
            Expect("Lantern");
            Type("Rechercher", "lant");
            Click("Blacklister (filtre)");
            Expect("Lantern", "Lantern_Faerie");
            Click("Autoriser (filtre)");
            Expect();
            Type("Blacklister un nom manuel", " Truc ");
            Click("+ Bannir");
            Expect("Truc");
            Click("✗ Truc [Retirer]");
            Expect();
            Click("Par défaut");
            Expect(CursedItemAndEffectHelper.DefaultPickpocketItemBlacklist.ToArray());
        }

        /// <summary>
        /// The wheel first cycles through the player names, the local Scout and the added player.
        /// After 1.3 s it shows the drawn one and no longer the spinning line.
        /// </summary>
        [Fact]
        public void J6_PlayerWheel_SpinsNamesThenShowsTheDrawnPlayer()
        {
            OpenWindow();
            Game.Run("player Bob 5 0", "click Tourner la Roue d'un Joueur");
            Assert.Matches(@">> La roue tourne : (Scout|Bob)\.\.\.", Screen());
            Game.Run("wait 1.3");
            Assert.Matches(">> Joueur tiré : (Scout|Bob)", Screen());
            Assert.DoesNotContain("La roue tourne", Screen());
        }

        /// <summary>Bob joins, then a run starts where both draw Barde, Sacrificiel (bonus: Digestion Difficile) and Règle zéro.</summary>
        static void StartHudRun()
        {
            Game.Reset();
            var config = ChallengeCatalog.Config;
            var ids = new[] { "main_barde", "gen_sacrificiel", "gen_regle_zero", "food_digestion_difficile" };
            // All four are enabled and made non-unique so both players can draw the same ones.
            foreach (var c in config.Challenges) (c.Enabled, c.IsUnique) = (ids.Contains(c.Id), false);
            // Two General temporaries and no Food temporary, so Digestion Difficile shows up only
            // as Sacrificiel's bonus.
            config.SetTemporaryForCategory(ChallengeCategory.General, 2);
            config.SetTemporaryForCategory(ChallengeCategory.Food, 0);
            // Fourteen seconds lets the reveal finish so the HUD is on screen.
            Game.Run("player Bob 5 0", "island", "wait 14");
        }

        /// <summary>
        /// HUD rows carry [PERM] or [TEMP] and the target, and teammates' lists appear only once
        /// ShowOtherPlayersChallengesInHud is on. Killing the target cancels Sacrificiel and its
        /// bonus, shown struck through, and validates Règle zéro. F7 hides the challenge list but
        /// not the missing bugle warning, and a second F7 shows the list again.
        /// </summary>
        [Fact]
        public void J7_Hud_ListsLocalChallengesWithStatesF7HidesItAndTeammatesOption()
        {
            StartHudRun();
            string hud = Screen();
            Assert.Contains("DÉFIS ACTIFS (F3: Config | F7: Masquer)", hud);
            Assert.Contains("[PERM] Barde / ", hud);
            Assert.Contains("[TEMP] Sacrificiel — Cible : Bob / ", hud);
            Assert.Contains("[SACRIFICIEL] Digestion Difficile / ", hud);
            Assert.Contains("[TEMP] On oublie la règle zéro — Cible : Bob / ", hud);
            Assert.Contains("[!] CLAIRON (BUGLE) MANQUANT — Malus Vitesse : -", hud);
            Assert.DoesNotContain("Bob :", hud);

            ChallengeCatalog.Config.ShowOtherPlayersChallengesInHud = true;
            // The option is set in memory, not by a click, and the HUD already shows it 0.1 s
            // later.
            Assert.Contains("Bob : Barde, ", Game.Run("wait 0.1", "screen"));
            hud = Game.Run("kill Bob", "screen");
            Assert.Contains("[TEMP] <s>Sacrificiel</s> (ANNULÉ) — Cible : Bob", hud);
            Assert.Contains("[SACRIFICIEL] <s>Digestion Difficile</s> (ANNULÉ)", hud);
            Assert.Contains("[TEMP] On oublie la règle zéro (VALIDÉ) — Cible : Bob / Défi validé !", hud);

            hud = Game.Run("key F7", "screen");
            Assert.DoesNotContain("DÉFIS ACTIFS", hud);
            Assert.Contains("CLAIRON (BUGLE) MANQUANT", hud);
            Assert.Contains("DÉFIS ACTIFS", Game.Run("key F7", "screen"));
        }

        /// <summary>
        /// Every challenge is off, so the local draw is empty, and a crafted event 150 from actor 2
        /// with SkipRevealDelay drives the reveal. The waits add up: at 1 s the cards are still
        /// rolling, and at 3 s the Yandere card spins its target wheel. At 4.5 s its target is set
        /// and the twin card shows the replaced Miroir. At 10 s the reveal is gone and the HUD
        /// lists the twin with its partner.
        /// </summary>
        [Fact]
        public void J8_Reveal_RollsCardsThenShowsChallengesTargetWheelAndTwinReplacement()
        {
            Game.Reset();
            foreach (var c in ChallengeCatalog.Config.Challenges) c.Enabled = false;
            Game.Run("player Bob 5 0", "island", "wait 1");
            var yandere = new AssignedChallenge { ChallengeId = "rp_yandere", Name = "Yandere", Description = "Colle-le.", Category = ChallengeCategory.RP, IsTemporary = true, RequiresTargetPlayer = true, TargetPlayerActorNumber = 2, TargetPlayerName = "Bob" };
            var twin = new AssignedChallenge
            {
                ChallengeId = "gen_jumeau_a_vie", Name = "Jumeau à vie", Description = "Tout est partagé.", IsTemporary = true, RequiresTargetPlayer = true,
                TargetPlayerActorNumber = 2, TargetPlayerName = "Bob", IsReciprocalTwin = true, ReplacedChallengeName = "Miroir", ReplacedChallengeDescription = "Inverse.",
            };
            // The payload holds only actor 1's entry, so only the local list is replaced.
            var payload = new NetworkSyncPayload { AllPlayerNames = { "Scout", "Bob" }, SkipRevealDelay = true };
            payload.Players.Add(new PlayerAssignedPayload { ActorNumber = 1, PlayerName = "Scout", Challenges = { yandere, twin } });
            string screen = Game.Run("recv 2 150 " + JsonConvert.SerializeObject(payload), "wait 1", "screen");
            Assert.Contains("--- DÉBUT D'ASCENSION : ATTRIBUTION DES DÉFIS ---", screen);
            Assert.Contains(">> Malus Mystère...", screen);
            Assert.DoesNotContain("Yandere", screen);
            Assert.DoesNotContain("DÉFIS ACTIFS", screen);

            screen = Game.Run("wait 2", "screen");
            Assert.Contains("[R.P.] • TEMPORAIRE (FEU)\nYandere\nColle-le.\n>> Roue Cible : ", screen);

            screen = Game.Run("wait 1.5", "screen");
            Assert.Contains(">> Cible désignée : Bob", screen);
            Assert.Contains("[JUMELAGE — REMPLACÉ] • TEMPORAIRE (FEU)\n<s>Miroir</s> → REMPLACÉ !\nJumeau à vie\nTout est partagé.\n>> Jumelé(e) avec : Bob", screen);
            Assert.DoesNotContain("DÉFIS ACTIFS", screen);

            screen = Game.Run("wait 5.5", "screen");
            Assert.DoesNotContain("DÉBUT D'ASCENSION", screen);
            Assert.Contains("[TEMP] Jumeau à vie — Jumeau : Bob", screen);
        }
    }
}
