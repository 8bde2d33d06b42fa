/*
 * Builds the network payloads that hand challenges to every player, drawing at random from the
 * enabled catalog entries at run start, at a campfire, or for one extra category. Each generator
 * copies tuning values from ChallengeCatalog.Config into a fresh payload and builds its pools. For
 * each draw slot it calls DrawOne and then CreateAssignedChallenge. Two sets are passed through
 * every call: usedUniqueIds is shared by all players of one payload, while playerChosenIds is
 * rebuilt for each player. CreateAssignedChallenge picks targets, draws a bonus sub-challenge for
 * the sacrificial challenge and fills in dynamic text through PopulateDynamicChallengeParameters.
 * Once every player is filled, EnsureReciprocalTwinAssignments edits the finished payload so twin
 * challenges point both ways.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PeakChallengeMod.Models;
using Photon.Pun;

namespace PeakChallengeMod.Managers
{
    /// <summary>
    /// Gère l'assignation des défis en tirant aléatoirement dans le catalogue.
    /// </summary>
    public static class ChallengeAssigner
    {
        /// <summary>
        /// Minimal player record used while drawing. ActorNumber is matched against Photon actor
        /// numbers, against the keys of the currentAssignments dictionaries and against twin
        /// targets.
        /// </summary>
        public class SimplePlayerInfo
        {
            public int ActorNumber { get; set; }
            /// <summary>
            /// Never null, so the name lists built from these records hold no null entries.
            /// </summary>
            public string Name { get; set; } = "";
        }

        /// <summary>
        /// One generator shared by every draw, target pick and dynamic roll in this class,
        /// including the rolls handed to CursedItemAndEffectHelper.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        // Catégories énumérées en ordre canonique.
        private static readonly ChallengeCategory[] AllCategories = new ChallengeCategory[]
        {
            ChallengeCategory.Main, ChallengeCategory.General, ChallengeCategory.Food, ChallengeCategory.RP
        };

        /// <summary>
        /// Génère la payload de démarrage initiale.
        /// </summary>
        public static NetworkSyncPayload GenerateRunStartPayload(bool skipRevealDelay = false)
        {
            var config = ChallengeCatalog.Config;
            // The player list is read once, so the name list and the assignment loop below see the
            // same players in the same order.
            var players = GetActivePlayerList();

            // The tuning values travel inside the payload so that the receiving side applies this
            // side's configuration. The blacklist is copied into a new list, from config or from
            // the helper's default when config holds null, so edits to the payload list never
            // reach the source list.
            var payload = new NetworkSyncPayload
            {
                IsCampfireRefresh = false,
                SkipRevealDelay = skipRevealDelay,
                AllPlayerNames = players.Select(p => p.Name).ToList(),
                PesteDistance = config.PesteDistance,
                DependanceAffectiveDistance = config.DependanceAffectiveDistance,
                NarcoleptiqueDrowsyAmount = config.NarcoleptiqueDrowsyAmount,
                FardeauSacreSpeedPenalty = config.FardeauSacreSpeedPenalty,
                BardeSpeedPenalty = config.BardeSpeedPenalty,
                UltimateSpeedPenalty = config.UltimateSpeedPenalty,
                PickpocketItemBlacklist = new List<string>(config.PickpocketItemBlacklist ?? CursedItemAndEffectHelper.DefaultPickpocketItemBlacklist),
            };

            // Shared across all players in this payload. Once any player draws a unique challenge,
            // no later player can draw it. For example, if a unique "X" goes to the first player,
            // DrawOne filters it out for everyone after.
            var usedUniqueIds = new HashSet<string>();

            // Entries in Either mode land in both pools. One player may hold such a challenge as
            // permanent and another as temporary, but playerChosenIds stops the same player from
            // getting it twice.
            var permanentPool = config.Challenges
                .Where(c => c.Enabled && (c.DurationMode == ChallengeDurationMode.Permanent || c.DurationMode == ChallengeDurationMode.Either))
                .ToList();
            var temporaryPool = config.Challenges
                .Where(c => c.Enabled && (c.DurationMode == ChallengeDurationMode.Temporary || c.DurationMode == ChallengeDurationMode.Either))
                .ToList();

            // Players are filled in list order, so earlier players get first pick of the unique
            // challenges.
            foreach (var player in players)
            {
                var payloadPlayer = new PlayerAssignedPayload
                {
                    ActorNumber = player.ActorNumber,
                    PlayerName = player.Name
                };

                // Rebuilt for each player, so a non-unique challenge can repeat across players but
                // never within one player's list.
                var playerChosenIds = new HashSet<string>();

                // In category mode, every category's permanent slots are drawn first, in
                // AllCategories order, and only then the temporary slots. Otherwise two flat
                // counts are drawn from the whole pools.
                if (config.DrawByCategory)
                {
                    foreach (var cat in AllCategories)
                    {
                        int permCount = config.GetPermanentForCategory(cat);
                        if (permCount > 0)
                        {
                            // Rebuilt for every player. The pool lists never shrink; DrawOne does
                            // the filtering against the two sets.
                            var permCatPool = permanentPool.Where(c => c.Category == cat).ToList();
                            for (int i = 0; i < permCount; i++)
                            {
                                var defPerm = DrawOne(permCatPool, usedUniqueIds, playerChosenIds);
                                // Running out is not an error. If permCount is 3 but only 2
                                // entries remain eligible, the player gets 2, and the loop stops.
                                if (defPerm == null) break;
                                // temporaryPool is passed as the bonus pool even for permanent
                                // draws, so a sacrificial challenge always takes its bonus from
                                // temporary-capable entries.
                                var assignedPerm = CreateAssignedChallenge(defPerm, false, player, players, temporaryPool, usedUniqueIds, playerChosenIds);
                                payloadPlayer.Challenges.Add(assignedPerm);
                            }
                        }
                    }

                    foreach (var cat in AllCategories)
                    {
                        // The temporary draws see the ids already added to playerChosenIds by the
                        // permanent pass, so an Either entry taken as permanent is skipped here.
                        int tempCount = config.GetTemporaryForCategory(cat);
                        if (tempCount > 0)
                        {
                            var tempCatPool = temporaryPool.Where(c => c.Category == cat).ToList();
                            for (int i = 0; i < tempCount; i++)
                            {
                                var defTemp = DrawOne(tempCatPool, usedUniqueIds, playerChosenIds);
                                if (defTemp == null) break;
                                var assignedTemp = CreateAssignedChallenge(defTemp, true, player, players, temporaryPool, usedUniqueIds, playerChosenIds);
                                payloadPlayer.Challenges.Add(assignedTemp);
                            }
                        }
                    }
                }
                else
                {
                    // Flat mode takes PermanentChallengesPerPlayer and then
                    // TemporaryChallengesPerPlayer draws from the unfiltered pools, with the same
                    // early stop when a pool runs dry.
                    for (int i = 0; i < config.PermanentChallengesPerPlayer; i++)
                    {
                        var def = DrawOne(permanentPool, usedUniqueIds, playerChosenIds);
                        if (def == null) break;
                        var assigned = CreateAssignedChallenge(def, false, player, players, temporaryPool, usedUniqueIds, playerChosenIds);
                        payloadPlayer.Challenges.Add(assigned);
                    }

                    for (int i = 0; i < config.TemporaryChallengesPerPlayer; i++)
                    {
                        var def = DrawOne(temporaryPool, usedUniqueIds, playerChosenIds);
                        if (def == null) break;
                        var assigned = CreateAssignedChallenge(def, true, player, players, temporaryPool, usedUniqueIds, playerChosenIds);
                        payloadPlayer.Challenges.Add(assigned);
                    }
                }

                // The player is added only after all of their draws, so the twin repair below sees
                // complete lists.
                payload.Players.Add(payloadPlayer);
            }

            // Runs after every player is filled, because a twin target's own list has to exist
            // before it can be patched.
            EnsureReciprocalTwinAssignments(payload);
            return payload;
        }

        /// <summary>
        /// Met à jour les défis temporaires lors d'un feu de camp.
        /// - Les défis permanents en cours sont conservés intacts et remis dans le payload,
        ///   avec leurs sous-défis bonus éventuels (évite un rerollage de paramètres visuel).
        /// - Les défis uniques permanents déjà pris par un joueur sont exclus du pool temporaire.
        /// - Les sous-défis bonus associés à un défi temporaire reçoivent un NOUVEAU tirage
        ///   (filtré par usedUniqueIds pour rester cohérent avec les uniques permanents en cours).
        /// </summary>
        public static NetworkSyncPayload GenerateCampfireRefreshPayload(Dictionary<int, List<AssignedChallenge>> currentAssignments)
        {
            var config = ChallengeCatalog.Config;
            var players = GetActivePlayerList();

            // SkipRevealDelay is not set here, so it keeps the payload type's default.
            var payload = new NetworkSyncPayload
            {
                IsCampfireRefresh = true,
                AllPlayerNames = players.Select(p => p.Name).ToList(),
                PesteDistance = config.PesteDistance,
                DependanceAffectiveDistance = config.DependanceAffectiveDistance,
                NarcoleptiqueDrowsyAmount = config.NarcoleptiqueDrowsyAmount,
                FardeauSacreSpeedPenalty = config.FardeauSacreSpeedPenalty,
                BardeSpeedPenalty = config.BardeSpeedPenalty,
                UltimateSpeedPenalty = config.UltimateSpeedPenalty,
                PickpocketItemBlacklist = new List<string>(config.PickpocketItemBlacklist ?? CursedItemAndEffectHelper.DefaultPickpocketItemBlacklist),
            };

            // Uniques déjà pris : défis permanents avec IsUnique = true.
            var usedUniqueIds = new HashSet<string>();
            // The main id and bonus sub-challenge of kept permanents are counted. Temporary
            // challenges from the previous stage are being dropped, so their uniques can be drawn
            // again.
            foreach (var kvp in currentAssignments)
            {
                // Lookups go through the catalog by id, and an id the catalog no longer knows is
                // skipped by the null checks.
                foreach (var a in kvp.Value)
                {
                    if (!a.IsTemporary)
                    {
                        var def = ChallengeCatalog.GetById(a.ChallengeId);
                        if (def != null && def.IsUnique) usedUniqueIds.Add(def.Id);
                        var bonusDef = ChallengeCatalog.GetById(a.BonusSubChallengeId);
                        if (bonusDef != null && bonusDef.IsUnique) usedUniqueIds.Add(bonusDef.Id);
                    }
                }
            }

            // Pool temporaire = tout ce qui est marqué Temporary ou Either.
            // Les uniques déjà pris seront exclus au moment du tirage via
            // les filtres `!c.IsUnique || !usedUniqueIds.Contains(c.Id)` de DrawOne.
            var temporaryPool = config.Challenges
                .Where(c => c.Enabled && (c.DurationMode == ChallengeDurationMode.Temporary || c.DurationMode == ChallengeDurationMode.Either))
                .ToList();

            // Kept permanents go in first, so the temporary draws are filtered against them
            // through playerChosenIds.
            foreach (var player in players)
            {
                var payloadPlayer = new PlayerAssignedPayload
                {
                    ActorNumber = player.ActorNumber,
                    PlayerName = player.Name
                };

                // playerChosenIds sert juste à éviter de tirer la même entrée deux fois de suite
                // dans ce même joueur (même si les catégories garantissent déjà qu'on ne pioche
                // jamais deux fois dans la même catégorie temporaire).
                var playerChosenIds = new HashSet<string>();

                // Conserver les défis permanents en cours de chaque joueur tels quels.
                if (currentAssignments.TryGetValue(player.ActorNumber, out var prevPermanents))
                {
                    // These are the same objects the caller holds in currentAssignments. The
                    // resets below change them in place, and then the objects are reused in the
                    // new payload.
                    foreach (var perm in prevPermanents.Where(x => !x.IsTemporary))
                    {
                        perm.IsReciprocalTwin = false; // Les permanents ne sont jamais des twins récupérés
                        perm.ReplacedChallengeName = ""; // Réinitialiser les infos du défi remplacé pour éviter d'afficher quelque chose d'obsolète dans le panel de campfire
                        perm.ReplacedChallengeDescription = "";
                        payloadPlayer.Challenges.Add(perm);
                        // Recording the kept ids stops an Either entry that the player already
                        // holds as permanent from being drawn again as a temporary one.
                        playerChosenIds.Add(perm.ChallengeId);
                        if (!string.IsNullOrEmpty(perm.BonusSubChallengeId))
                        {
                            playerChosenIds.Add(perm.BonusSubChallengeId);
                        }
                    }
                }

                // Only temporary counts are drawn at a campfire, because the permanents were
                // carried over above.
                if (config.DrawByCategory)
                {
                    foreach (var cat in AllCategories)
                    {
                        int tempCount = config.GetTemporaryForCategory(cat);
                        if (tempCount > 0)
                        {
                            var tempCatPool = temporaryPool.Where(c => c.Category == cat).ToList();
                            for (int i = 0; i < tempCount; i++)
                            {
                                var def = DrawOne(tempCatPool, usedUniqueIds, playerChosenIds);
                                if (def == null) break;
                                // Temporary challenges always take their bonus from the full
                                // temporary pool, not from the category slice.
                                var assigned = CreateAssignedChallenge(def, true, player, players, temporaryPool, usedUniqueIds, playerChosenIds);
                                payloadPlayer.Challenges.Add(assigned);
                            }
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < config.TemporaryChallengesPerPlayer; i++)
                    {
                        var def = DrawOne(temporaryPool, usedUniqueIds, playerChosenIds);
                        if (def == null) break;
                        var assigned = CreateAssignedChallenge(def, true, player, players, temporaryPool, usedUniqueIds, playerChosenIds);
                        payloadPlayer.Challenges.Add(assigned);
                    }
                }

                payload.Players.Add(payloadPlayer);
            }

            // The twin repair also covers a new temporary twin whose target kept a permanent twin:
            // the target's twin is retargeted and takes the new one's duration.
            EnsureReciprocalTwinAssignments(payload);
            return payload;
        }

        /// <summary>
        /// Adds new challenges from one category on top of every current assignment, keeping
        /// temporary challenges as well as permanent ones. Each new one is recorded in
        /// NewlyAddedChallengeIds. IsCampfireRefresh mirrors asTemporary.
        /// </summary>
        public static NetworkSyncPayload GenerateSingleCategoryPayload(
            ChallengeCategory category,
            bool asTemporary,
            Dictionary<int, List<AssignedChallenge>> currentAssignments,
            bool skipRevealDelay = true)
        {
            var config = ChallengeCatalog.Config;
            var players = GetActivePlayerList();

            var payload = new NetworkSyncPayload
            {
                IsCampfireRefresh = asTemporary,
                SkipRevealDelay = skipRevealDelay,
                AllPlayerNames = players.Select(p => p.Name).ToList(),
                PesteDistance = config.PesteDistance,
                DependanceAffectiveDistance = config.DependanceAffectiveDistance,
                NarcoleptiqueDrowsyAmount = config.NarcoleptiqueDrowsyAmount,
                FardeauSacreSpeedPenalty = config.FardeauSacreSpeedPenalty,
                BardeSpeedPenalty = config.BardeSpeedPenalty,
                UltimateSpeedPenalty = config.UltimateSpeedPenalty,
                PickpocketItemBlacklist = new List<string>(config.PickpocketItemBlacklist ?? CursedItemAndEffectHelper.DefaultPickpocketItemBlacklist),
            };

            // Uniques déjà pris : défis en cours + sous-défis bonus en cours.
            var usedUniqueIds = new HashSet<string>();
            // Unlike the campfire refresh, every current assignment is counted here, temporary
            // ones included, because all of them stay in the payload. A bonus id is looked up only
            // when it is non-empty.
            foreach (var kvp in currentAssignments)
            {
                foreach (var a in kvp.Value)
                {
                    var def = ChallengeCatalog.GetById(a.ChallengeId);
                    if (def != null && def.IsUnique) usedUniqueIds.Add(def.Id);
                    if (!string.IsNullOrEmpty(a.BonusSubChallengeId))
                    {
                        var bonusDef = ChallengeCatalog.GetById(a.BonusSubChallengeId);
                        if (bonusDef != null && bonusDef.IsUnique) usedUniqueIds.Add(bonusDef.Id);
                    }
                }
            }

            // Draw pool limited to the requested category and to entries whose duration mode fits
            // asTemporary; Either fits both modes.
            var pool = config.Challenges
                .Where(c => c.Enabled && c.Category == category && (asTemporary
                    ? (c.DurationMode == ChallengeDurationMode.Temporary || c.DurationMode == ChallengeDurationMode.Either)
                    : (c.DurationMode == ChallengeDurationMode.Permanent || c.DurationMode == ChallengeDurationMode.Either)))
                .ToList();

            // Kept separate from the category pool because a sacrificial bonus is always drawn
            // from all temporary-capable entries.
            var temporaryPool = config.Challenges
                .Where(c => c.Enabled && (c.DurationMode == ChallengeDurationMode.Temporary || c.DurationMode == ChallengeDurationMode.Either))
                .ToList();

            // One draw unless category mode is on. In category mode the configured count for that
            // category is used, with a floor of 1: a configured 0 gives 1, and a configured 3
            // gives 3.
            int countToDraw = 1;
            if (config.DrawByCategory)
            {
                countToDraw = Math.Max(1, asTemporary
                    ? config.GetTemporaryForCategory(category)
                    : config.GetPermanentForCategory(category));
            }

            foreach (var player in players)
            {
                var payloadPlayer = new PlayerAssignedPayload
                {
                    ActorNumber = player.ActorNumber,
                    PlayerName = player.Name
                };

                var playerChosenIds = new HashSet<string>();

                // Every current entry is kept, and its twin and replaced-challenge display fields
                // are cleared so the repair below starts from a neutral state.
                if (currentAssignments.TryGetValue(player.ActorNumber, out var prevAssignments))
                {
                    foreach (var prev in prevAssignments)
                    {
                        prev.IsReciprocalTwin = false;
                        prev.ReplacedChallengeName = "";
                        prev.ReplacedChallengeDescription = "";
                        payloadPlayer.Challenges.Add(prev);
                        playerChosenIds.Add(prev.ChallengeId);

                        if (!string.IsNullOrEmpty(prev.BonusSubChallengeId))
                        {
                            playerChosenIds.Add(prev.BonusSubChallengeId);
                        }
                    }
                }

                for (int i = 0; i < countToDraw; i++)
                {
                    var def = DrawOne(pool, usedUniqueIds, playerChosenIds);
                    if (def == null) break;

                    var assigned = CreateAssignedChallenge(def, asTemporary, player, players, temporaryPool, usedUniqueIds, playerChosenIds);
                    payloadPlayer.Challenges.Add(assigned);
                    // The key has the form "actorNumber:challengeId". The twin repair uses these
                    // keys to prefer overwriting a challenge that was just added over an older
                    // one.
                    payload.NewlyAddedChallengeIds.Add($"{player.ActorNumber}:{assigned.ChallengeId}");
                }

                payload.Players.Add(payloadPlayer);
            }

            EnsureReciprocalTwinAssignments(payload);
            return payload;
        }

        /// <summary>
        /// Tire un défi au hasard depuis un pool en respectant les uniques déjà pris
        /// et les défis déjà pioches pour ce joueur (playerChosenIds, pas globaux).
        /// </summary>
        private static ChallengeDefinition? DrawOne(
            List<ChallengeDefinition> pool,
            HashSet<string> usedUniqueIds,
            HashSet<string> playerChosenIds)
        {
            // A challenge is eligible when this player hasn't got it yet and, if it is unique,
            // nobody in this payload has taken it.
            var eligiblePool = pool
                .Where(c => !playerChosenIds.Contains(c.Id) &&
                            (!c.IsUnique || !usedUniqueIds.Contains(c.Id)))
                .ToList();

            // A null return tells every caller to stop drawing for that slot type.
            if (eligiblePool.Count == 0) return null;

            // Uniform pick: Rng.Next(n) returns an index from 0 to n-1.
            var selected = eligiblePool[Rng.Next(eligiblePool.Count)];
            // Both sets are updated here as a side effect, so callers must pass the same set
            // instances to every draw of the same player and payload.
            playerChosenIds.Add(selected.Id);

            if (selected.IsUnique)
            {
                usedUniqueIds.Add(selected.Id);
            }

            return selected;
        }

        /// <summary>
        /// Builds the assigned entry from the catalog definition and then, in order, picks a
        /// target, draws a bonus, and fills the dynamic parameters. It shares the caller's sets, so
        /// the bonus draw counts against the same uniques and per-player ids.
        /// </summary>
        private static AssignedChallenge CreateAssignedChallenge(
            ChallengeDefinition def,
            bool isTemporary,
            SimplePlayerInfo owner,
            List<SimplePlayerInfo> allPlayers,
            List<ChallengeDefinition> bonusPool,
            HashSet<string> usedUniqueIds,
            HashSet<string> playerChosenIds)
        {
            var assigned = new AssignedChallenge
            {
                ChallengeId = def.Id,
                Name = def.Name,
                Description = def.Description,
                Category = def.Category,
                IsTemporary = isTemporary,
                RequiresTargetPlayer = def.RequiresTargetPlayer
            };

            // Cible obligatoire pour les défis ciblés (ex : Les Jumeaux <3).
            if (def.RequiresTargetPlayer)
            {
                // Each target is picked on its own, so several players can target the same person
                // and pairs aren't mutual. Only twin challenges are made mutual later, by
                // EnsureReciprocalTwinAssignments.
                var candidates = allPlayers.Where(x => x.ActorNumber != owner.ActorNumber).ToList();
                if (candidates.Count == 0)
                {
                    // Cas solo : autoriser self-target plutôt que d'empêcher l'affectation.
                    candidates = allPlayers.ToList();
                }

                // GetActivePlayerList never returns an empty list, so when called from the
                // generators here a target is always set.
                if (candidates.Count > 0)
                {
                    var target = candidates[Rng.Next(candidates.Count)];
                    assigned.TargetPlayerActorNumber = target.ActorNumber;
                    assigned.TargetPlayerName = target.Name;
                }
            }

            // Sacrificiel : défi principal + sous-défi bonus tiré depuis le pool temporaire.
            if (def.Id == "gen_sacrificiel")
            {
                // Le sous-défi bonus suit la règle RP/cible : RP et défis ciblés exclus.
                var bonusEligible = bonusPool
                    .Where(c => c.Id != "gen_sacrificiel" && c.Category != ChallengeCategory.RP && !c.RequiresTargetPlayer)
                    .ToList();

                // The bonus goes through DrawOne, so it is recorded in playerChosenIds and, when
                // unique, in usedUniqueIds. The player's own later draws can't repeat it.
                var bonusDef = DrawOne(bonusEligible, usedUniqueIds, playerChosenIds);

                // With no eligible bonus, the bonus fields keep their defaults and the main
                // challenge is kept without one.
                if (bonusDef != null)
                {
                    assigned.BonusSubChallengeId = bonusDef.Id;
                    assigned.BonusSubChallengeName = bonusDef.Name;
                    assigned.BonusSubChallengeDescription = bonusDef.Description;
                    assigned.BonusSubChallengeCategory = bonusDef.Category;
                    // Bonus parameters are written before the main ones. Because the main id here
                    // is the sacrificial one, which has no dynamic branch, shared fields such as
                    // AssignedEffectId keep the bonus values.
                    PopulateDynamicChallengeParameters(assigned, bonusDef.Id, true);
                }
            }

            // For ids without a dynamic branch this call changes nothing, and the catalog
            // description stays.
            PopulateDynamicChallengeParameters(assigned, def.Id, false);

            return assigned;
        }

        /// <summary>
        /// Garantit qu'un duo Jumeaux est réciproque : si le joueur A a le défi des jumeaux
        /// ciblant B, alors B doit aussi l'avoir ciblant A.
        ///
        /// Stratégie :
        /// 1. Pour chaque joueur A ayant un twin à B, vérifier que B a un twin.
        /// 2. Si B a déjà un twin : le recibler vers A.
        /// 3. Sinon, remplacer un défi de B par un twin ciblant A.
        /// </summary>
        private static void EnsureReciprocalTwinAssignments(NetworkSyncPayload payload)
        {
            // With zero or one player there is no other player to pair with.
            if (payload?.Players == null || payload.Players.Count <= 1)
            {
                return;
            }

            const string twinChallengeId = "gen_jumeau_a_vie";
            // Each player takes part in at most one repair per pass, and the earliest pair in
            // payload order wins. For example, if A targets B and B targets C, then B's twin is
            // retargeted to A and C's link is dropped.
            var adjustedPlayers = new HashSet<int>();

            // Pour les refreshs de campfire, on identifie les défis nouvellement ajoutés.
            var hasNewlyAddedInfo = payload.NewlyAddedChallengeIds != null && payload.NewlyAddedChallengeIds.Count > 0;

            foreach (var player in payload.Players)
            {
                // Only the first twin in a player's list is considered.
                var twinChallenge = player.Challenges.FirstOrDefault(c => c.ChallengeId == twinChallengeId);
                if (twinChallenge == null)
                {
                    continue;
                }

                var targetActor = twinChallenge.TargetPlayerActorNumber;
                // 0 or less means no target was set. A self-target only happens in solo.
                if (targetActor <= 0 || targetActor == player.ActorNumber)
                {
                    continue;
                }

                // A target already paired in this pass keeps its pair.
                if (adjustedPlayers.Contains(player.ActorNumber) || adjustedPlayers.Contains(targetActor))
                {
                    continue;
                }

                // A target that has no entry in this payload is left alone.
                var targetPayload = payload.Players.FirstOrDefault(p => p.ActorNumber == targetActor);
                if (targetPayload == null)
                {
                    continue;
                }

                // Both sides are marked before the edit, so when the loop reaches the target it
                // skips the target's own twin.
                adjustedPlayers.Add(player.ActorNumber);
                adjustedPlayers.Add(targetPayload.ActorNumber);

                var reciprocalTwin = targetPayload.Challenges.FirstOrDefault(c => c.ChallengeId == twinChallengeId);
                // The target already has a twin: it is pointed back at the player and takes the
                // player's duration. Its category and its IsReciprocalTwin flag stay as they were.
                if (reciprocalTwin != null)
                {
                    reciprocalTwin.TargetPlayerActorNumber = player.ActorNumber;
                    reciprocalTwin.TargetPlayerName = player.PlayerName;
                    reciprocalTwin.IsTemporary = twinChallenge.IsTemporary;
                    continue;
                }

                // Trouver le défi à remplacer en priorité dans l'ordre :
                // 1) Un défi nouvellement ajouté du même type (temporaire/permanent + catégorie)
                // 2) N'importe quel défi du même type
                int challengeIndexToReplace = FindChallengeIndexToReplaceForTwin(targetPayload, twinChallenge, hasNewlyAddedInfo ? payload.NewlyAddedChallengeIds : null);

                // An index of -1 means no slot can be replaced. Because a twin in the target's
                // list would have been caught above, this only happens when the list is empty or
                // holds only null entries.
                var replacedChallenge = challengeIndexToReplace >= 0
                    ? targetPayload.Challenges[challengeIndexToReplace]
                    : null;

                // The new twin copies its text from the player's twin and targets the player. It
                // records what it replaced so the display can show the swap. When nothing is
                // replaced, its category falls back to the twin's own category.
                var reciprocalAssignment = new AssignedChallenge
                {
                    ChallengeId = twinChallenge.ChallengeId,
                    Name = twinChallenge.Name,
                    Description = twinChallenge.Description,
                    Category = twinChallenge.Category,
                    IsTemporary = twinChallenge.IsTemporary,
                    RequiresTargetPlayer = true,
                    TargetPlayerActorNumber = player.ActorNumber,
                    TargetPlayerName = player.PlayerName,
                    IsReciprocalTwin = true,
                    ReplacedChallengeName = replacedChallenge?.Name ?? "",
                    ReplacedChallengeDescription = replacedChallenge?.Description ?? "",
                    ReplacedChallengeCategory = replacedChallenge != null ? replacedChallenge.Category : twinChallenge.Category
                };

                // Replacing keeps the target's challenge count unchanged; appending happens only
                // when there was nothing to replace.
                if (challengeIndexToReplace >= 0)
                {
                    targetPayload.Challenges[challengeIndexToReplace] = reciprocalAssignment;
                }
                else
                {
                    targetPayload.Challenges.Add(reciprocalAssignment);
                }

                // In this class, only GenerateSingleCategoryPayload fills NewlyAddedChallengeIds,
                // so this tracking runs only for single-category additions.
                if (hasNewlyAddedInfo)
                {
                    // Mettre à jour le tracking des défis nouvellement ajoutés
                    if (replacedChallenge != null)
                    {
                        var replacedKey = $"{targetPayload.ActorNumber}:{replacedChallenge.ChallengeId}";
                        // The replaced challenge no longer exists, so its "actor:id" key is
                        // dropped, and the twin's key is added once.
                        payload.NewlyAddedChallengeIds.Remove(replacedKey);
                    }

                    var newTwinKey = $"{targetPayload.ActorNumber}:{reciprocalAssignment.ChallengeId}";
                    if (!payload.NewlyAddedChallengeIds.Contains(newTwinKey))
                    {
                        payload.NewlyAddedChallengeIds.Add(newTwinKey);
                    }
                }
            }
        }

        /// <summary>
        /// Trouve le meilleur défi à remplacer pour créer la réciprocité d'un twin.
        /// Si newlyAddedIds est fourni, les défis nouvellement ajoutés sont essayés en premier.
        /// </summary>
        private static int FindChallengeIndexToReplaceForTwin(
            PlayerAssignedPayload targetPayload,
            AssignedChallenge twinChallenge,
            List<string>? newlyAddedIds)
        {
            // Returns the index in the target's list of the challenge the reciprocal twin should
            // overwrite, or -1 when the list is missing or empty.
            if (targetPayload == null || targetPayload.Challenges == null || targetPayload.Challenges.Count == 0)
            {
                return -1;
            }

            // Fonction helper pour scorer les défis
            int FindBest(bool requireNewlyAdded)
            {
                // Scores start at -1, so the first candidate that isn't skipped always becomes the
                // choice, and -1 is returned only when every entry was skipped.
                int bestIndex = -1;
                int bestScore = -1;

                for (int i = 0; i < targetPayload.Challenges.Count; i++)
                {
                    var candidate = targetPayload.Challenges[i];
                    // Existing twins are never overwritten, so one repair can't break another
                    // pair.
                    if (candidate == null || candidate.ChallengeId == "gen_jumeau_a_vie")
                    {
                        continue;
                    }

                    // Si on cherche un nouveau, vérifier que c'est bien nouveau
                    if (requireNewlyAdded && newlyAddedIds != null)
                    {
                        // Uses the same "actor:id" key format that GenerateSingleCategoryPayload
                        // writes.
                        var key = $"{targetPayload.ActorNumber}:{candidate.ChallengeId}";
                        if (!newlyAddedIds.Contains(key))
                        {
                            continue;
                        }
                    }

                    // Score : temporaire/permanent + catégorie
                    int score = 0;
                    // Same duration is worth 2 and same category 1, so a match on duration beats a
                    // match on category alone. For a temporary General twin, a list of [permanent
                    // General = 1, temporary Food = 2, temporary General = 3] gives index 2.
                    // Because the comparison is strict, ties keep the earliest index.
                    if (candidate.IsTemporary == twinChallenge.IsTemporary)
                    {
                        score += 2;
                    }

                    if (candidate.Category == twinChallenge.Category)
                    {
                        score += 1;
                    }

                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestIndex = i;
                    }
                }

                return bestIndex;
            }

            // Premier essai : les défis nouveaux, s'il y en a
            if (newlyAddedIds != null && newlyAddedIds.Count > 0)
            {
                // If none of the newly added entries qualify, the search falls through to all
                // entries.
                int result = FindBest(true);
                if (result >= 0)
                {
                    return result;
                }
            }

            // Fallback : n'importe quel défi
            return FindBest(false);
        }

        /// <summary>
        /// Génère les paramètres dynamiques d'un défi (objet maudit, masochiste, etc.).
        /// </summary>
        private static void PopulateDynamicChallengeParameters(
            AssignedChallenge assigned,
            string challengeId,
            bool isBonusSubChallenge)
        {
            // Rewrites the description of the main challenge, or of the bonus when
            // isBonusSubChallenge is true, for the ids that have one of the branches below; any
            // other id leaves the entry unchanged. The effect and item fields are shared by the
            // main challenge and the bonus.
            var config = ChallengeCatalog.Config;

            if (challengeId == "gen_objet_maudit")
            {
                // The item and effect are rolled with the shared Rng, and the blacklists from
                // config are passed to the helper.
                var item = CursedItemAndEffectHelper.RollRandomItem(config.CursedItemBlacklist, Rng);
                var effect = CursedItemAndEffectHelper.RollRandomEffect(config.CursedEffectBlacklist, Rng);
                assigned.CursedItemId = item.Id;
                assigned.CursedItemName = item.DisplayName;
                assigned.AssignedEffectId = effect.Id;
                assigned.AssignedEffectName = effect.DisplayName;

                var dynamicDesc = $"Objet maudit : <color=#FFCC00><b>{item.DisplayName}</b></color> — Effet : <color=#FF6666><b>{effect.DisplayName}</b></color>.\n" +
                                  "Tenir cet objet en main vous inflige cet effet en continu !";
                if (isBonusSubChallenge) assigned.BonusSubChallengeDescription = dynamicDesc;
                else assigned.Description = dynamicDesc;
            }
            else if (challengeId == "gen_masochiste")
            {
                // The effect comes from the configured Masochiste setting, resolved by the helper
                // with the shared Rng.
                var effect = CursedItemAndEffectHelper.ResolveMasochisteEffect(config.MasochisteEffect, Rng);
                assigned.AssignedEffectId = effect.Id;
                assigned.AssignedEffectName = effect.DisplayName;

                var dynamicDesc = $"Quand vos blessures sont soignées, vous recevez l'équivalent des dégâts soignés en <color=#FF6666><b>{effect.DisplayName}</b></color>.";
                if (isBonusSubChallenge) assigned.BonusSubChallengeDescription = dynamicDesc;
                else assigned.Description = dynamicDesc;
            }
            else if (challengeId == "gen_peste")
            {
                // Values below 0.5 fall back to 2 m. With the "0.#" format and the invariant
                // culture, 2 prints as "2" and 3.5 as "3.5", with a dot whatever the machine's
                // locale.
                var distance = config.PesteDistance >= 0.5f ? config.PesteDistance : 2f;
                var distanceText = distance.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                var dynamicDesc = $"Inflige du Poison sur la durée aux autres joueurs à moins de <color=#66FF66><b>{distanceText}m</b></color> de vous, et du Poison à chaque fois qu'ils vous touchent.";
                if (isBonusSubChallenge) assigned.BonusSubChallengeDescription = dynamicDesc;
                else assigned.Description = dynamicDesc;
            }
            else if (challengeId == "gen_dependance_affective")
            {
                // Values below 0.5 fall back to 5 m, and the number is formatted the same way as
                // for the plague challenge.
                var distance = config.DependanceAffectiveDistance >= 0.5f ? config.DependanceAffectiveDistance : 5f;
                var distanceText = distance.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                var dynamicDesc = $"Vous subissez du Poison sur la durée s'il n'y a aucun autre joueur à moins de <color=#FF77CC><b>{distanceText}m</b></color> de vous.";
                if (isBonusSubChallenge) assigned.BonusSubChallengeDescription = dynamicDesc;
                else assigned.Description = dynamicDesc;
            }
            else if (challengeId == "gen_narcoleptique")
            {
                // Values below 0.05 fall back to 0.50. The amount is shown as a rounded
                // percentage: 0.3 gives 30, and 0.02 falls back to give 50.
                int drowsyPercent = (int)Math.Round((config.NarcoleptiqueDrowsyAmount >= 0.05f ? config.NarcoleptiqueDrowsyAmount : 0.50f) * 100f);
                var dynamicDesc = $"Toutes les 2 à 4 minutes, vous subissez une vague de somnolence (<color=#AA88FF><b>+{drowsyPercent}% Drowsy</b></color>).";
                if (isBonusSubChallenge) assigned.BonusSubChallengeDescription = dynamicDesc;
                else assigned.Description = dynamicDesc;
            }
            else if (challengeId == "main_fardeau_sacre")
            {
                // The penalty is clamped to 0..0.8 before it becomes a percentage, so 1.2 shows as
                // 80 and -0.1 as 0. A result of 0, which 0.004 also gives after rounding, switches
                // to the no-penalty clause.
                int speedPenaltyPercent = (int)Math.Round(Math.Max(0f, Math.Min(0.8f, config.FardeauSacreSpeedPenalty)) * 100f);
                var penaltyClause = speedPenaltyPercent > 0
                    ? $"si on n'a pas de Bing Bong, malus de vitesse progressif jusqu'à <color=#FF6666><b>-{speedPenaltyPercent}%</b></color>"
                    : "sans malus de vitesse";
                var dynamicDesc = $"Tu dois obligatoirement ramasser Bing Bong (et l'échanger contre le Bing Bong Sacré si disponible) et finir l'ascension avec lui ({penaltyClause}).";
                if (isBonusSubChallenge) assigned.BonusSubChallengeDescription = dynamicDesc;
                else assigned.Description = dynamicDesc;
            }
            else if (challengeId == "main_barde")
            {
                // Same clamping and rounding as for the sacred burden challenge, using
                // BardeSpeedPenalty.
                int speedPenaltyPercent = (int)Math.Round(Math.Max(0f, Math.Min(0.8f, config.BardeSpeedPenalty)) * 100f);
                var penaltyClause = speedPenaltyPercent > 0
                    ? $"si on n'a pas de Bugle, malus de vitesse progressif jusqu'à <color=#FF6666><b>-{speedPenaltyPercent}%</b></color>"
                    : "sans malus de vitesse";
                var dynamicDesc = $"Tu dois conserver le Bugle (clairon) dans ton inventaire tout au long de la partie ({penaltyClause}).";
                if (isBonusSubChallenge) assigned.BonusSubChallengeDescription = dynamicDesc;
                else assigned.Description = dynamicDesc;
            }
            else if (challengeId == "main_ultimate")
            {
                // Same clamping and rounding again, using UltimateSpeedPenalty.
                int speedPenaltyPercent = (int)Math.Round(Math.Max(0f, Math.Min(0.8f, config.UltimateSpeedPenalty)) * 100f);
                var penaltyClause = speedPenaltyPercent > 0
                    ? $"si tu n'en as pas pendant 10s, malus de vitesse progressif jusqu'à <color=#FF6666><b>-{speedPenaltyPercent}%</b></color>"
                    : "sans malus de vitesse";
                var dynamicDesc = $"Doit conserver le frisbee, et faire tomber ses camarades à la moindre occasion (variante possible avec les noix de coco ; {penaltyClause}).";
                if (isBonusSubChallenge) assigned.BonusSubChallengeDescription = dynamicDesc;
                else assigned.Description = dynamicDesc;
            }
        }


        /// <summary>
        /// Inside a Photon room with a non-empty player list, every listed player is returned with
        /// their nickname, or with "Scout #&lt;actor&gt;" when the nickname is blank. Otherwise a
        /// single entry is returned, so the list is never empty.
        /// </summary>
        public static List<SimplePlayerInfo> GetActivePlayerList()
        {
            var list = new List<SimplePlayerInfo>();
            if (PhotonNetwork.InRoom && PhotonNetwork.PlayerList != null && PhotonNetwork.PlayerList.Length > 0)
            {
                foreach (var p in PhotonNetwork.PlayerList)
                {
                    string name = string.IsNullOrWhiteSpace(p.NickName) ? $"Scout #{p.ActorNumber}" : p.NickName;
                    list.Add(new SimplePlayerInfo { ActorNumber = p.ActorNumber, Name = name });
                }
            }
            else
            {
                string name = "Scout Solo";
                if (Character.localCharacter != null && !string.IsNullOrWhiteSpace(Character.localCharacter.characterName))
                {
                    name = Character.localCharacter.characterName;
                }
                // Offline, the single entry always uses actor number 1, which is then the key the
                // generators look up in currentAssignments.
                list.Add(new SimplePlayerInfo { ActorNumber = 1, Name = name });
            }
            return list;
        }
    }
}
