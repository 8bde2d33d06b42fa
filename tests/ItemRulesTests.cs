/*
 * End-to-end tests that drive the example host with Game.Run command scripts and check status
 * values, held items, slot contents and the recorded HUD text for the general and food challenges.
 * Each test starts a run with only the named challenges through Game.StartRunWith. Tests that
 * change ChallengeCatalog.Config afterwards call Redraw, so the run's challenges are drawn again
 * with the new settings. J41 instead launches a separate program with a flag and scripts its
 * config window through OnlyFood.
 */
using System.Linq;
using System.Text.RegularExpressions;
using PeakChallengeMod.Managers;
using UnityEngine;
using Xunit;
using static CharacterAfflictions.STATUSTYPE;

namespace PeakChallengeMod.Tests
{
    /// <summary>J29-J41: item, status and food challenges through the example host's commands.</summary>
    public class ItemRulesTests
    {
        /// <summary>
        /// Text that appears in a command's output when an item use is refused.
        /// </summary>
        const string Refused = "utilisation refusée";

        /// <summary>
        /// Returns an empty string rather than null when nothing is held, so Assert.Equal compares
        /// names directly.
        /// </summary>
        static string Held => Game.Local.data.currentItem != null ? Game.Local.data.currentItem.name : "";

        /// <summary>
        /// Compares prefab names and skips empty slots.
        /// </summary>
        static bool InSlots(string item) => Game.Local.player.itemSlots.Any(s => !s.IsEmpty() && s.prefab.name == item);

        static string Hud => GUIRecorder.Screen();

        /// <summary>
        /// F3 opens the config window, the click draws again, F3 closes it, and the wait lets the
        /// new draw take effect.
        /// </summary>
        static void Redraw() => Game.Run("key F3", "click Tirer les défis de Run maintenant", "key F3", "wait 1");

        [Fact]
        public void J29_ObjetMaudit_HeldCursedItemAppliesItsEffect()
        {
            Game.StartRunWith("gen_objet_maudit");
            // Blacklisting every catalog id except Lantern forces the redraw to pick Lantern.
            ChallengeCatalog.Config.CursedItemBlacklist = CursedItemAndEffectHelper.GetAllCatalogItems().Select(i => i.Id).Where(id => id != "Lantern").ToList();
            Redraw();
            var curse = ActiveChallengeTracker.LocalActiveChallenges.Single(c => c.ChallengeId == "gen_objet_maudit");
            Assert.Equal("Lantern", curse.CursedItemId);
            var type = CursedItemAndEffectHelper.GetEffectById(curse.AssignedEffectId).StatusType;
            Game.Run("give Lantern", "wait 1");
            // Having the item in a slot applies nothing; only holding it does, adding between
            // 0.075 and 0.1 over two seconds.
            Assert.Equal(0f, Game.Status(type));
            Game.Run("hold Lantern", "wait 2");
            Assert.InRange(Game.Status(type), 0.075f, 0.1f);
            Assert.Contains("OBJET MAUDIT EN MAIN (" + curse.CursedItemName, Hud);
        }

        [Fact]
        public void J30_Masochiste_HealedInjuryComesBackAsBurn()
        {
            Game.StartRunWith("gen_masochiste");
            // Injury 0.4 healed by 0.3 leaves 0.1, and the healed 0.3 returns as Hot.
            Game.Run("affliction Injury 0.4", "affliction Injury -0.3");
            Assert.Equal(0.1f, Game.Status(Injury), 3);
            Assert.Equal(0.3f, Game.Status(Hot), 3);
        }

        [Fact]
        public void J31_Miroir_SwapsHotColdAndDrowsyPoison()
        {
            Game.StartRunWith("gen_miroir");
            // Hot 0.2 lands as Cold and Drowsy 0.1 as Poison, while Injury passes through
            // unchanged.
            Game.Run("affliction Hot 0.2", "affliction Drowsy 0.1", "affliction Injury 0.05");
            Assert.Equal(new[] { 0f, 0.2f, 0.1f, 0f, 0.05f },
                new[] { Game.Status(Hot), Game.Status(Cold), Game.Status(Poison), Game.Status(Drowsy), Game.Status(Injury) });
        }

