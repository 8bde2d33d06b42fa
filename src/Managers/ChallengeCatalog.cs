/*
 * Loads the challenge settings from PeakChallenges.json in the BepInEx config folder into the
 * shared static Config, repairs missing or out-of-range values, and merges the built-in challenge
 * list into what was read. Initialize also passes the pickpocket blacklist and the three speed
 * penalties to ActiveChallengeTracker and writes the result back to disk, so the file always ends
 * up in its repaired form. If the file is absent, unreadable or lacks a challenge list, a fresh
 * config built from CreateDefaultChallenges replaces it. The add, remove and lookup methods all
 * work on the same Config. Until Initialize runs, they see whatever Challenges list a plain new
 * RunChallengeConfig carries. Each change to the list is saved immediately through SaveConfig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using PeakChallengeMod.Models;

namespace PeakChallengeMod.Managers
{
    /// <summary>
    /// Catalogue et configuration des challenges (chargement, réparation et sauvegarde de PeakChallenges.json).
    /// </summary>
    public static class ChallengeCatalog
    {
        /// <summary>
        /// Shared by every method here and by the rest of the mod. Initialize replaces the whole
        /// object instead of editing it, so any reference taken before Initialize points to the old
        /// instance.
        /// </summary>
        public static RunChallengeConfig Config { get; private set; } = new RunChallengeConfig();

        /// <summary>
        /// Recomputed on each access from BepInEx's Paths.ConfigPath. Initialize and SaveConfig
        /// therefore always read and write the same file.
        /// </summary>
        private static string ConfigFilePath =>
            Path.Combine(Paths.ConfigPath, "PeakChallenges.json");

        /// <summary>
        /// Builds the built-in list first because both paths use it. The load path uses it to patch
        /// the file's challenges, and the fallback path uses it as the whole list.
        /// </summary>
        public static void Initialize()
        {
            // Les challenges intégrés : la config disque reprend toujours leur description.
            List<ChallengeDefinition> builtIn = CreateDefaultChallenges();

            // A missing file skips straight to the defaults below, and no warning is logged.
            if (File.Exists(ConfigFilePath))
            {
                // Covers reading, parsing and repairing. Any exception thrown here falls through
                // to the default config, which then overwrites the file on disk.
                try
                {
                    // The raw text is kept after parsing. The repair steps below search it for key
                    // names to tell a key that is absent from the file apart from one that is
                    // present with some value.
                    string json = File.ReadAllText(ConfigFilePath);
                    // Replace makes Json.NET build new collections from the file. Without it,
                    // lists already filled by RunChallengeConfig's initializers would be appended
                    // to instead of replaced.
                    var loaded = JsonConvert.DeserializeObject<RunChallengeConfig>(json, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                    // A file that parses to null, for example the literal null, or that has no
                    // Challenges array, is treated like a missing file. It is rebuilt from
                    // defaults, and no warning is logged.
                    if (loaded != null && loaded.Challenges != null)
                    {
                        // Config is assigned before the repairs, so every later step edits the
                        // loaded object in place.
                        Config = loaded;

                        // Listes par défaut si absentes du fichier.
                        if (Config.CursedItemBlacklist == null || json.IndexOf("\"CursedItemBlacklist\"", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            // A copy is used so that later edits to Config do not change the
                            // helper's default list. Because the check looks at the key, an
                            // explicit empty list [] in the file is kept, while a missing key gets
                            // the full defaults.
                            Config.CursedItemBlacklist = new List<string>(CursedItemAndEffectHelper.DefaultItemBlacklist);
                        }

                        // Same rule as the item blacklist. The quoted key is looked up
                        // case-insensitively anywhere in the raw text.
                        if (Config.PickpocketItemBlacklist == null || json.IndexOf("\"PickpocketItemBlacklist\"", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            // The resulting list is passed to ActiveChallengeTracker near the end
                            // of Initialize.
                            Config.PickpocketItemBlacklist = new List<string>(CursedItemAndEffectHelper.DefaultPickpocketItemBlacklist);
                        }

                        // When this branch fills in defaults, the removal in the else branch does
                        // not run. The default list is used as it stands.
                        if (Config.CursedEffectBlacklist == null || json.IndexOf("\"CursedEffectBlacklist\"", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            // The else branch only edits lists that came from the file. The match
                            // ignores case, so ["web", "Hot"] becomes ["Hot"].
                            Config.CursedEffectBlacklist = new List<string>(CursedItemAndEffectHelper.DefaultEffectBlacklist);
                        }
                        else
                        {
                            // Migration : Web, Thorns et Crab ne sont plus blacklistés.
                            Config.CursedEffectBlacklist.RemoveAll(e =>
                                string.Equals(e, "Web", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(e, "Thorns", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(e, "Crab", StringComparison.OrdinalIgnoreCase));
                        }

                        // There is no key check here. A value of 0, a negative value or 0.004 gets
                        // reset, while 0.006 is kept. A missing key keeps whatever
                        // RunChallengeConfig sets by default.
                        if (Config.CursedItemEffectPerSecond <= 0.005f)
                        {
                            // The reset value is ten times the threshold, not the threshold
                            // itself.
                            Config.CursedItemEffectPerSecond = 0.05f;
                        }

                        // Réglages par défaut des challenges Peste / Dépendance affective.
                        if (json.IndexOf("\"PesteDistance\"", StringComparison.OrdinalIgnoreCase) < 0
                            || Config.PesteDistance < 0.5f)
                        {
                            // Applies when the key is missing or below 0.5. For example, 0.3
                            // becomes 2, 0.5 is kept, and there is no upper limit.
                            Config.PesteDistance = 2f;
                        }

                        // Same pattern as PesteDistance, with a different default.
                        if (json.IndexOf("\"DependanceAffectiveDistance\"", StringComparison.OrdinalIgnoreCase) < 0
                            || Config.DependanceAffectiveDistance < 0.5f)
                        {
                            // A missing key or a value below 0.5 gives 5. Larger values are kept
                            // whatever their size.
                            Config.DependanceAffectiveDistance = 5f;
                        }

                        // Together with the cap below, this keeps the amount within [0.05, 1].
                        if (json.IndexOf("\"NarcoleptiqueDrowsyAmount\"", StringComparison.OrdinalIgnoreCase) < 0
                            || Config.NarcoleptiqueDrowsyAmount < 0.05f)
                        {
                            // For example, 0.01 or a missing key becomes 0.5.
                            Config.NarcoleptiqueDrowsyAmount = 0.5f;
                        }

                        // The cap is applied after the default, so a value of 1.4 read from the
                        // file ends up as 1.
                        if (Config.NarcoleptiqueDrowsyAmount > 1f)
                        {
                            // This upper bound is also checked when the key was present and passed
                            // the lower test.
                            Config.NarcoleptiqueDrowsyAmount = 1f;
                        }

                        // Réglages par défaut des malus de vitesse spécifiques.
                        if (json.IndexOf("\"FardeauSacreSpeedPenalty\"", StringComparison.OrdinalIgnoreCase) < 0
                            || Config.FardeauSacreSpeedPenalty < 0f)
                        {
                            // A missing key or a negative value gives 0.25, while exactly 0 is
                            // kept. The cap below limits the range to [0, 0.8].
                            Config.FardeauSacreSpeedPenalty = 0.25f;
                        }

                        // For example, 0.95 from the file becomes 0.8, and 0.8 itself is kept.
                        if (Config.FardeauSacreSpeedPenalty > 0.8f)
                        {
                            // The clamped value is what gets passed to ActiveChallengeTracker and
                            // saved.
                            Config.FardeauSacreSpeedPenalty = 0.8f;
                        }

                        // Same rule and bounds as FardeauSacreSpeedPenalty.
                        if (json.IndexOf("\"BardeSpeedPenalty\"", StringComparison.OrdinalIgnoreCase) < 0
                            || Config.BardeSpeedPenalty < 0f)
                        {
                            // A negative value such as -0.1 becomes 0.25, not 0.
                            Config.BardeSpeedPenalty = 0.25f;
                        }

                        // Clamped after the default so that values from the file are bounded too.
                        if (Config.BardeSpeedPenalty > 0.8f)
                        {
                            // For example, 2 becomes 0.8.
                            Config.BardeSpeedPenalty = 0.8f;
                        }

                        // Same rule and bounds as the other two speed penalties.
                        if (json.IndexOf("\"UltimateSpeedPenalty\"", StringComparison.OrdinalIgnoreCase) < 0
                            || Config.UltimateSpeedPenalty < 0f)
                        {
                            // A missing key gives 0.25.
                            Config.UltimateSpeedPenalty = 0.25f;
                        }

                        // The upper bound is shared by all three penalties.
                        if (Config.UltimateSpeedPenalty > 0.8f)
                        {
                            // Values of 1 or more end up at 0.8.
                            Config.UltimateSpeedPenalty = 0.8f;
                        }

                        // L'effet masochiste doit être un vrai effet de statut.
                        if (string.IsNullOrWhiteSpace(Config.MasochisteEffect)
                            || string.Equals(Config.MasochisteEffect, "Web", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(Config.MasochisteEffect, "Thorns", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(Config.MasochisteEffect, "Crab", StringComparison.OrdinalIgnoreCase))
                        {
                            // The three refused names are the same ones removed from the effect
                            // blacklist above. The comparison ignores case, so "crab" is also
                            // replaced.
                            Config.MasochisteEffect = "Hot";
                        }

                        // Merges by Id only. Built-ins missing from the file are added, and file
                        // entries with other ids, such as custom RP challenges, are left as they
                        // are. Name, Enabled, DurationMode and the other fields from the file are
                        // kept.
                        foreach (ChallengeDefinition def in builtIn)
                        {
                            // If the file holds several entries with the same id, only the first
                            // one is matched and updated here.
                            ChallengeDefinition existing =
                                Config.Challenges.FirstOrDefault(c => c.Id == def.Id);
                            // A built-in missing from the file, for example one removed by hand,
                            // comes back with all its default values.
                            if (existing == null)
                            {
                                // Appended at the end of the list, so its position in the file
                                // differs from the order in CreateDefaultChallenges.
                                Config.Challenges.Add(def);
                                // A newly added default already has the built-in description and
                                // target flag, so the sync below is skipped for it.
                                continue;
                            }

                            // Les challenges intégrés suivent toujours la description par défaut
                            // et, hors challenges de base, leur "joueur cible" imposé.
                            if (!existing.IsCustomRP)
                            {
                                // The description is synced on every load, so edits to a
                                // built-in's description in the file are lost. Entries flagged
                                // IsCustomRP keep their own text.
                                existing.Description = def.Description;
                                // Entries for which IsBaseOrCustomRP is true keep the
                                // RequiresTargetPlayer value from the file. All others get the
                                // built-in value.
                                if (!existing.IsBaseOrCustomRP)
                                {
                                    // For example, an entry with id rp_yandere in the file that
                                    // has this set to false gets it set back to true from the
                                    // defaults.
                                    existing.RequiresTargetPlayer = def.RequiresTargetPlayer;
                                }
                            }
                        }

                        // Runs only after every repair, so the tracker receives the final values.
                        // The tracker gets its values only through these calls.
                        ActiveChallengeTracker.SetPickpocketItemBlacklist(Config.PickpocketItemBlacklist);
                        ActiveChallengeTracker.SetFardeauSacreSpeedPenalty(Config.FardeauSacreSpeedPenalty);
                        ActiveChallengeTracker.SetBardeSpeedPenalty(Config.BardeSpeedPenalty);
                        ActiveChallengeTracker.SetUltimateSpeedPenalty(Config.UltimateSpeedPenalty);
                        // Writes the repaired config back, so keys that were filled in, clamped
                        // values and re-added built-ins appear in the file from now on.
                        SaveConfig();
                        // Returning here skips the default rebuild below, which only runs when
                        // loading failed or found no usable challenge list.
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is logged. Execution then continues to the default config,
                    // and the bad file is overwritten by the SaveConfig call at the end.
                    Plugin.Log.LogWarning("Erreur lecture PeakChallenges.json, réinitialisation par défaut : " + ex.Message);
                }
            }

            // Fields not set here, such as the blacklists, the distances and the penalties, keep
            // whatever RunChallengeConfig sets by itself. The repair rules above are not applied
            // on this path.
            Config = new RunChallengeConfig
            {
                PermanentChallengesPerPlayer = 1,
                TemporaryChallengesPerPlayer = 2,
                ShowOtherPlayersChallengesInHud = false,
                Challenges = builtIn
            };

            // Same tracker setup as the load path, so the tracker is configured whichever way
            // Initialize ends.
            ActiveChallengeTracker.SetPickpocketItemBlacklist(Config.PickpocketItemBlacklist);
            ActiveChallengeTracker.SetFardeauSacreSpeedPenalty(Config.FardeauSacreSpeedPenalty);
            ActiveChallengeTracker.SetBardeSpeedPenalty(Config.BardeSpeedPenalty);
            ActiveChallengeTracker.SetUltimateSpeedPenalty(Config.UltimateSpeedPenalty);
            // Creates or overwrites the file with the defaults.
            SaveConfig();
        }

        /// <summary>
        /// Serializes the whole Config, including every challenge, each time it is called. Callers
        /// cannot tell whether it succeeded, because failures are only logged.
        /// </summary>
        public static void SaveConfig()
        {
            try
            {
                // Path.GetDirectoryName can return null or an empty string for a path with no
                // folder, which is why the check below tests for that first.
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    // Creates any missing parent folders as well.
                    Directory.CreateDirectory(dir);
                }

                // Indented output keeps the file readable for people who edit it by hand.
                string json = JsonConvert.SerializeObject(Config, Formatting.Indented);
                // Replaces the whole file content. There is no merge with what is already on disk.
                File.WriteAllText(ConfigFilePath, json);
            }
            catch (Exception ex)
            {
                // Not rethrown, so the in-memory Config stays changed even when the disk write
                // fails.
                Plugin.Log.LogError("Impossible de sauvegarder PeakChallenges.json : " + ex.Message);
            }
        }

        /// <summary>
        /// Both name and description must be non-null, because the calls to Trim would throw
        /// otherwise.
        /// </summary>
        public static ChallengeDefinition AddCustomRPChallenge(string name, string description, ChallengeDurationMode durationMode, bool isUnique, bool requiresTargetPlayer)
        {
            // The "N" format gives 32 hex digits with no hyphens, so the id is "rp_custom_"
            // followed by the first 8 of them. The rp_ prefix matches the other RP ids.
            string id = "rp_custom_" + Guid.NewGuid().ToString("N").Substring(0, 8);

            // IsCustomRP makes Initialize leave this entry's description and target flag alone,
            // and it is what allows RemoveCustomRPChallenge to delete it.
            var def = new ChallengeDefinition
            {
                Id = id,
                Name = name.Trim(),
                Description = description.Trim(),
                Category = ChallengeCategory.RP,
                Enabled = true,
                DurationMode = durationMode,
                IsUnique = isUnique,
                RequiresTargetPlayer = requiresTargetPlayer,
                IsCustomRP = true
            };

            // Added to the live list, so the new challenge is usable right away, whether or not
            // the save succeeds.
            Config.Challenges.Add(def);
            // Saved at once so that the challenge is still there at the next Initialize.
            SaveConfig();
            // The same instance that sits in Config.Challenges is returned, so edits made through
            // it change the stored challenge.
            return def;
        }

        /// <summary>
        /// Returns true only when a matching custom entry was removed and a save was attempted.
        /// </summary>
        public static bool RemoveCustomRPChallenge(string id)
        {
            // Built-in challenges cannot be removed this way. Because of the IsCustomRP filter, an
            // id such as gen_peste gives false.
            ChallengeDefinition target = Config.Challenges.FirstOrDefault(c => c.Id == id && c.IsCustomRP);
            // When nothing matches, including when id is null, nothing is saved and false is
            // returned.
            if (target != null)
            {
                // Removes that one instance. A second custom entry with the same id would remain
                // in the list.
                Config.Challenges.Remove(target);
                // The file is rewritten without the removed entry.
                SaveConfig();
                return true;
            }

            // False means nothing in the list or the file was changed.
            return false;
        }

        /// <summary>
        /// Covers built-in and custom entries alike, with exact, case-sensitive id matching.
        /// </summary>
        public static ChallengeDefinition GetById(string id)
        {
            // Returns the first match, or null when the id is unknown.
            return Config.Challenges.FirstOrDefault(c => c.Id == id);
        }

        // ---------- CONTENU PAR DÉFAUT ----------

        public static List<ChallengeDefinition> CreateDefaultChallenges()
        {
            // A new list of new instances on every call. The ids are matched by Initialize and
            // must stay stable and unique. Descriptions written here overwrite those in the file
            // at each load. Some descriptions state the default values as text: 2 m for Peste,
            // 5 m for Dépendance affective and +50% Drowsy for Narcoleptique. They do not follow
            // the configured values.
            return new List<ChallengeDefinition>
            {
                // ----- PERMANENTS — GENERAL -----
                new ChallengeDefinition
                {
                    // The id prefixes follow the groups: main_ for Main, rp_ for RP, gen_ for
                    // General and food_ for Food. Initialize matches on Id alone, so renaming an
                    // id leaves the old entry in the file as it is and adds a new one next to it.
                    Id = "main_fardeau_sacre", Name = "Fardeau sacré",
                    Description = "Tu dois obligatoirement ramasser Bing Bong (et l'échanger contre le Bing Bong Sacré si disponible) et finir l'ascension avec lui.",
                    Category = ChallengeCategory.Main, Enabled = true,
                    DurationMode = ChallengeDurationMode.Permanent, IsUnique = true, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "main_soldat_steve", Name = "Sauver le soldat Steve",
                    Description = "Tu dois trouver un Steve, le vénérer comme une divinité tout au long du trajet et terminer la run avec lui.",
                    Category = ChallengeCategory.Main, Enabled = true,
                    DurationMode = ChallengeDurationMode.Permanent, IsUnique = true, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "main_barde", Name = "Barde",
                    Description = "Tu dois conserver le Bugle (clairon) dans ton inventaire tout au long de la partie.",
                    Category = ChallengeCategory.Main, Enabled = true,
                    DurationMode = ChallengeDurationMode.Permanent, IsUnique = true, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "main_mal_au_dos", Name = "Mal au dos",
                    Description = "Pas de sac à dos ou de banane, uniquement des rocket jumps.",
                    Category = ChallengeCategory.Main, Enabled = true,
                    DurationMode = ChallengeDurationMode.Permanent, IsUnique = true, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "main_adorateur_scoutmaster", Name = "Adorateur du Scout Master",
                    Description = "Libérer le Scout Master.",
                    Category = ChallengeCategory.Main, Enabled = true,
                    DurationMode = ChallengeDurationMode.Permanent, IsUnique = true, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "main_sac_perce", Name = "Sac Percé",
                    Description = "Vous avez 1 emplacement d'inventaire en moins.",
                    Category = ChallengeCategory.Main, Enabled = true,
                    DurationMode = ChallengeDurationMode.Permanent, IsUnique = true, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "main_ultimate", Name = "Ultimate",
                    Description = "Doit conserver le frisbee, et faire tomber ses camarades à la moindre occasion (variante possible avec les noix de coco).",
                    Category = ChallengeCategory.Main, Enabled = true,
                    DurationMode = ChallengeDurationMode.Permanent, IsUnique = true, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "main_bactrachophilie", Name = "Bactrachophilie",
                    Description = "Doit terminer la run avec une grenouille.",
                    Category = ChallengeCategory.Main, Enabled = true,
                    DurationMode = ChallengeDurationMode.Permanent, IsUnique = true, RequiresTargetPlayer = false
                },

                // ----- ANTI RP (permanents) -----
                new ChallengeDefinition
                {
                    Id = "rp_arachnophobe", Name = "Arachnophobe",
                    Description = "Dès que tu croises une araignée ou une toile, tu dois hurler dans le vocal et courir en sens opposé pendant au moins 3 secondes, sans regarder s'il y a du vide derrière toi.",
                    Category = ChallengeCategory.RP, Enabled = true,
                    DurationMode = ChallengeDurationMode.Permanent, IsUnique = false, RequiresTargetPlayer = false
                },

                // ----- TEMPORAIRES — RP -----
                new ChallengeDefinition
                {
                    Id = "rp_casse_couille", Name = "RP casse-couille",
                    Description = "Tu dois commenter à voix haute absolument tout ce que tu fais, en continu.",
                    Category = ChallengeCategory.RP, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = true, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "rp_yandere", Name = "Yandere",
                    Description = "Tu deviens obsédé(e) par un joueur désigné. Tu dois absolument rester collé(e) à lui et lui rendre l'ascension la plus infâme possible.",
                    Category = ChallengeCategory.RP, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = true, RequiresTargetPlayer = true
                },
                new ChallengeDefinition
                {
                    Id = "rp_commentateur", Name = "Commentateur",
                    Description = "Tu dois commenter à voix haute absolument tout ce que fait un autre joueur choisi, en continu.",
                    Category = ChallengeCategory.RP, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = true, RequiresTargetPlayer = true
                },

                // ----- TEMPORAIRES — GENERAL -----
                new ChallengeDefinition
                {
                    Id = "gen_narcoleptique", Name = "Narcoleptique",
                    Description = "Toutes les 2 à 4 minutes, vous subissez une vague de somnolence (+50% Drowsy).",
                    Category = ChallengeCategory.General, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = false, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "gen_puriste", Name = "Puriste",
                    Description = "Interdiction stricte d'utiliser des objets d'assistance à l'escalade (cordes, pitons, corde launcher, rescue claw sur une surface, champignon enderpearl, etc.). Autorisé : glider, parapluie.",
                    Category = ChallengeCategory.General, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = false, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "gen_covid19", Name = "Covid 19",
                    Description = "Doit respecter les distances sociales et ne doit jamais être collé à un joueur : si on te touche, tu fais l'emote Play Dead (sans malus de faim).",
                    Category = ChallengeCategory.General, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = false, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "gen_macarena", Name = "Macarena",
                    Description = "À chaque fois qu'un coéquipier pose son regard sur toi, tes mouvements et ton saut sont bloqués et tu danses en continu.",
                    Category = ChallengeCategory.General, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = true, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "gen_yamakasi", Name = "Yamakasi",
                    Description = "Toutes les 2 minutes, tu exécutes un salto.",
                    Category = ChallengeCategory.General, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = false, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "gen_pickpocket", Name = "Pickpocket",
                    Description = "Tu dois voler un objet à un coéquipier dès que tu croises son sac à dos (même si ton inventaire est déjà plein). /!\\ Les objets des challenges permanents ne sont pas à voler /!\\",
                    Category = ChallengeCategory.General, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = true, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "gen_sacrificiel", Name = "Sacrificiel",
                    Description = "Obtient un malus en +, mais peut être annulé en tuant un joueur (faire rouler la roue pour connaître sa victime).",
                    Category = ChallengeCategory.General, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = true, RequiresTargetPlayer = true
                },
                new ChallengeDefinition
                {
                    Id = "gen_regle_zero", Name = "On oublie la règle zéro",
                    Description = "Doit tuer absolument un joueur (faire rouler la roue pour connaître sa victime).",
                    Category = ChallengeCategory.General, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = true, RequiresTargetPlayer = true
                },
                new ChallengeDefinition
                {
                    Id = "gen_tdah", Name = "TDAH",
                    Description = "Ne doit pas rester en place, bouge constamment sinon subit de la somnolence.",
                    Category = ChallengeCategory.General, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = false, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "gen_infirmier_martyr", Name = "Infirmier martyr",
                    Description = "Interdiction totale d'utiliser des objets de soin sur toi-même. Tu n'as le droit de soigner que tes coéquipiers ; c'est à eux de prendre soin de ta santé.",
                    Category = ChallengeCategory.General, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = true, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "gen_jumeau_a_vie", Name = "Jumeau à vie",
                    Description = "Jumelé(e) avec un autre joueur : votre barre de stamina et tous les dégâts/effets subis (blessures, poison, brûlure, gelure, somnolence, etc.) sont partagés !",
                    Category = ChallengeCategory.General, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = true, RequiresTargetPlayer = true
                },
                new ChallengeDefinition
                {
                    Id = "gen_vertige", Name = "Vertige",
                    Description = "Regarder vers le bas en grimpant provoque un léger tremblement/flou visuel.",
                    Category = ChallengeCategory.General, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = false, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "gen_objet_maudit", Name = "Objet maudit",
                    Description = "Un objet aléatoire et un effet aléatoire sont choisis : prendre et tenir cet objet en main applique l'effet en continu.",
                    Category = ChallengeCategory.General, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = false, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "gen_masochiste", Name = "Masochiste",
                    Description = "Quand vous recevez du soin, vous recevez l'équivalent des dégâts soignés en Brûlure (ou l'effet configuré).",
                    Category = ChallengeCategory.General, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = false, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "gen_miroir", Name = "Miroir",
                    Description = "Inverse l'obtention de Brûlure avec le Froid (Gelure) et de Somnolence avec le Poison.",
                    Category = ChallengeCategory.General, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = false, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "gen_peste", Name = "Peste",
                    Description = "Inflige du Poison sur la durée aux autres joueurs à moins de 2 mètres de vous (distance configurable), et du Poison à chaque fois qu'ils vous touchent.",
                    Category = ChallengeCategory.General, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = false, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "gen_dependance_affective", Name = "Dépendance affective",
                    Description = "Vous subissez du Poison sur la durée s'il n'y a aucun autre joueur à moins de 5 mètres de vous (distance configurable).",
                    Category = ChallengeCategory.General, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = false, RequiresTargetPlayer = false
                },

                // ----- TEMPORAIRES — FOOD -----
                new ChallengeDefinition
                {
                    Id = "food_altruiste_force", Name = "Altruiste Forcé",
                    Description = "Vous ne pouvez pas vous nourrir vous-même (clic gauche désactivé sur la nourriture) — un autre joueur doit vous nourrir, mais vous pouvez nourrir vos alliés.",
                    Category = ChallengeCategory.Food, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = false, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "food_estomac_sur_pattes", Name = "Estomac sur pattes",
                    Description = "Doit manger et boire absolument tout ce que tu croises sur ton chemin, que ce soit toxique/empoisonné ou non. Votre faim augmente 50% plus vite.",
                    Category = ChallengeCategory.Food, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = false, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "food_vegane_extreme", Name = "Végane de l'extrême",
                    Description = "Interdiction totale de consommer des produits d'origine animale (œufs, miel, hot-dogs, oiseau cuit, etc.). Tu dois te nourrir uniquement de baies, champignons, racines, ...",
                    Category = ChallengeCategory.Food, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = false, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "food_regime_restreint", Name = "Régime restreint",
                    Description = "Tu dois te nourrir uniquement de fruits ou aliments préalablement cuits.",
                    Category = ChallengeCategory.Food, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = false, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "food_anorexique", Name = "Anorexique",
                    Description = "Interdiction de stocker de la nourriture dans ton inventaire. Tu ne peux pas ramasser de nourriture.",
                    Category = ChallengeCategory.Food, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = true, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "food_toxic", Name = "Toxic",
                    Description = "Doit uniquement consommer des aliments empoisonnés.",
                    Category = ChallengeCategory.Food, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = true, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "food_augustus_gloups", Name = "Augustus Gloups",
                    Description = "Tu manges toutes les nourritures sucrées ou les boissons automatiquement (n’empêche pas de manger d’autres aliments normalement).",
                    Category = ChallengeCategory.Food, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = false, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "food_cannibale", Name = "Cannibale",
                    Description = "Doit se nourrir uniquement de viande ou chair humaine.",
                    Category = ChallengeCategory.Food, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = true, RequiresTargetPlayer = false
                },
                new ChallengeDefinition
                {
                    Id = "food_digestion_difficile", Name = "Digestion Difficile",
                    Description = "Chaque fois que vous mangez, vous subissez un court effet de somnolence (Drowsy) pendant quelques secondes.",
                    Category = ChallengeCategory.Food, Enabled = true,
                    DurationMode = ChallengeDurationMode.Temporary, IsUnique = false, RequiresTargetPlayer = false
                }
            };
        }
    }
}
