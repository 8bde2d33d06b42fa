/*
 * Checks the repairs ChallengeCatalog.Initialize makes to a hand-written config file. Blacklists
 * set to null get their defaults and lose disallowed effects, and settings are clamped, or reset
 * when below a floor. Built-in challenges get their description and target rule back, missing ones
 * are appended, and a file with no challenge list is replaced whole. Load writes the JSON,
 * initializes, and compares the in-memory config with what the file then holds, so every case also
 * checks that the repaired config was saved. Some asserts also read the ActiveChallengeTracker
 * values set from the config.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using PeakChallengeMod.Managers;
using PeakChallengeMod.Models;
using Xunit;

namespace PeakChallengeMod.Tests
{
    /// <summary>The repairs ChallengeCatalog.Initialize makes to a loaded PeakChallenges.json.</summary>
    public class ChallengeCatalogTests
    {
        /// <summary>Writes this file, loads it as Plugin.Awake does, and checks the repaired config is what was saved.</summary>
        static RunChallengeConfig Load(string json)
        {
            Game.Reset();
            // Single quotes become double quotes so the JSON here needs no escaping, which also
            // means no value in it can contain an apostrophe.
            File.WriteAllText(Game.ConfigFile, json.Replace('\'', '"'));
            ChallengeCatalog.Initialize();
            // Replace makes lists and objects read from the file take the place of any the
            // constructor created, where Newtonsoft's default would add to them. The two configs
            // are compared as whole JSON strings, so any field left unsaved fails the test.
            Assert.Equal(JsonConvert.SerializeObject(ChallengeCatalog.Config), JsonConvert.SerializeObject(JsonConvert.DeserializeObject<RunChallengeConfig>(File.ReadAllText(Game.ConfigFile),
                new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })));
            return ChallengeCatalog.Config;
        }

        [Fact]
        public void Initialize_Blacklists_NullGetsDefaultsEmptyIsKeptAndWebThornsCrabAreStripped()
        {
            // Null gets the default list and an empty list stays empty. Web, THORNS and Crab are
            // stripped whatever their case, while Hot is kept.
            var config = Load("{'Challenges':[],'CursedItemBlacklist':null,'PickpocketItemBlacklist':[],'CursedEffectBlacklist':['web','THORNS','Crab','Hot']}");
            Assert.Equal(CursedItemAndEffectHelper.DefaultItemBlacklist, config.CursedItemBlacklist);
            Assert.Empty(config.PickpocketItemBlacklist);
            // The tracker's active pickpocket list follows the repaired config: empty here, and
            // the defaults in the next load.
            Assert.Empty(ActiveChallengeTracker.ActivePickpocketItemBlacklist);
            Assert.Equal(new[] { "Hot" }, config.CursedEffectBlacklist);

            config = Load("{'Challenges':[],'PickpocketItemBlacklist':null,'CursedItemBlacklist':['Lantern'],'CursedEffectBlacklist':null}");
            Assert.Equal(CursedItemAndEffectHelper.DefaultPickpocketItemBlacklist, config.PickpocketItemBlacklist);
            Assert.Equal(CursedItemAndEffectHelper.DefaultPickpocketItemBlacklist, ActiveChallengeTracker.ActivePickpocketItemBlacklist);
            Assert.Equal(new[] { "Lantern" }, config.CursedItemBlacklist);
            Assert.Equal(CursedItemAndEffectHelper.DefaultEffectBlacklist, config.CursedEffectBlacklist);
        }

        [Fact]
        public void Initialize_Settings_AreClampedAndValuesUnderTheFloorGetTheDefault()
        {
            // Below their floors these get defaults: 0.005 becomes 0.05, 0.4 becomes 2, 0.3
            // becomes 5 and 0.03 becomes 0.5.
            var config = Load("{'Challenges':[],'CursedItemEffectPerSecond':0.005,'PesteDistance':0.4,'DependanceAffectiveDistance':0.3,'NarcoleptiqueDrowsyAmount':0.03,"
                + "'FardeauSacreSpeedPenalty':-0.1,'BardeSpeedPenalty':0.95,'UltimateSpeedPenalty':0,'MasochisteEffect':'thorns'}");
            Assert.Equal((0.05f, 2f, 5f, 0.5f), (config.CursedItemEffectPerSecond, config.PesteDistance, config.DependanceAffectiveDistance, config.NarcoleptiqueDrowsyAmount));
            // For the speed penalties, -0.1 is reset to 0.25, 0.95 is capped at 0.8 and 0 is kept;
            // the tracker's maximum penalties take the same values.
            Assert.Equal((0.25f, 0.8f, 0f), (config.FardeauSacreSpeedPenalty, config.BardeSpeedPenalty, config.UltimateSpeedPenalty));
            Assert.Equal((0.25f, 0.8f, 0f), (ActiveChallengeTracker.ActiveFardeauSacreMaxPenalty, ActiveChallengeTracker.ActiveBardeMaxPenalty, ActiveChallengeTracker.ActiveUltimateMaxPenalty));
            // A MasochisteEffect of thorns is replaced by Hot.
            Assert.Equal("Hot", config.MasochisteEffect);

            config = Load("{'Challenges':[],'CursedItemEffectPerSecond':0.9,'PesteDistance':40,'DependanceAffectiveDistance':0.5,'NarcoleptiqueDrowsyAmount':1.7,"
                + "'FardeauSacreSpeedPenalty':0.95,'BardeSpeedPenalty':0,'UltimateSpeedPenalty':-1,'MasochisteEffect':'Random'}");
            // Values at or above their floors are kept, including 0.5 for
            // DependanceAffectiveDistance, while 1.7 is capped at 1.
            Assert.Equal((0.9f, 40f, 0.5f, 1f), (config.CursedItemEffectPerSecond, config.PesteDistance, config.DependanceAffectiveDistance, config.NarcoleptiqueDrowsyAmount));
            // Here 0.95 is capped at 0.8, 0 is kept and -1 is reset to 0.25.
            Assert.Equal((0.8f, 0f, 0.25f), (config.FardeauSacreSpeedPenalty, config.BardeSpeedPenalty, config.UltimateSpeedPenalty));
            Assert.Equal("Random", config.MasochisteEffect);

            config = Load("{'Challenges':[],'MasochisteEffect':' '}");
            // A blank effect becomes Hot, and settings the file leaves out take their defaults,
            // 0.25 and 2.
            Assert.Equal(("Hot", 0.25f, 2f), (config.MasochisteEffect, config.BardeSpeedPenalty, config.PesteDistance));
        }

        [Fact]
        public void Initialize_BuiltInChallenges_GetTheirDescriptionAndTargetBackMissingOnesAreAppended()
        {
            var config = Load("{'Challenges':[{'Id':'gen_covid19','Name':'Distance','Description':'x','Category':2,'Enabled':false,'IsUnique':true,'RequiresTargetPlayer':true},"
                + "{'Id':'rp_yandere','Description':'y','RequiresTargetPlayer':false},{'Id':'rp_custom_1','Name':'Muet','Description':'mine','IsCustomRP':true,'Category':3}]}");
            // Entries from the file keep their file order, and the built-ins the file lacked
            // follow in CreateDefaultChallenges order.
            var builtIn = ChallengeCatalog.CreateDefaultChallenges();
            Assert.Equal(new[] { "gen_covid19", "rp_yandere", "rp_custom_1" }.Concat(builtIn.Select(c => c.Id).Except(new[] { "gen_covid19", "rp_yandere" })), config.Challenges.Select(c => c.Id));
            var covid = config.Challenges[0];
            Assert.Equal(builtIn.Single(c => c.Id == "gen_covid19").Description, covid.Description);
            // Name, Category, Enabled and IsUnique keep the file's values, with Category 2 read as
            // Food. Description and RequiresTargetPlayer come from the built-in, which turns the
            // file's true into false.
            Assert.Equal(("Distance", ChallengeCategory.Food, false, true, false), (covid.Name, covid.Category, covid.Enabled, covid.IsUnique, covid.RequiresTargetPlayer));
            Assert.Equal(builtIn.Single(c => c.Id == "rp_yandere").Description, config.Challenges[1].Description);
            // rp_yandere gets its built-in Description back, and its RequiresTargetPlayer ends up
            // false.
            Assert.False(config.Challenges[1].RequiresTargetPlayer);
            // A custom RP entry, which is not built in, keeps its own description.
            Assert.Equal("mine", config.Challenges[2].Description);
        }

        [Fact]
        public void Initialize_FileWithoutChallengeList_IsReplacedByDefaults()
        {
            // A null Challenges list discards the whole file: PesteDistance 9 falls back to 2,
            // PermanentChallengesPerPlayer 4 falls back to 1, and the challenges are the defaults
            // in their order.
            var config = Load("{'PesteDistance':9,'PermanentChallengesPerPlayer':4,'Challenges':null}");
            Assert.Equal((2f, 1), (config.PesteDistance, config.PermanentChallengesPerPlayer));
            Assert.Equal(ChallengeCatalog.CreateDefaultChallenges().Select(c => c.Id), config.Challenges.Select(c => c.Id));
        }
    }
}