        [Fact]
        public void J32_Peste_NearCarrierPoisonsOverTimeAndOnTouch()
        {
            Game.StartRunWith("gen_peste");
            Game.Run("player Scout2 1 0");
            // Redrawing after Scout2 joins lets that player receive the carrier challenge.
            Redraw();
            Assert.True(ActiveChallengeTracker.CharacterHasChallenge(Game.Host.Others["Scout2"], "gen_peste"));
            float before = Game.Status(Poison);
            Game.Run("wait 2");
            // Two seconds beside the carrier add 0.1 Poison. At distance 10 the HUD line goes
            // away, but a touch still adds 0.1.
            Assert.Equal(0.1f, Game.Status(Poison) - before, 2);
            Assert.Contains("PESTE PROCHE", Hud);
            Game.Run("move Scout2 10 0", "wait 1");
            before = Game.Status(Poison);
            Game.Run("touch Scout2", "wait 1");
            Assert.Equal(0.1f, Game.Status(Poison) - before, 3);
            Assert.DoesNotContain("PESTE PROCHE", Hud);
        }

        [Fact]
        public void J33_DependanceAffective_AloneGivesPoison()
        {
            Game.StartRunWith("gen_dependance_affective");
            float before = Game.Status(Poison);
            Game.Run("wait 2");
            // Two seconds alone add 0.08 Poison. With a player one unit away nothing is added and
            // the HUD line is cleared.
            Assert.Equal(0.08f, Game.Status(Poison) - before, 2);
            Assert.Contains("DÉPENDANCE AFFECTIVE", Hud);
            Game.Run("player Scout2 1 0");
            before = Game.Status(Poison);
            Game.Run("wait 2");
            Assert.Equal(before, Game.Status(Poison));
            Assert.DoesNotContain("DÉPENDANCE AFFECTIVE", Hud);
        }

        [Fact]
        public void J34_Puriste_ClimbingAidsAndRopesRefused()
        {
            Game.StartRunWith("gen_puriste");
            // Rope spools and climbing spikes are refused through either use command, grabbing a
            // rope prints its own refusal, and Lantern use is not refused.
            Assert.Contains(Refused, Game.Run("give RopeSpool", "hold RopeSpool", "use"));
            Assert.Contains(Refused, Game.Run("give ClimbingSpike", "hold ClimbingSpike", "use2"));
            Assert.Contains("corde refusée", Game.Run("grab"));
            Assert.DoesNotContain(Refused, Game.Run("give Lantern", "hold Lantern", "use"));
        }

        [Fact]
        public void J35_InfirmierMartyr_NoSelfHealing()
        {
            Game.StartRunWith("gen_infirmier_martyr");
            // The refused heal leaves Injury at exactly 0.5.
            Assert.Contains(Refused, Game.Run("affliction Injury 0.5", "give Bandages", "hold Bandages", "use"));
            Assert.Equal(0.5f, Game.Status(Injury));
        }

        [Theory]
        [InlineData("food_altruiste_force", "Berrynana", "Lantern")]
        [InlineData("food_vegane_extreme", "CookedMeat", "Berrynana")]
        [InlineData("food_regime_restreint", "Marshmallow", "CookedMeat")]
        [InlineData("food_toxic", "Berrynana", "Toadstool")]
        [InlineData("food_cannibale", "Berrynana", "MCFood_Cooked_Beef")]
        public void J36_FoodRules_RefuseForbiddenFood(string id, string refused, string allowed)
        {
            // Each row pairs a food that the challenge refuses with one it allows. The refused
            // item stays in hand because it was not consumed.
            Game.StartRunWith(id);
            Assert.Contains(Refused, Game.Run($"give {refused}", $"hold {refused}", "use"));
            Assert.Equal(refused, Held);
            Assert.DoesNotContain(Refused, Game.Run($"give {allowed}", $"hold {allowed}", "use"));
            // With Hunger at 0.5, interacting with a nearby player drops it below 0.1 only under
            // food_cannibale.
            Game.Run("player Scout2 1 0", "affliction Hunger 0.5", "interact Scout2"); // eats Scout2 when allowed
            Assert.Equal(id == "food_cannibale", Game.Status(Hunger) < 0.1f);
        }

        [Fact]
        public void J37_EstomacSurPattes_EatsHeldAndAimedFoodHungerFaster()
        {
            Game.StartRunWith("food_estomac_sur_pattes");
            float before = Game.Status(Hunger);
            Game.Run("wait 10");
            // Ten seconds add 0.075 Hunger. Held food is eaten within a second, and food aimed at
            // on the ground is taken into exactly one slot.
            Assert.Equal(0.075f, Game.Status(Hunger) - before, 3);
            Game.Run("give Berrynana", "hold Berrynana", "wait 1");
            Assert.False(InSlots("Berrynana"));
            Game.Run("ground Marshmallow", "wait 2");
            Assert.Single(Game.Local.player.itemSlots, s => !s.IsEmpty() && s.prefab.name == "Marshmallow"); // taken once
        }

        [Fact]
        public void J38_Anorexique_FoodCannotBePickedUp()
        {
            Game.StartRunWith("food_anorexique");
            // The food pickup fails while the Lantern pickup succeeds.
            Game.Run("ground Berrynana", "pickup", "ground Lantern", "pickup");
            Assert.False(InSlots("Berrynana"));
            Assert.True(InSlots("Lantern"));
        }

        [Fact]
        public void J39_AugustusGloups_HeldSweetsEatenAutomatically()
        {
            Game.StartRunWith("food_augustus_gloups");
            // The held sweet is eaten within a second, but Berrynana is not a sweet and stays in
            // hand.
            Game.Run("give Marshmallow", "give Berrynana", "hold Marshmallow", "wait 1");
            Assert.False(InSlots("Marshmallow"));
            Game.Run("hold Berrynana", "wait 1");
            Assert.Equal("Berrynana", Held);
        }

        [Fact]
        public void J40_DigestionDifficile_EatingAddsDrowsy()
        {
            Game.StartRunWith("food_digestion_difficile");
            Game.Run("give Berrynana", "hold Berrynana", "use");
            // One eaten Berrynana adds 0.2 Drowsy.
            Assert.Equal(0.2f, Game.Status(Drowsy), 3);
        }

        // Config window lines that leave only this food challenge (and what follows) enabled.
        static string[] OnlyFood(string food, params string[] then) => new[]
        {
            "key F3", "click Défis Principaux", "click Tout désactiver", "click Défis R.P.", "click Tout désactiver",
            "click Défis Généraux", "click Tout désactiver", "click Régime Alimentaire", "click Tout désactiver", "click " + food,
        }.Concat(then).ToArray();

        /// <summary>
        /// The first screen dump comes after the first island draw and the second after a manual
        /// redraw. Before any Sakura item exists the cursed item must be something else; after the
        /// first draw it must be a Sakura key.
        /// </summary>
        [Fact]
        public void J41_SakuraSanctuary_ItemsKnownByKeyAndLeftOutOfDrawsUntilSpawned()
        {
            // Altruiste forcé refuses Sakura food; cursed items: only Sakura ones allowed, drawn only once one is on the island.
            string altruist = Game.RunProgram(null, "--sakura", OnlyFood("Altruiste Forcé", "click Défis Généraux", "click Objet maudit",
                "click obj, ", "click Blacklister (filtre)", "type 21 Sakura", "click Autoriser (filtre)", "click Retour", "key F3",
                "island", "wait 12", "screen", "give SakuraDango", "hold SakuraDango", "use",
                "key F3", "click Tirer les défis de Run maintenant", "key F3", "wait 12", "screen"));
            Assert.Contains(Refused, altruist);
            // Captures the item name after the cursed-item label in each screen dump, and there
            // must be exactly two.
            var drawn = Regex.Matches(altruist, @"Objet maudit : (\S+)").Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(2, drawn.Length);
            Assert.DoesNotContain("Sakura", drawn[0]);
            Assert.StartsWith("Sakura", drawn[1]);
        }
    }
}
