/*
 * Keeps the current run's challenge state for the local player and every actor in the last
 * payload, and applies the local player's rules each frame. ApplyNetworkSyncPayload fills
 * AllPlayerAssignments, PlayerNamesByActor and LocalActiveChallenges and sets IsInActiveRun.
 * Update then reads that cache through HasChallenge to drive timers, speed penalties, forced
 * drops, emotes, status damage and the automatic pickpocket. Game patches feed events in through
 * the On* and Receive* methods and query actors through ActorHasChallenge and
 * CharacterHasChallenge. All state is static, and Update calls ClearAllChallenges once the local
 * character is back in the airport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;
using PeakChallengeMod.Models;

namespace PeakChallengeMod.Managers
{
    /// <summary>
    /// Maintient l'état actif des défis locaux et globaux de la partie en cours, et applique les règles en temps réel.
    /// </summary>
    public static class ActiveChallengeTracker
    {
        /// <summary>
        /// Harmony reflection handles to non-public game members, resolved once when the type
        /// loads. Every use of these six handles first checks for null or calls through `?.`, so a
        /// member that cannot be found only turns off the feature that needs it.
        /// </summary>
        private static readonly MethodInfo PlayEmoteMethod = AccessTools.Method(typeof(CharacterAnimations), "PlayEmote");
        private static readonly MethodInfo DropItemFromSlotMethod = AccessTools.Method(typeof(CharacterItems), "DropItemFromSlotRPC");
        /// <summary>
        /// The explicit parameter-type array picks the `SpawnItemInHand(string)` overload, which
        /// the Rule Zero reward invokes with a cleaned prefab name.
        /// </summary>
        private static readonly MethodInfo SpawnItemInHandMethod = AccessTools.Method(typeof(CharacterItems), "SpawnItemInHand", new Type[] { typeof(string) });
        private static readonly MethodInfo FinishCastPrimaryMethod = AccessTools.Method(typeof(Item), "FinishCastPrimary");
        private static readonly FieldInfo AnimationsEmotingField = AccessTools.Field(typeof(CharacterAnimations), "emoting");
        private static readonly FieldInfo AnimationsSinceEmoteStartField = AccessTools.Field(typeof(CharacterAnimations), "sinceEmoteStart");
        /// <summary>
        /// A Time.time deadline. Starting at -10 puts it in the past, so
        /// IsBypassingAnorexiquePickup is false until SpawnRandomRegleZeroReward moves the deadline
        /// 1.5 s ahead.
        /// </summary>
        private static float _bypassAnorexiqueInteractUntil = -10f;

        // Pool possible d'objets pour la récompense du défi On oublie la règle zéro
        private static readonly (string Display, string[] Aliases)[] RegleZeroRewardPool = new (string, string[])[]
        {
            ("AntiZooka", new string[] { "AntiZooka", "Anti-Zooka" }),
            ("Lantern_Faerie", new string[] { "Lantern_Faerie", "Faerie Lantern", "FaerieLantern" }),
            ("PandorasBox", new string[] { "PandorasBox", "Pandora's Lunchbox", "Pandora" }),
            ("BookOfBones", new string[] { "BookOfBones", "THEBOOKOFBONES", "The Book of Bones", "Book of Bones" }),
            ("Cure-All", new string[] { "Cure-All", "CureAll", "Cure All" })
        };

        /// <summary>Indique si une partie est en cours avec des défis actifs.</summary>
        public static bool IsInActiveRun { get; private set; } = false;

        /// <summary>Liste de tous les joueurs et leurs défis actifs : ActorNumber -> List<AssignedChallenge></summary>
        public static Dictionary<int, List<AssignedChallenge>> AllPlayerAssignments { get; private set; } = new Dictionary<int, List<AssignedChallenge>>();

        /// <summary>Dictionary quick-lookup of PlayerName for ActorNumbers.</summary>
        public static Dictionary<int, string> PlayerNamesByActor { get; private set; } = new Dictionary<int, string>();

        /// <summary>Cache direct des défis de notre joueur local.</summary>
        public static List<AssignedChallenge> LocalActiveChallenges { get; private set; } = new List<AssignedChallenge>();

        // Bonus malus de Sac de cailloux et Idol Maudite
        public static float MissingBingBongPenalty { get; private set; } = 0f;

        /// <summary>
        /// Follows the same ramp as MissingBingBongPenalty, but Update drives it from
        /// PlayerHasBugle and caps it at ActiveBardeMaxPenalty.
        /// </summary>
        public static float MissingBuglePenalty { get; private set; } = 0f;

        // Bonus malus de Coco Nut (Ultimate) - La vitesse chute naturellement si l'item est perdu
        public static float MissingUltimatePenalty { get; private set; } = 0f;

        // Plafonds personnalisables réglables par l'hôte via le menu admin
        public static float ActiveFardeauSacreMaxPenalty { get; private set; } = 0.25f;

        /// <summary>
        /// Cap for MissingBuglePenalty. It defaults to 0.25, and SetBardeSpeedPenalty keeps it
        /// within 0 to 0.8.
        /// </summary>
        public static float ActiveBardeMaxPenalty { get; private set; } = 0.25f;

        /// <summary>
        /// Cap for MissingUltimatePenalty. The penalty only climbs toward this cap after the 10 s
        /// grace period in Update has run out.
        /// </summary>
        public static float ActiveUltimateMaxPenalty { get; private set; } = 0.25f;

        /// <summary>
        /// Clamps the host value to 0 to 0.8. It also pulls the current penalty down to the new
        /// cap, so lowering the cap takes effect at once. Example: a penalty of 0.25 with a new cap
        /// of 0.1 becomes 0.1 immediately. Raising the cap leaves the penalty alone, and Update
        /// then ramps it up at 0.015 per second.
        /// </summary>
        public static void SetFardeauSacreSpeedPenalty(float amount)
        {
            ActiveFardeauSacreMaxPenalty = Mathf.Clamp(amount, 0f, 0.8f);
            if (MissingBingBongPenalty > ActiveFardeauSacreMaxPenalty) MissingBingBongPenalty = ActiveFardeauSacreMaxPenalty;
        }

        /// <summary>
        /// Same clamp and pull-down as SetFardeauSacreSpeedPenalty, applied to the bugle penalty
        /// and its cap.
        /// </summary>
        public static void SetBardeSpeedPenalty(float amount)
        {
            ActiveBardeMaxPenalty = Mathf.Clamp(amount, 0f, 0.8f);
            if (MissingBuglePenalty > ActiveBardeMaxPenalty) MissingBuglePenalty = ActiveBardeMaxPenalty;
        }

        /// <summary>
        /// Same clamp and pull-down as the other two setters, applied to the ultimate-item penalty.
        /// </summary>
        public static void SetUltimateSpeedPenalty(float amount)
        {
            ActiveUltimateMaxPenalty = Mathf.Clamp(amount, 0f, 0.8f);
            if (MissingUltimatePenalty > ActiveUltimateMaxPenalty) MissingUltimatePenalty = ActiveUltimateMaxPenalty;
        }
        /// <summary>
        /// Seconds spent without the ultimate item, capped at ULTIMATE_MISSING_GRACE_SECONDS.
        /// Holding the item again resets it to zero.
        /// </summary>
        private static float _missingUltimateGraceTimer = 0f;
        /// <summary>
        /// Both boost timers are set to 15 s by OnLocalUsedItemPrimary and count down in Update.
        /// Update zeroes them whenever the matching challenge is not held.
        /// </summary>
        private static float _bingBongSpeedBoostTimer = 0f;
        private static float _bugleSpeedBoostTimer = 0f;

        /// <summary>Indique si le joueur local bénéficie actuellement du boost de +15% de vitesse (Sac de cailloux actif et cloché).</summary>
        public static bool HasBingBongSpeedBoost
        {
            get
            {
                // The challenge check comes first, so a leftover timer grants nothing once the
                // challenge is cancelled or the run ends.
                return HasChallenge("main_fardeau_sacre") && _bingBongSpeedBoostTimer > 0f;
            }
        }

        /// <summary>Indique si le joueur local bénéficie actuellement du boost de +15% de vitesse (Corne de brume active et bue).</summary>
        public static bool HasBugleSpeedBoost
        {
            get
            {
                return HasChallenge("main_barde") && _bugleSpeedBoostTimer > 0f;
            }
        }

        /// <summary>Secondes restantes avant le prochain BackFlip du Yamakasi (-1 si le défi est inactif).</summary>
        public static float YamakasiRemainingSeconds
        {
            get
            {
                if (!HasChallenge("gen_yamakasi")) return -1f;
                // The remaining time is 120 minus the elapsed timer, floored at zero. Example: 45
                // s after the last backflip this returns 75.
                return Mathf.Max(0f, 120f - _yamakasiTimer);
            }
        }

        /// <summary>Indique si le Pickpocket est prêt à voler (cooldown écoulé).</summary>
        public static bool ShowPickpocketIndicator
        {
            get
            {
                // True once PickpocketTimer has reached the rolled cooldown. From that point
                // Update stops counting and calls TryAutoPickpocketNearbyBackpack every frame
                // until a pickup is accepted.
                return HasChallenge("gen_pickpocket") && PickpocketTimer >= PickpocketCurrentCooldown;
            }
        }

        /// <summary>Indique si on subit actuellement le Macarena (a le regard d'un autre joueur sur soi).</summary>
        public static bool IsBeingLookedAtMacarena { get; private set; } = false;

        /// <summary>Intensité courante du Vertige (escalade en regardant vers le bas).</summary>
        public static float VertigeIntensity { get; private set; } = 0f;

        /// <summary>Temps écoulé depuis le dernier vol du Pickpocket automatique.</summary>
        public static float PickpocketTimer { get; private set; } = 0f;

        /// <summary>Aléatoire du cooldown du Pickpocket (entre 60s et 120s).</summary>
        public static float PickpocketCurrentCooldown { get; private set; } = 75f;

        /// <summary>
        /// Earliest Time.time for the next automatic steal attempt. Scans are spaced 0.2 s apart, 1
        /// s after an Interact, and 0.5 s after a denial or an exception. Zero means no wait.
        /// </summary>
        private static float _pickpocketAutoAttemptNextTime = 0f;
        /// <summary>
        /// A backpack item interaction is in flight. The next three fields let
        /// OnLocalPickupAccepted or OnLocalPickupDenied settle it.
        /// OnLocalBackpackItemInteractStarted sets the expiry 2 s ahead, and an instance id of 0
        /// matches any item in the abort and deny hooks.
        /// </summary>
        private static bool _awaitingBackpackItemPickup = false;
        private static float _pendingBackpackPickupExpiresAt = 0f;
        private static int _pendingPickpocketItemInstanceId = 0;

        /// <summary>
        /// Starts as a copy of the helper's default blacklist. SetPickpocketItemBlacklist replaces
        /// it with a copy, so the caller's list can change later without affecting it.
        /// </summary>
        public static List<string> ActivePickpocketItemBlacklist { get; private set; } = new List<string>(CursedItemAndEffectHelper.DefaultPickpocketItemBlacklist);

        /// <summary>Indique si le joueur local tient actuellement son Objet Maudit.</summary>
        public static bool IsHoldingCursedItem { get; private set; } = false;

        /// <summary>Nom de l'objet maudit actif tenu actuellement.</summary>
        public static string ActiveCursedItemName { get; private set; } = "";

        /// <summary>Nom de l'effet maudit actif sur l'objet.</summary>
        public static string ActiveCursedEffectName { get; private set; } = "";

        /// <summary>Indique si un joueur possédant Peste est actuellement à proximité du joueur local.</summary>
        public static bool IsNearPlaguePlayer { get; private set; } = false;

        /// <summary>Distance d'effet courante (Peste propagation + retours) — sync hôte -> invités.</summary>
        public static float ActivePesteDistance { get; private set; } = 2f;

        /// <summary>
        /// Keyed by the touched character's Unity instance id. Each value is the earliest time that
        /// character's Plague touch can poison the local player again. ClearAllChallenges empties
        /// it.
        /// </summary>
        private static readonly Dictionary<int, float> _pesteTouchNextAllowedTime = new Dictionary<int, float>();

        /// <summary>Indique si le joueur local est "seul" pendant le défi Dépendance Affective.</summary>
        public static bool IsDependanceAffectiveAlone { get; private set; } = false;

        /// <summary>Distance d'affection courante (Dépendance Affective) — sync hôte -> invités.</summary>
        public static float ActiveDependanceAffectiveDistance { get; private set; } = 5f;

        /// <summary>Montant de somnolence par cycle de Narcoleptique — sync hôte -> invités.</summary>
        public static float ActiveNarcoleptiqueDrowsyAmount { get; private set; } = 0.5f;

        /// <summary>Timer pour l'apparition du Narcoleptique et l'intervalle aléatoire.</summary>
        private static float _narcoleptiqueTimer = 0f;

        /// <summary>Intervalle aléatoire actuel du Narcoleptique (entre 2min et 4min).</summary>
        private static float _narcoleptiqueInterval = 240f;

        /// <summary>Timer pour le BackFlip du Yamakasi toutes les 120s.</summary>
        private static float _yamakasiTimer = 0f;

        /// <summary>Timer indiquant depuis combien de temps le joueur est totalement immobile (TDAH).</summary>
        private static float _tdahStillTimer = 0f;

        /// <summary>Cooldown pour le Covid 19 (10s).</summary>
        private static float _covidCooldown = 0f;

        /// <summary>Cooldown anti-spam pour l'emote Macarena (1.7s).</summary>
        private static float _macarenaEmoteCooldown = 0f;

        /// <summary>Cooldown d'auto-conso d'objet (anti-spam StartUse/FinishCast).</summary>
        private static float _autoConsumeCooldown = 0f;

        /// <summary>Accumulateur pour effet objet maudit (dégât reporté).</summary>
        private static float _cursedItemEffectAccumulator = 0f;

        /// <summary>Empêche la boucle récursive de Masochiste (ApplyStatusEffect → AddStatus(Injury) → patch re-déclenche).</summary>
        private static bool _isApplyingMasochiste = false;

        // Détection de la position pour le TDAH
        private static Vector3 _lastPosition = Vector3.zero;

        /// <summary>
        /// Starts true, so the first Update outside the airport is treated as leaving it and, on
        /// the host or offline, broadcasts the run's challenges.
        /// </summary>
        private static bool _wasInAirport = true;

        // =========================================================
        // Gestion des Jumeaux à Vie
        // =========================================================

        /// <summary>Indique si le code est en train d'appliquer la stamina reçue du jumeau (anti-boucle).</summary>
        public static bool IsApplyingTwinStamina { get; private set; } = false;

        /// <summary>Indique si le code est en train d'appliquer un statut reçu du jumeau (anti-boucle).</summary>
        public static bool IsApplyingTwinStatus { get; private set; } = false;

        // Cooldowns et accumulateurs réseau Jumeaux à Vie
        private static float _lastTwinDrainReceivedTime = -10f;
        /// <summary>
        /// Stamina used and gained locally is summed here until FlushPendingTwinStamina sends it to
        /// the twin and zeroes it.
        /// </summary>
        private static float _pendingTwinRegularDrain = 0f;
        private static float _pendingTwinExtraDrain = 0f;
        private static float _pendingTwinRegularGain = 0f;
        private static float _pendingTwinExtraGain = 0f;
        /// <summary>
        /// The -10 starting values make the first time checks in Update and OnLocalTwinStaminaUsed
        /// pass right away. ResetTwinSyncState restores them.
        /// </summary>
        private static float _lastTwinDrainFlushTime = -10f;
        private static float _lastTwinStatusFlushTime = -10f;
        /// <summary>
        /// Status amounts summed per status type until they reach 0.025 or until Update's 0.15 s
        /// flush.
        /// </summary>
        private static readonly Dictionary<CharacterAfflictions.STATUSTYPE, float> _pendingTwinStatusGains = new Dictionary<CharacterAfflictions.STATUSTYPE, float>();

        /// <summary>
        /// Grab and water-modifier fields read by reflection. Update checks for null before using
        /// the grab pair, and HasFrogWaterSpeedBoost does the same for the water field.
        /// </summary>
        private static readonly FieldInfo GrabbedPlayerField = AccessTools.Field(typeof(CharacterData), "grabbedPlayer");
        private static readonly FieldInfo GrabbingPlayerField = AccessTools.Field(typeof(CharacterData), "grabbingPlayer");
        private static readonly FieldInfo WaterMovementModifierField = AccessTools.Field(typeof(CharacterMovement), "waterMovementModifier");

        /// <summary>
        /// GUIManager's current interactable, read each frame by Estomac sur Pattes to find food
        /// the player is aiming at.
        /// </summary>
        private static readonly PropertyInfo CurrentInteractableProp = AccessTools.Property(typeof(GUIManager), "currentInteractable");

        // Non réinitialisé à la fin de partie (noms d'animations globaux).
        private static string _cachedDanceEmoteName = null;
        /// <summary>
        /// Filled on the first successful emote wheel lookup. A failed lookup returns the default
        /// anim name without caching it, so the search is repeated on the next call.
        /// </summary>
        private static string _cachedPlayDeadEmoteName = null;

        /// <summary>
        /// Also used by TriggerCovidPlayDead as the 10 s Covid cooldown.
        /// </summary>
        private const float ULTIMATE_MISSING_GRACE_SECONDS = 10f;

        /// <summary>
        /// Also used by ConsumeLuggageOpener as the longest age a recorded opener may have and
        /// still be returned.
        /// </summary>
        private const float ITEM_USE_SPEED_BOOST_DURATION = 15f;
        /// <summary>
        /// Measured from the local Center to the target backpack's transform, or to the wearer's
        /// Center when there is no backpack transform.
        /// </summary>
        private const float PICKPOCKET_AUTO_STEAL_RANGE = 2f;
        private const float PICKPOCKET_SCAN_INTERVAL = 0.2f;
        private const float PICKPOCKET_PENDING_TIMEOUT = 1f;
        /// <summary>
        /// Multiplied by the number of nearby Plague carriers and by dt. It is also the lower clamp
        /// for the Narcoleptique drowsiness amount.
        /// </summary>
        private const float PESTE_PROXIMITY_POISON_PER_SECOND = 0.05f;
        private const float PESTE_TOUCH_POISON_AMOUNT = 0.1f;         // dégât empoisonnement par attrape
        /// <summary>
        /// Per-target window for the 0.1 touch poison, so a carry or grab held across many frames
        /// poisons once per second.
        /// </summary>
        private const float PESTE_TOUCH_COOLDOWN = 1.0f;              // anti-spam HOLD/infini par cible
        /// <summary>
        /// Poison per second while alone under Dépendance Affective. The same 0.04 value also sets
        /// the twin stamina flush interval and its drain threshold, in seconds and stamina units.
        /// </summary>
        private const float DEPENDANCE_POISON_PER_SECOND = 0.04f;

        // Modes de sync jumeau
        private const byte TWIN_STAM_MODE_DRAIN = 0;
        /// <summary>
        /// Mode bytes sent with BroadcastTwinStamina. ReceiveTwinStamina acts on drain and gain,
        /// and applies nothing for any other mode.
        /// </summary>
        private const byte TWIN_STAM_MODE_GAIN = 1;
        private const byte TWIN_STAM_MODE_HEARTBEAT = 2;

        private const string DEFAULT_DANCE_EMOTE_ANIM = "A_Scout_Emote_Dance1";
        private const string DEFAULT_PLAY_DEAD_EMOTE_ANIM = "A_Scout_Emote_PlayDead";
        private const string DEFAULT_BACKFLIP_EMOTE_ANIM = "A_Scout_Emote_BackFlip";
        /// <summary>
        /// Update also uses a fifth of this, 0.34 s, as the shortest gap before resending the dance
        /// when the character has stopped emoting.
        /// </summary>
        private const float MACARENA_EMOTE_REFRESH_INTERVAL = 1.7f;

        /// <summary>
        /// Not cleared by ClearAllChallenges, like the dance and play-dead caches.
        /// </summary>
        private static string _cachedBackflipEmoteName = null;
        private static float _lastMacarenaEmoteSentTime = -10f;

        public static void SetPickpocketItemBlacklist(List<string> blacklist)
        {
            // A null list gives an empty blacklist, meaning no item is excluded by name.
            ActivePickpocketItemBlacklist = blacklist != null ? new List<string>(blacklist) : new List<string>();
        }

        public static void SetPesteDistance(float distance)
        {
            // Host setting kept between 0.5 and 15 units. Both the Plague proximity scan and the
            // touch checks read it.
            ActivePesteDistance = Mathf.Clamp(distance, 0.5f, 15f);
        }

        public static void SetDependanceAffectiveDistance(float distance)
        {
            // Kept between 0.5 and 30 units. Any living non-bot character closer than this counts
            // as company.
            ActiveDependanceAffectiveDistance = Mathf.Clamp(distance, 0.5f, 30f);
        }

        public static void SetNarcoleptiqueDrowsyAmount(float amount)
        {
            // The lower bound is the 0.05 constant, so the drowsiness added per cycle is always
            // between 0.05 and 1.
            ActiveNarcoleptiqueDrowsyAmount = Mathf.Clamp(amount, PESTE_PROXIMITY_POISON_PER_SECOND, 1f);
        }

        /// <summary>Anorexique : autorise un ramassage d'item comestible programmatique.</summary>
        public static bool IsBypassingAnorexiquePickup => Time.time <= _bypassAnorexiqueInteractUntil;

        /// <summary>Indique si les mouvements du joueur local doivent être bloqués (Macarena actif).</summary>
        public static bool IsMacarenaMovementBlocked()
        {
            // The flag is recomputed every Update, but the challenge check is repeated here so
            // callers outside Update get false once the challenge ends.
            return IsBeingLookedAtMacarena && HasChallenge("gen_macarena");
        }

        /// <summary>Indique si le nom d'emote correspond à un emote Dance (pour autoriser le mouvement pendant Macarena).</summary>
        public static bool IsDanceEmoteName(string emoteName)
        {
            if (string.IsNullOrEmpty(emoteName)) return false;
            // The cached wheel anim is matched exactly first. Any name containing "dance" also
            // matches, even before the cache is filled.
            if (!string.IsNullOrEmpty(_cachedDanceEmoteName) &&
                string.Equals(emoteName, _cachedDanceEmoteName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Example: "A_Scout_Emote_Dance1" matches through the substring test.
            return emoteName.IndexOf("dance", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool IsCharacterDeadOrDown(Character c)
        {
            // A null character or null data counts as dead or down, so every loop that skips such
            // characters also skips broken entries.
            if (c == null || c.data == null) return true;
            return c.data.dead || c.data.passedOut || c.data.fullyPassedOut;
        }

        /// <summary>Indique si une run MOD est en cours et si le joueur local a le défi donné.</summary>
        public static bool HasChallenge(string challengeId)
        {
            // False outside a run, and false while the local character is missing or in the
            // airport. This gate applies to every challenge test in Update.
            if (!IsInActiveRun) return false;

            Character localChar = Character.localCharacter;
            if (localChar == null || localChar.inAirport) return false;

            // Parcours du cache local des défis
            for (int i = 0; i < LocalActiveChallenges.Count; i++)
            {
                AssignedChallenge ac = LocalActiveChallenges[i];
                // Cancelled entries are ignored. This is how a Sacrificiel entry marked cancelled
                // in Update stops counting.
                if (!ac.IsCancelled)
                {
                    // A challenge can be held directly or as the bonus sub-challenge of another
                    // entry. Either id matches.
                    if (ac.ChallengeId == challengeId || ac.BonusSubChallengeId == challengeId)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Récupère les détails d'un défi assigné localement s'il existe.</summary>
        public static AssignedChallenge GetAssignedChallenge(string challengeId)
        {
            // Returns the first non-cancelled entry, or null. Unlike HasChallenge it does not
            // check IsInActiveRun or the airport.
            return LocalActiveChallenges.FirstOrDefault(c => !c.IsCancelled && (c.ChallengeId == challengeId || c.BonusSubChallengeId == challengeId));
        }

        /// <summary>
        /// True only while the local actor is in the summoned set, which MarkScoutmasterSummoned
        /// fills.
        /// </summary>
        public static bool HasScoutmasterSpeedBoost =>
            HasChallenge("main_adorateur_scoutmaster") && _scoutmasterSummonedActors.Contains(GetLocalActorNumber());

        public static bool MarkScoutmasterSummoned(int actorNumber)
        {
            // Actor numbers of zero or below are rejected so they never enter the summoned set.
            if (actorNumber <= 0)
            {
                return false;
            }

            // HashSet.Add returns false for an actor already present, so the log line and the true
            // result happen once per actor until the set is cleared or pruned in
            // ApplyNetworkSyncPayload.
            if (_scoutmasterSummonedActors.Add(actorNumber))
            {
                Plugin.Log.LogInfo($"[Adorateur du Scout Master] Joueur #{actorNumber} a appelé le Scout Master : +15% vitesse activé et boost de spawn du Scoutmaster's Bugle désactivé.");
                return true;
            }

            return false;
        }

        public static bool ShouldBoostScoutmasterBugleForActor(int actorNumber)
        {
            // Once an actor has summoned, the bugle boost stops for them. Otherwise it applies
            // only while they still hold the challenge.
            if (actorNumber <= 0 || _scoutmasterSummonedActors.Contains(actorNumber))
            {
                return false;
            }

            return ActorHasChallenge(actorNumber, "main_adorateur_scoutmaster");
        }

        /// <summary>Luggage ouvert: PRE ne voit pas le proxy net si instance locale == instance réseau. Enregistré au POST via viewId ou instanceId.</summary>
        private static readonly Dictionary<int, (int actor, float time)> _luggageOpenerByViewId = new Dictionary<int, (int, float)>();
        /// <summary>
        /// Opener records keyed by instance id, as the twin of the view-id map. Each value is the
        /// opener's actor number and the Time.time of the record.
        /// </summary>
        private static readonly Dictionary<int, (int actor, float time)> _luggageOpenerByInstanceId = new Dictionary<int, (int, float)>();
        /// <summary>
        /// Actors who have summoned the Scout Master during this run. Pruning is described in
        /// ApplyNetworkSyncPayload, and ClearAllChallenges empties it.
        /// </summary>
        private static readonly HashSet<int> _scoutmasterSummonedActors = new HashSet<int>();

        public static void RecordLuggageOpener(int viewId, int instanceId, int actorNumber)
        {
            if (actorNumber <= 0)
            {
                return;
            }

            float now = Time.time;
            // A luggage can be recorded under both keys. A later record for the same key
            // overwrites the earlier one.
            if (viewId > 0)
            {
                _luggageOpenerByViewId[viewId] = (actorNumber, now);
            }

            // -1 is treated as no instance id. Any other value, including negative ones, is
            // stored.
            if (instanceId != -1)
            {
                _luggageOpenerByInstanceId[instanceId] = (actorNumber, now);
            }
        }

        /// <summary>Défi Disparition: acteur ayant ouvert ce Luggage (consommé au PRE suivant). Sinon Character.AllCharacters.</summary>
        public static int ConsumeLuggageOpener(Luggage luggage)
        {
            if (luggage == null)
            {
                return -1;
            }

            float now = Time.time;

            // 1) Par ViewID réseau (Luggage_*_Open PRE n'a pas les patches POST Spawn*)
            if (luggage.photonView != null && luggage.photonView.ViewID > 0 &&
                _luggageOpenerByViewId.TryGetValue(luggage.photonView.ViewID, out var byView))
            {
                // The view-id record is removed before its age is checked. A stale record is
                // discarded and the lookup falls through to the instance id.
                _luggageOpenerByViewId.Remove(luggage.photonView.ViewID);
                // Example: recorded at t=100 and consumed at t=112, the age of 12 is within the 15
                // s window and the actor is returned. At t=120 the age of 20 is too old.
                if (now - byView.time <= ITEM_USE_SPEED_BOOST_DURATION)
                {
                    return byView.actor;
                }
            }

            // 2) Par instance locale (enregistrée au POST)
            int instanceId = luggage.GetInstanceID();
            // Same consume-then-check rule as the view-id record, for luggages whose local
            // instance was recorded instead.
            if (_luggageOpenerByInstanceId.TryGetValue(instanceId, out var byInst))
            {
                _luggageOpenerByInstanceId.Remove(instanceId);
                if (now - byInst.time <= ITEM_USE_SPEED_BOOST_DURATION)
                {
                    return byInst.actor;
                }
            }

            // Repli : joueur le plus proche (4.5m)
            if (Character.AllCharacters != null)
            {
                // Fallback: the closest standing, non-bot character outside the airport. Only
                // characters strictly within 4.5 units of the luggage can win.
                Character bestOpener = null;
                float bestDist = 4.5f;
                Vector3 luggagePos = luggage.transform.position;
                foreach (var c in Character.AllCharacters)
                {
                    if (c == null || c.isBot || c.inAirport || IsCharacterDeadOrDown(c)) continue;
                    float d = Vector3.Distance(c.Center, luggagePos);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        bestOpener = c;
                    }
                }

                if (bestOpener != null)
                {
                    // The local character resolves to GetLocalActorNumber, which also covers
                    // offline play where there may be no Photon owner.
                    if (bestOpener.IsLocal)
                    {
                        return GetLocalActorNumber();
                    }

                    // The refs view is preferred and the data view is the fallback. A character
                    // with no owner leaves the result at -1.
                    var openerView = bestOpener.refs?.view ?? bestOpener.data?.photonView;
                    if (openerView != null && openerView.Owner != null)
                    {
                        return openerView.Owner.ActorNumber;
                    }
                }
            }

            return -1;
        }

        private static bool ActorHasPermanentChallenge(int actorNumber, string challengeId)
        {
            // Counts only non-temporary entries, and unlike ActorHasChallenge it has no
            // local-actor shortcut and no Sacrificiel exception. A campfire refresh uses it to
            // keep only actors whose Scout Master challenge is permanent.
            if (!IsInActiveRun || actorNumber <= 0 || string.IsNullOrEmpty(challengeId))
            {
                return false;
            }

            if (!AllPlayerAssignments.TryGetValue(actorNumber, out List<AssignedChallenge> challenges) || challenges == null)
            {
                return false;
            }

            for (int i = 0; i < challenges.Count; i++)
            {
                AssignedChallenge ac = challenges[i];
                // Temporary entries are skipped here. This is the only difference in matching from
                // ActorHasChallenge's remote branch.
                if (ac == null || ac.IsCancelled || ac.IsTemporary)
                {
                    continue;
                }

                if (ac.ChallengeId == challengeId || ac.BonusSubChallengeId == challengeId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Indique si un acteur précis possède le défi, y compris un assignement distant.</summary>
        public static bool ActorHasChallenge(int actorNumber, string challengeId)
        {
            if (!IsInActiveRun || actorNumber <= 0 || string.IsNullOrEmpty(challengeId)) return false;

            // The local actor goes through HasChallenge, so the local airport and run checks
            // apply. Offline the local actor is 1.
            if (actorNumber == GetLocalActorNumber())
            {
                return HasChallenge(challengeId);
            }

            if (AllPlayerAssignments.TryGetValue(actorNumber, out var challenges) && challenges != null)
            {
                for (int i = 0; i < challenges.Count; i++)
                {
                    AssignedChallenge ac = challenges[i];
                    if (ac == null || ac.IsCancelled)
                    {
                        continue;
                    }

                    // A remote Sacrificiel whose target is found dead is skipped as a whole, bonus
                    // sub-id included. The local copy is cancelled in Update instead. If the
                    // target character cannot be found, the entry still counts.
                    if (ac.ChallengeId == "gen_sacrificiel" && ac.TargetPlayerActorNumber > 0)
                    {
                        Character targetChar = FindCharacterByActorNumber(ac.TargetPlayerActorNumber);
                        if (targetChar != null && targetChar.data != null && targetChar.data.dead)
                        {
                            continue;
                        }
                    }

                    if (ac.ChallengeId == challengeId || ac.BonusSubChallengeId == challengeId)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>Indique si un personnage photon spécifique possède le défi actif (utilisé par les patches de dégâts/poison).</summary>
        public static bool CharacterHasChallenge(Character c, string challengeId)
        {
            // Characters in the airport never count. Remote characters are resolved to an actor
            // through their Photon view owner.
            if (!IsInActiveRun || c == null || c.inAirport) return false;

            if (c.IsLocal)
            {
                return HasChallenge(challengeId);
            }

            // Without a view or an owner, a remote character is treated as having no challenges.
            var view = c.refs?.view ?? c.data?.photonView;
            if (view == null || view.Owner == null) return false;

            int actor = view.Owner.ActorNumber;
            if (AllPlayerAssignments.TryGetValue(actor, out var challenges) && challenges != null)
            {
                for (int i = 0; i < challenges.Count; i++)
                {
                    AssignedChallenge ac = challenges[i];
                    if (ac == null || ac.IsCancelled)
                    {
                        continue;
                    }

                    if (ac.ChallengeId == "gen_sacrificiel" && ac.TargetPlayerActorNumber > 0)
                    {
                        Character targetChar = FindCharacterByActorNumber(ac.TargetPlayerActorNumber);
                        if (targetChar != null && targetChar.data != null && targetChar.data.dead)
                        {
                            continue;
                        }
                    }

                    if (ac.ChallengeId == challengeId || ac.BonusSubChallengeId == challengeId)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Applique un paquet de synchronisation reçu par un client ou généré par l'hôte localement.</summary>
        public static void ApplyNetworkSyncPayload(NetworkSyncPayload payload)
        {
            if (payload == null) return;
            // Any payload, even one listing no players, starts the run on this client.
            IsInActiveRun = true;
            // A payload value of 0.5 or more is used as sent. A lower value, such as an unset 0,
            // falls back to the local config, floored at 0.5.
            ActivePesteDistance = payload.PesteDistance >= 0.5f ? payload.PesteDistance : Mathf.Max(0.5f, ChallengeCatalog.Config.PesteDistance);
            ActiveDependanceAffectiveDistance = payload.DependanceAffectiveDistance >= 0.5f ? payload.DependanceAffectiveDistance : Mathf.Max(0.5f, ChallengeCatalog.Config.DependanceAffectiveDistance);
            // Example: a payload amount of 0 is below 0.05, so the config value clamped to 0.05 to
            // 1 is used. A payload of 0.3 is used as 0.3.
            ActiveNarcoleptiqueDrowsyAmount = payload.NarcoleptiqueDrowsyAmount >= PESTE_PROXIMITY_POISON_PER_SECOND
                ? Mathf.Clamp(payload.NarcoleptiqueDrowsyAmount, PESTE_PROXIMITY_POISON_PER_SECOND, 1f)
                : Mathf.Clamp(ChallengeCatalog.Config.NarcoleptiqueDrowsyAmount, PESTE_PROXIMITY_POISON_PER_SECOND, 1f);
            // Through the setters, each cap is clamped to 0 to 0.8 and a running penalty above the
            // new cap is cut down.
            SetFardeauSacreSpeedPenalty(payload.FardeauSacreSpeedPenalty);
            SetBardeSpeedPenalty(payload.BardeSpeedPenalty);
            SetUltimateSpeedPenalty(payload.UltimateSpeedPenalty);
            SetPickpocketItemBlacklist(payload.PickpocketItemBlacklist ?? ChallengeCatalog.Config.PickpocketItemBlacklist);
            // The remote caches are rebuilt from scratch, so actors missing from the payload
            // disappear. LocalActiveChallenges is replaced only when the local actor is listed,
            // and otherwise keeps its previous entries.
            AllPlayerAssignments.Clear();
            PlayerNamesByActor.Clear();

            int localActor = GetLocalActorNumber();

            // Delta payloads carry ids of the form "actor:challengeId". Their presence changes
            // both the reveal list and which timers survive.
            bool hasDeltas = payload.NewlyAddedChallengeIds != null && payload.NewlyAddedChallengeIds.Count > 0;

            // Rule Zero completions already known here are remembered before the caches are
            // replaced. A refresh or delta payload that still marks them incomplete therefore
            // cannot grant the reward a second time, and a reward still pending stays pending.
            HashSet<int> regleZeroCompletedTargets = new HashSet<int>();
            HashSet<int> regleZeroPendingRewardTargets = new HashSet<int>();
            // A full payload, neither a refresh nor a delta, skips this snapshot, so earlier Rule
            // Zero progress is not carried over.
            if (payload.IsCampfireRefresh || hasDeltas)
            {
                foreach (var ac in LocalActiveChallenges)
                {
                    if (ac != null && ac.ChallengeId == "gen_regle_zero" && ac.IsCompleted)
                    {
                        if (!ac.IsTemporary) regleZeroCompletedTargets.Add(ac.TargetPlayerActorNumber);
                        if (!ac.RewardClaimed) regleZeroPendingRewardTargets.Add(ac.TargetPlayerActorNumber);
                    }
                }
            }

            List<AssignedChallenge> justAssigned = new List<AssignedChallenge>();

            foreach (var p in payload.Players)
            {
                // The payload's own list is stored. The local list below is a new list over the
                // same entry objects, so flags set on local entries also show through
                // AllPlayerAssignments for the local actor.
                AllPlayerAssignments[p.ActorNumber] = p.Challenges ?? new List<AssignedChallenge>();
                PlayerNamesByActor[p.ActorNumber] = p.PlayerName;

                if (p.ActorNumber == localActor)
                {
                    // Copied into a new list so that ClearAllChallenges can clear the local cache
                    // without emptying the stored payload list.
                    LocalActiveChallenges = new List<AssignedChallenge>(p.Challenges ?? new List<AssignedChallenge>());

                    foreach (var ac in LocalActiveChallenges)
                    {
                        if (ac != null)
                        {
                            // Only Rule Zero entries whose target still had an unclaimed reward
                            // keep the reward open.
                            bool rewardPending = ac.ChallengeId == "gen_regle_zero" && regleZeroPendingRewardTargets.Contains(ac.TargetPlayerActorNumber);
                            if (ac.IsCompleted)
                            {
                                // Anything that arrives already completed is treated as rewarded,
                                // so Update never spawns a reward for it on this client, unless
                                // its reward was still pending here.
                                ac.RewardClaimed = !rewardPending;
                            }
                            else if (!ac.IsTemporary && ac.ChallengeId == "gen_regle_zero" && regleZeroCompletedTargets.Contains(ac.TargetPlayerActorNumber))
                            {
                                // Matched by target actor. A non-temporary Rule Zero on a target
                                // that was completed before this payload stays completed, and
                                // rewarded unless its reward was still pending.
                                ac.IsCompleted = true;
                                // Example: target actor 4 was completed locally with the reward
                                // unclaimed. A refresh resends the entry as incomplete, so it is
                                // forced back to completed and RewardClaimed stays false, letting
                                // Update grant the reward once.
                                ac.RewardClaimed = !rewardPending;
                            }
                        }
                    }

                    // Only delta ids for the local actor are kept, with the prefix stripped.
                    // Example with local actor 3: "3:gen_peste" becomes "gen_peste", while
                    // "13:gen_peste" and "12:x" do not start with "3:" and are dropped.
                    if (payload.NewlyAddedChallengeIds != null && payload.NewlyAddedChallengeIds.Count > 0)
                    {
                        string prefix = $"{localActor}:";
                        HashSet<string> justAddedIds = new HashSet<string>(
                            payload.NewlyAddedChallengeIds
                                .Where(s => s.StartsWith(prefix))
                                .Select(s => s.Substring(prefix.Length))
                        );
                        // Matches on ChallengeId only. Every local entry with an added id is
                        // revealed, and an id that appears only as a bonus sub-id is not.
                        justAssigned = LocalActiveChallenges.Where(c => justAddedIds.Contains(c.ChallengeId)).ToList();
                    }
                    else if (payload.IsCampfireRefresh)
                    {
                        // A refresh without deltas reveals only the temporary challenges.
                        justAssigned = LocalActiveChallenges.Where(c => c.IsTemporary).ToList();
                    }
                    else
                    {
                        // A full payload reveals every local challenge.
                        justAssigned = new List<AssignedChallenge>(LocalActiveChallenges);
                    }
                }
            }

            // Only a full payload restarts the periodic timers and speed penalties. Refreshes and
            // deltas let them carry on.
            if (!payload.IsCampfireRefresh && !hasDeltas)
            {
                _narcoleptiqueTimer = 0f;
                // The new random interval is 120 to 240 s. Until the first full payload the field
                // keeps its 240 s default.
                _narcoleptiqueInterval = UnityEngine.Random.Range(120f, 240f);
                _yamakasiTimer = 0f;
                MissingBingBongPenalty = 0f;
                MissingBuglePenalty = 0f;
                MissingUltimatePenalty = 0f;
                _missingUltimateGraceTimer = 0f;
                _bingBongSpeedBoostTimer = 0f;
                _bugleSpeedBoostTimer = 0f;
                _scoutmasterSummonedActors.Clear();
            }
            else if (payload.IsCampfireRefresh && !hasDeltas)
            {
                // After a refresh, actors keep their summoned mark only while a permanent Scout
                // Master challenge remains.
                _scoutmasterSummonedActors.RemoveWhere(actor => !ActorHasPermanentChallenge(actor, "main_adorateur_scoutmaster"));
            }
            else
            {
                // With deltas, temporary challenges also count. ActorHasChallenge works here
                // because IsInActiveRun was already set above.
                _scoutmasterSummonedActors.RemoveWhere(actor => !ActorHasChallenge(actor, "main_adorateur_scoutmaster"));
            }

            // Every payload re-rolls the pickpocket wait between 60 and 120 s and drops any pickup
            // still pending. Twin accumulators that have not been sent are discarded.
            ResetPickpocketCooldown();
            ResetTwinSyncState();

            // If the local actor was not in the payload, justAssigned is still empty and the
            // reveal gets an empty list.
            UI.ChallengeRevealAnimUI.Instance?.PlayRevealAnimation(justAssigned, payload.IsCampfireRefresh, payload.AllPlayerNames, payload.SkipRevealDelay);
        }

        private static void ResetTwinSyncState()
        {
            // The -10 times make the next flush checks pass immediately. Amounts still pending are
            // dropped without being sent.
            _lastTwinDrainReceivedTime = -10f;
            _pendingTwinRegularDrain = 0f;
            _pendingTwinExtraDrain = 0f;
            _pendingTwinRegularGain = 0f;
            _pendingTwinExtraGain = 0f;
            _lastTwinDrainFlushTime = -10f;
            _lastTwinStatusFlushTime = -10f;
            _pendingTwinStatusGains.Clear();
        }

        /// <summary>Appelé au lancement d'une nouvelle run (RunManager.StartRun) : le joueur repart de l'Airport.</summary>
        public static void OnNewRunStarted()
        {
            // Only the host or an offline player clears IsInActiveRun here. A guest keeps its flag
            // until Update sees the airport or a new payload arrives.
            _wasInAirport = true;
            if (!Photon.Pun.PhotonNetwork.InRoom || Photon.Pun.PhotonNetwork.IsMasterClient)
            {
                IsInActiveRun = false;
            }
        }

        /// <summary>Vide tous les défis en cours (quand on sort vraiment de partie).</summary>
        public static void ClearAllChallenges()
        {
            // PlayerNamesByActor, the emote-name caches and _wasInAirport are left as they are.
            // The names are cleared on the next payload, and Update sets _wasInAirport itself.
            IsInActiveRun = false;
            AllPlayerAssignments.Clear();
            LocalActiveChallenges.Clear();
            MissingBingBongPenalty = 0f;
            MissingBuglePenalty = 0f;
            MissingUltimatePenalty = 0f;
            _missingUltimateGraceTimer = 0f;
            _bingBongSpeedBoostTimer = 0f;
            _bugleSpeedBoostTimer = 0f;
            IsBeingLookedAtMacarena = false;
            _macarenaEmoteCooldown = 0f;
            _lastMacarenaEmoteSentTime = -10f;
            _covidCooldown = 0f;
            IsHoldingCursedItem = false;
            ActiveCursedItemName = "";
            ActiveCursedEffectName = "";
            IsNearPlaguePlayer = false;
            IsDependanceAffectiveAlone = false;
            _pesteTouchNextAllowedTime.Clear();
            _luggageOpenerByViewId.Clear();
            _luggageOpenerByInstanceId.Clear();
            _scoutmasterSummonedActors.Clear();
            VertigeIntensity = 0f;
            _narcoleptiqueTimer = 0f;
            _yamakasiTimer = 0f;
            _tdahStillTimer = 0f;
            _cursedItemEffectAccumulator = 0f;
            ResetPickpocketCooldown();
            ResetTwinSyncState();
            UI.ChallengeRevealAnimUI.Instance?.HideImmediately();
        }

        public static void NotifyBackpackItemTaken()
        {
            // A confirmed steal restarts the pickpocket wait, because ResetPickpocketCooldown
            // rolls a new 60 to 120 s cooldown and zeroes the timer.
            if (HasChallenge("gen_pickpocket"))
            {
                ResetPickpocketCooldown();
            }
        }

        public static void OnLocalBackpackItemInteractStarted(Item item)
        {
            if (item == null || !HasChallenge("gen_pickpocket"))
            {
                return;
            }

            // Interactions started by hand count as well. Any backpack item pickup begun under
            // Pickpocket opens this 2 s window.
            _awaitingBackpackItemPickup = true;
            _pendingPickpocketItemInstanceId = item.GetInstanceID();
            _pendingBackpackPickupExpiresAt = Time.time + 2f;
        }

        public static void OnLocalBackpackItemInteractAborted(Item item)
        {
            if (!_awaitingBackpackItemPickup || item == null)
            {
                return;
            }

            // Clears the pending pickup only when the aborted item is the one recorded, or when no
            // id was recorded.
            if (_pendingPickpocketItemInstanceId == 0 || item.GetInstanceID() == _pendingPickpocketItemInstanceId)
            {
                _awaitingBackpackItemPickup = false;
                _pendingPickpocketItemInstanceId = 0;
                _pendingBackpackPickupExpiresAt = 0f;
            }
        }

        public static void OnLocalPickupAccepted()
        {
            if (!_awaitingBackpackItemPickup)
            {
                return;
            }

            // The accepted pickup is not compared with the pending item. Any acceptance inside the
            // 2 s window counts as the steal, and a late one only clears the pending state.
            bool wasValid = Time.time <= _pendingBackpackPickupExpiresAt;
            _awaitingBackpackItemPickup = false;
            _pendingPickpocketItemInstanceId = 0;
            _pendingBackpackPickupExpiresAt = 0f;

            if (wasValid)
            {
                NotifyBackpackItemTaken();
            }
        }

        public static void OnLocalPickupDenied(Item item)
        {
            if (!_awaitingBackpackItemPickup || item == null)
            {
                return;
            }

            if (_pendingPickpocketItemInstanceId == 0 || item.GetInstanceID() == _pendingPickpocketItemInstanceId)
            {
                _awaitingBackpackItemPickup = false;
                _pendingPickpocketItemInstanceId = 0;
                _pendingBackpackPickupExpiresAt = 0f;
                // A denied steal delays the next automatic attempt by 0.5 s instead of the 1 s set
                // when the interaction began.
                _pickpocketAutoAttemptNextTime = Time.time + 0.5f;
            }
        }

        private static void ResetPickpocketCooldown()
        {
            PickpocketTimer = 0f;
            // UnityEngine.Random.Range with float bounds can return any value from 60 to 120 s.
            PickpocketCurrentCooldown = UnityEngine.Random.Range(60f, 120f);
            _awaitingBackpackItemPickup = false;
            _pendingPickpocketItemInstanceId = 0;
            _pendingBackpackPickupExpiresAt = 0f;
            _pickpocketAutoAttemptNextTime = 0f;
        }

        public static int GetLocalActorNumber()
        {
            // Outside a Photon room the local actor is taken as 1. ActorHasChallenge and the twin
            // code then treat actor 1 as the local player.
            if (Photon.Pun.PhotonNetwork.InRoom && Photon.Pun.PhotonNetwork.LocalPlayer != null)
            {
                return Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber;
            }
            return 1;
        }

        /// <summary>Boucle principale (appelée toutes les frames par ChallengeModRunner.Update).</summary>
        public static void Update()
        {
            // Order matters: the airport, loading, beach and run-start checks come first. Rule
            // Zero completion is then updated before the dead-or-down check, so targets still
            // complete while the local player is down. Every timer below pauses while the local
            // player is dead, down, loading or passed out on the beach.
            Character localChar = Character.localCharacter;
            if (localChar == null) return;

            // Détection de l'Airport
            if (localChar.inAirport)
            {
                // Returning to the airport wipes the run for host and guests alike, but only once,
                // while there is still something to clear.
                if (IsInActiveRun || LocalActiveChallenges.Count > 0)
                {
                    ClearAllChallenges();
                }
                _wasInAirport = true;
                return;
            }

            if (LoadingScreenHandler.loading)
            {
                return;
            }

            // Nothing runs while the character is passed out on the beach, including the run-start
            // broadcast below.
            if (localChar.data != null && localChar.data.passedOutOnTheBeach > 0f)
            {
                return;
            }

            // Si on est de retour au campfire après l'airport
            if (_wasInAirport && !localChar.inAirport)
            {
                // Runs once per exit from the airport, because the flag is cleared here whether or
                // not a broadcast follows.
                _wasInAirport = false;
                if (!IsInActiveRun)
                {
                    // Only the host or an offline player starts the run. Guests wait for the
                    // payload that BroadcastRunStartChallenges sends.
                    if (!Photon.Pun.PhotonNetwork.InRoom || Photon.Pun.PhotonNetwork.IsMasterClient)
                    {
                        NetworkSyncManager.BroadcastRunStartChallenges(skipRevealDelay: false);
                    }
                }
            }

            if (!IsInActiveRun) return;

            // Maintient à jour l'état "Règle zéro complété" pour tous au sein de notre cache
            UpdateRegleZeroCompletionState();

            // While dead or down, the Macarena lock is dropped so the player is not left frozen.
            if (IsCharacterDeadOrDown(localChar))
            {
                IsBeingLookedAtMacarena = false;
                _macarenaEmoteCooldown = 0f;
                return;
            }

            float dt = Time.deltaTime;

            // Gestion vitesse du Sac de cailloux (Fardeau sacre) & Timer de boost
            if (HasChallenge("main_fardeau_sacre"))
            {
                // The timer counts down only while the challenge is active. The else branch below
                // zeroes it otherwise.
                if (_bingBongSpeedBoostTimer > 0f)
                {
                    _bingBongSpeedBoostTimer = Mathf.Max(0f, _bingBongSpeedBoostTimer - dt);
                }

                // A cap at or below 0.001 counts as disabled, and the penalty only recovers.
                if (PlayerHasBingBong() || ActiveFardeauSacreMaxPenalty <= 0.001f)
                {
                    // Recovery runs at 0.25 per second and growth at 0.015. With the 0.25 cap, the
                    // penalty takes about 16.7 s to reach full and 1 s to clear.
                    MissingBingBongPenalty = Mathf.MoveTowards(MissingBingBongPenalty, 0f, dt * 0.25f);
                }
                else
                {
                    // ~17 sec pour atteindre le plafond par défaut
                    MissingBingBongPenalty = Mathf.MoveTowards(MissingBingBongPenalty, ActiveFardeauSacreMaxPenalty, dt * 0.015f);
                }
            }
            else
            {
                MissingBingBongPenalty = 0f;
                _bingBongSpeedBoostTimer = 0f;
            }

            // Gestion vitesse de la Corne de brume (Barde) & Timer de boost
            if (HasChallenge("main_barde"))
            {
                if (_bugleSpeedBoostTimer > 0f)
                {
                    _bugleSpeedBoostTimer = Mathf.Max(0f, _bugleSpeedBoostTimer - dt);
                }

                if (PlayerHasBugle() || ActiveBardeMaxPenalty <= 0.001f)
                {
                    MissingBuglePenalty = Mathf.MoveTowards(MissingBuglePenalty, 0f, dt * 0.25f);
                }
                else
                {
                    MissingBuglePenalty = Mathf.MoveTowards(MissingBuglePenalty, ActiveBardeMaxPenalty, dt * 0.015f);
                }
            }
            else
            {
                MissingBuglePenalty = 0f;
                _bugleSpeedBoostTimer = 0f;
            }

            // Gestion vitesse du Coco Nut (Ultimate) avec période de grâce de 10s
            if (HasChallenge("main_ultimate"))
            {
                // Holding the ultimate item, or a disabled cap, resets the grace period and lets
                // the penalty recover at 0.25 per second.
                if (PlayerHasUltimateItem() || ActiveUltimateMaxPenalty <= 0.001f)
                {
                    _missingUltimateGraceTimer = 0f;
                    MissingUltimatePenalty = Mathf.MoveTowards(MissingUltimatePenalty, 0f, dt * 0.25f);
                }
                else
                {
                    // While grace remains, the penalty still recovers. Example with the 0.25 cap:
                    // after dropping the item, nothing grows for 10 s, then the penalty climbs at
                    // 0.015 per second and reaches 0.25 about 26.7 s after the drop.
                    if (_missingUltimateGraceTimer < ULTIMATE_MISSING_GRACE_SECONDS)
                    {
                        _missingUltimateGraceTimer = Mathf.Min(ULTIMATE_MISSING_GRACE_SECONDS, _missingUltimateGraceTimer + dt);
                        MissingUltimatePenalty = Mathf.MoveTowards(MissingUltimatePenalty, 0f, dt * 0.25f);
                    }
                    else
                    {
                        MissingUltimatePenalty = Mathf.MoveTowards(MissingUltimatePenalty, ActiveUltimateMaxPenalty, dt * 0.015f);
                    }
                }
            }
            else
            {
                _missingUltimateGraceTimer = 0f;
                MissingUltimatePenalty = 0f;
            }

            // Mal au dos : Bloquer les Backpacks
            if (HasChallenge("main_mal_au_dos") && Player.localPlayer != null)
            {
                // Verifier equipement actif
                BackpackSlot bpSlot = Player.localPlayer.GetBackpackSlot();
                // Mal au dos makes four checks each frame: the equipped backpack slot, the item in
                // hand, each inventory slot and the temporary slot. A backpack is dropped again on
                // every frame it reappears.
                if (bpSlot != null && !bpSlot.IsEmpty())
                {
                    if (bpSlot.backpackType == BackpackSlot.BackpackType.Backpack ||
                        bpSlot.backpackType == BackpackSlot.BackpackType.SpecialBackpack)
                    {
                        // The drop lands 0.6 units in front of the character's Center. The byte
                        // argument selects the slot passed to DropItemFromSlotRPC.
                        if (localChar.refs?.items != null && DropItemFromSlotMethod != null)
                        {
                            // On déclenche le dépôt au sol via réseau RPC local (index 3)
                            DropItemFromSlotMethod.Invoke(localChar.refs.items, new object[] { (byte)3, localChar.Center + localChar.transform.forward * 0.6f });
                        }
                        else
                        {
                            // Without the reflection handle or the items component, the slot is
                            // only emptied and nothing is dropped into the world.
                            bpSlot.EmptyOut();
                        }
                    }
                }

                // Verifier sac en main (data.currentItem)
                Backpack activeBp = localChar.data?.currentItem as Backpack;
                // A backpack in hand is dropped from its selected slot when there is one. The hand
                // is unequipped either way.
                if (activeBp != null && IsForbiddenBackpack(activeBp))
                {
                    if (localChar.refs?.items != null)
                    {
                        if (localChar.refs.items.currentSelectedSlot.IsSome && DropItemFromSlotMethod != null)
                        {
                            byte selectedIdx = localChar.refs.items.currentSelectedSlot.Value;
                            DropItemFromSlotMethod.Invoke(localChar.refs.items, new object[] { selectedIdx, localChar.Center + localChar.transform.forward * 0.6f });
                        }
                        // Unequipping runs even when no slot was selected, so a held backpack
                        // without a slot still leaves the hand.
                        localChar.refs.items.EquipSlot(Optionable<byte>.None);
                    }
                }

                // Verifier tous les emplacements d'inventaire (itemSlots) :
                if (Player.localPlayer.itemSlots != null)
                {
                    if (localChar.refs?.items != null && DropItemFromSlotMethod != null)
                    {
                        for (int i = 0; i < Player.localPlayer.itemSlots.Length; i++)
                        {
                            ItemSlot slot = Player.localPlayer.itemSlots[i];
                            if (slot != null && !slot.IsEmpty())
                            {
                                // Inventory slots are tested through their prefab, because the
                                // items in them are not spawned.
                                Backpack invBp = slot.prefab as Backpack;
                                if (invBp != null && IsForbiddenBackpack(invBp))
                                {
                                    DropItemFromSlotMethod.Invoke(localChar.refs.items, new object[] { (byte)i, localChar.Center + localChar.transform.forward * 0.6f });
                                    // Unequips only when the dropped slot was the one selected, so
                                    // another selected item stays in hand.
                                    if (localChar.refs.items.currentSelectedSlot.IsSome && localChar.refs.items.currentSelectedSlot.Value == i)
                                    {
                                        localChar.refs.items.EquipSlot(Optionable<byte>.None);
                                    }
                                }
                            }
                        }
                    }
                }

                // Verifier tempFullSlot (objet temporaire en main)
                ItemSlot fullSlot = Player.localPlayer.tempFullSlot;
                // The temporary slot is checked the same way through its prefab. The byte 250
                // passed below is also the value compared with the selected slot.
                if (fullSlot != null && !fullSlot.IsEmpty())
                {
                    Backpack fullBp = fullSlot.prefab as Backpack;
                    if (fullBp != null && IsForbiddenBackpack(fullBp))
                    {
                        if (localChar.refs?.items != null && DropItemFromSlotMethod != null)
                        {
                            // Le dépôt au sol est délégué au patch réseau CharacterItems.DropItemFromSlotRPC Arg0=250
                            DropItemFromSlotMethod.Invoke(localChar.refs.items, new object[] { (byte)250, localChar.Center + localChar.transform.forward * 0.6f });
                            
                            // On s'assure par précaution que le sac est vidé de l'écran d'équipement
                            if (localChar.refs.items.currentSelectedSlot.IsSome && localChar.refs.items.currentSelectedSlot.Value == 250)
                            {
                                localChar.refs.items.EquipSlot(Optionable<byte>.None);
                            }
                        }
                    }
                }
            }

            // Sac percé : Bloquer le dernier emplacement d'objet
            if (HasChallenge("main_sac_perce") && Player.localPlayer != null && Player.localPlayer.itemSlots != null)
            {
                // Sac percé empties the last slot each frame. An inventory with a single slot is
                // left alone.
                ItemSlot[] slots = Player.localPlayer.itemSlots;
                if (slots.Length > 1)
                {
                    int lastSlotIndex = slots.Length - 1;
                    ItemSlot lastSlot = slots[lastSlotIndex];
                    // Example: with 4 slots, index 3 is dropped whenever it holds anything, and it
                    // is unequipped if it was selected.
                    if (lastSlot != null && !lastSlot.IsEmpty())
                    {
                        if (localChar.refs?.items != null && DropItemFromSlotMethod != null)
                        {
                            DropItemFromSlotMethod.Invoke(localChar.refs.items, new object[] { (byte)lastSlotIndex, localChar.Center + localChar.transform.forward * 0.6f });
                            if (localChar.refs.items.currentSelectedSlot.IsSome && localChar.refs.items.currentSelectedSlot.Value == lastSlotIndex)
                            {
                                localChar.refs.items.EquipSlot(Optionable<byte>.None);
                            }
                        }
                    }
                }
            }

            // Narcoleptique (Somnolence aléatoire)
            if (HasChallenge("gen_narcoleptique"))
            {
                // The timer adds up frame time. When it passes the interval it restarts at zero,
                // drowsiness is added once, and a new 120 to 240 s interval is rolled.
                _narcoleptiqueTimer += dt;
                if (_narcoleptiqueTimer >= _narcoleptiqueInterval)
                {
                    _narcoleptiqueTimer = 0f;
                    _narcoleptiqueInterval = UnityEngine.Random.Range(120f, 240f);
                    localChar.refs?.afflictions?.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy, ActiveNarcoleptiqueDrowsyAmount);
                }
            }

            // Yamakasi (BackFlip animé toutes les 2 min)
            if (HasChallenge("gen_yamakasi"))
            {
                _yamakasiTimer += dt;
                // Resetting to zero rather than subtracting 120 drops any frame overshoot.
                // YamakasiRemainingSeconds reads this same timer.
                if (_yamakasiTimer >= 120f)
                {
                    _yamakasiTimer = 0f;
                    TriggerBackflipEmote(localChar);
                }
            }

            // Covid 19
            if (_covidCooldown > 0f)
            {
                // The cooldown counts down even when the challenge is not held, so it can already
                // be over when the challenge starts.
                _covidCooldown -= dt;
            }
            // The proximity check runs only when the cooldown has run out. The first standing
            // non-bot character within 1.25 units triggers play-dead, and the 10 s cooldown
            // starts.
            if (HasChallenge("gen_covid19") && _covidCooldown <= 0f)
            {
                if (Character.AllCharacters != null)
                {
                    foreach (var c in Character.AllCharacters)
                    {
                        if (c == null || c == localChar || c.isBot || IsCharacterDeadOrDown(c)) continue;
                        float dist = Vector3.Distance(localChar.Center, c.Center);
                        if (dist < 1.25f)
                        {
                            TriggerCovidPlayDead(localChar);
                            break;
                        }
                    }
                }
            }

            // Macarena Emote Cooldown
            if (_macarenaEmoteCooldown > 0f)
            {
                _macarenaEmoteCooldown -= dt;
            }

            // The flag is recomputed from scratch each frame. The previous value is kept to detect
            // the first frame of being looked at and the frame it stops.
            bool previousMacarena = IsBeingLookedAtMacarena;
            IsBeingLookedAtMacarena = false;

            if (HasChallenge("gen_macarena") && Character.AllCharacters != null)
            {
                foreach (var target in Character.AllCharacters)
                {
                    // Only standing non-bot characters can lock the player.
                    if (target == null || target == localChar || target.isBot || IsCharacterDeadOrDown(target) || target.data == null) continue;
                    Vector3 toMe = localChar.Center - target.Head;
                    float dist = toMe.magnitude;
                    // The 0.10 lower bound avoids normalizing a near-zero vector.
                    if (dist < 22f && dist > 0.10f)
                    {
                        Vector3 dir = target.data.lookDirection;
                        // A dot product above 0.90 means the looker's view direction is within
                        // about 25.8 degrees of the line from their head to the local Center, at
                        // up to 22 units.
                        if (dir.sqrMagnitude > 0.0001f && Vector3.Dot(dir.normalized, toMe.normalized) > 0.90f)
                        {
                            IsBeingLookedAtMacarena = true;
                            break;
                        }
                    }
                }
            }
            if (IsBeingLookedAtMacarena)
            {
                if (localChar.data != null)
                {
                    // All movement inputs and sprint are zeroed every frame the lock holds, so
                    // movement stops while someone looks.
                    localChar.data.worldMovementInput = Vector3.zero;
                    localChar.data.worldMovementInput_Grounded = Vector3.zero;
                    localChar.data.worldMovementInput_Lerp = Vector3.zero;
                    localChar.data.isSprinting = false;
                }

                var macAnim = localChar.refs?.animations;
                if (macAnim != null)
                {
                    bool emoting = false;
                    if (AnimationsEmotingField != null)
                    {
                        if (AnimationsEmotingField.GetValue(macAnim) is bool isEmoting) emoting = isEmoting;
                    }

                    // The dance is re-sent on the first locked frame, whenever the 1.7 s cooldown
                    // has expired, or when no emote is playing and 0.34 s have passed since the
                    // last send.
                    if (!previousMacarena || _macarenaEmoteCooldown <= 0f ||
                        (!emoting && Time.time - _lastMacarenaEmoteSentTime >= MACARENA_EMOTE_REFRESH_INTERVAL * 0.2f))
                    {
                        _macarenaEmoteCooldown = MACARENA_EMOTE_REFRESH_INTERVAL;
                        _lastMacarenaEmoteSentTime = Time.time;
                        PlayDanceEmote(macAnim);
                    }
                }
            }
            else if (previousMacarena)
            {
                // Zeroing the cooldown lets the dance restart immediately if the player is looked
                // at again.
                _macarenaEmoteCooldown = 0f;

                var macAnim = localChar.refs?.animations;
                if (macAnim != null && AnimationsEmotingField != null && AnimationsSinceEmoteStartField != null)
                {
                    bool emoting = false;
                    if (AnimationsEmotingField.GetValue(macAnim) is bool isEmoting) emoting = isEmoting;

                    if (emoting)
                    {
                        var sinceVal = AnimationsSinceEmoteStartField.GetValue(macAnim);
                        // On release, an emote that started less than 0.75 s ago has its elapsed
                        // time raised to 0.75 through the reflected field. Longer-running emotes
                        // are left alone.
                        if (sinceVal is float sinceTime && sinceTime < 0.75f)
                        {
                            AnimationsSinceEmoteStartField.SetValue(macAnim, 0.75f);
                        }
                    }
                }
            }

            // Pickpocket automatique (toutes les 60-120s · portée 2m · +1s par cible)
            if (HasChallenge("gen_pickpocket"))
            {
                // Once the timer reaches the rolled cooldown it stops counting and stays there.
                // Only a confirmed steal or a new payload resets it.
                if (PickpocketTimer < PickpocketCurrentCooldown)
                {
                    PickpocketTimer += dt;
                }
                else
                {
                    // Called every frame while ready. The attempt-time field inside limits actual
                    // scans to one per 0.2 s or less often.
                    TryAutoPickpocketNearbyBackpack(localChar);
                }
            }

            // Sacrificiel (Annulation automatique si la cible meurt)
            AssignedChallenge sacrifice = GetAssignedChallenge("gen_sacrificiel");
            // Only the first non-cancelled Sacrificiel entry is checked. When its target is found
            // dead it is cancelled for good, and HasChallenge stops matching it.
            if (sacrifice != null && !sacrifice.IsCancelled && sacrifice.TargetPlayerActorNumber > 0)
            {
                Character targetChar = FindCharacterByActorNumber(sacrifice.TargetPlayerActorNumber);
                if (targetChar != null && targetChar.data != null && targetChar.data.dead)
                {
                    sacrifice.IsCancelled = true;
                }
            }

            // Règle Zéro — Donner la récompense au joueur dès que la cible est morte
            AssignedChallenge regleZero = GetAssignedChallenge("gen_regle_zero");
            // Completion is flagged by UpdateRegleZeroCompletionState or carried over by
            // ApplyNetworkSyncPayload. The reward waits here until the hand can take it.
            if (regleZero != null && regleZero.IsCompleted && !regleZero.RewardClaimed)
            {
                if (CanReceiveRegleZeroRewardInHand(localChar))
                {
                    // Because the flag is set first, a failed spawn is not retried.
                    regleZero.RewardClaimed = true; // marqué avant le spawn pour éviter les doublons
                    SpawnRandomRegleZeroReward(localChar);
                }
            }

            // TDAH (Somnolence si immobile > 2s)
            if (HasChallenge("gen_tdah"))
            {
                // The stillness threshold is 0.03 times dt times 60, which is 1.8 units per second
                // at any frame rate. At 60 fps it is 0.03 per frame. The first frame measures from
                // the last stored position, which may be far away, so that frame resets the timer.
                float moveDist = Vector3.Distance(localChar.Center, _lastPosition);
                _lastPosition = localChar.Center;

                // Seuil d'immobilité (très faible mouvement toléré)
                if (moveDist < 0.03f * dt * 60f)
                {
                    _tdahStillTimer += dt;
                    // After 2 s of stillness, drowsiness is added at 0.045 per second, scaled by
                    // dt, until the player moves.
                    if (_tdahStillTimer > 2f)
                    {
                        // Somnolence progressive de 0.045 par seconde
                        localChar.refs?.afflictions?.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy, 0.045f * dt, false, false, false, false, false);
                    }
                }
                else
                {
                    _tdahStillTimer = 0f;
                }
            }

            // =========================================================
            // Jumeaux à vie (Twin synchronization)
            // =========================================================
            {
                // TryGetActiveTwin fails while the local player or a found twin is down, so
                // periodic flushes pause then and amounts build up until they resume.
                if (TryGetActiveTwin(out int twinActor, out _) && localChar.data != null)
                {
                    // Flush les accumulateurs périodiquement
                    float now = Time.time;
                    // Every 0.04 s this flushes drains and gains together, which also sends gains
                    // too small for OnLocalTwinStaminaGained's 0.02 threshold. The drain flush
                    // time only moves when drains are sent, so with nothing pending the check
                    // passes every frame without sending anything.
                    if (now - _lastTwinDrainFlushTime >= DEPENDANCE_POISON_PER_SECOND)
                    {
                        FlushPendingTwinStamina(twinActor, localChar.data.currentStamina, localChar.data.extraStamina);
                    }
                    // Statuses below the 0.025 instant-flush threshold are sent as a batch no
                    // sooner than every 0.15 s.
                    if (_pendingTwinStatusGains.Count > 0 && now - _lastTwinStatusFlushTime >= 0.15f)
                    {
                        FlushPendingTwinStatuses(twinActor);
                    }
                }
            }

            // =========================================================
            // Vertige
            // =========================================================
            {
                // Vertige applies only while climbing and looking down past -0.2 on the look
                // vector's y axis.
                if (HasChallenge("gen_vertige") && localChar.data != null && localChar.data.isClimbingAnything && localChar.data.lookDirection.y < -0.2f)
                {
                    // Intensity rises linearly from 0 at y=-0.2 to 1 at y=-0.75. Example: y=-0.475
                    // gives 0.275/0.55=0.5.
                    float targetIntensity = Mathf.Clamp01((-localChar.data.lookDirection.y - 0.2f) / 0.55f);
                    // Intensity moves toward the target at 3.5 per second. The shake below is
                    // multiplied by dt*60, so its size per second does not depend on frame rate.
                    VertigeIntensity = Mathf.MoveTowards(VertigeIntensity, targetIntensity, dt * 3.5f);

                    if (GamefeelHandler.instance != null)
                    {
                        // Décalage physique visible de la caméra par turbulences périodiques
                        Vector3 shake = new Vector3(
                            Mathf.Sin(Time.time * 23f),
                            Mathf.Cos(Time.time * 19f),
                            Mathf.Sin(Time.time * 17f)
                        ) * (VertigeIntensity * 3.35f * dt * 60f);
                        GamefeelHandler.instance.AddRotationShake_Local_Loose(shake);
                    }
                }
                else
                {
                    // When not looking down, intensity fades at 4 per second.
                    VertigeIntensity = Mathf.MoveTowards(VertigeIntensity, 0f, dt * 4f);
                }

                // Auto-Consommation ciblée — Estomac sur Pattes et Augustus Gloups
                if (_autoConsumeCooldown > 0f)
                {
                    _autoConsumeCooldown -= dt;
                }

                // A single 0.8 s cooldown covers both auto-consume paths. Both can still fire in
                // the same frame, because the cooldown is checked once before either runs.
                if (_autoConsumeCooldown <= 0f && localChar.data != null)
                {
                    var currentItem = localChar.data.currentItem;
                    bool hasEstomacSurPattes = HasChallenge("food_estomac_sur_pattes");
                    bool hasAugustus = HasChallenge("food_augustus_gloups");

                    if (currentItem != null)
                    {
                        if ((hasEstomacSurPattes && FoodItemHelper.IsFoodOrDrink(currentItem)) ||
                            (hasAugustus && FoodItemHelper.IsSweetOrDrink(currentItem)))
                        {
                            _autoConsumeCooldown = 0.8f;
                            // Estomac sur Pattes matches any food or drink, and Augustus Gloups
                            // only sweets or drinks.
                            ForceConsumeItem(currentItem);
                        }
                    }

                    // Objet visé au sol (Estomac sur Pattes uniquement)
                    if (hasEstomacSurPattes)
                    {
                        // The aimed object is read from GUIManager through reflection. Only a food
                        // or drink Item is acted on, through Interact, and this path exists only
                        // for Estomac sur Pattes.
                        if (GUIManager.instance != null && CurrentInteractableProp != null)
                        {
                            if (CurrentInteractableProp.GetValue(GUIManager.instance) is Item aimedItem &&
                                FoodItemHelper.IsFoodOrDrink(aimedItem))
                            {
                                _autoConsumeCooldown = 0.8f;
                                aimedItem.Interact(localChar);
                            }
                        }
                    }
                }
            }

            // =========================================================
            // Objet Maudit (Cursed Item)
            // =========================================================
            IsHoldingCursedItem = false;
            // The flag is reset every frame, but ActiveCursedItemName and ActiveCursedEffectName
            // keep their last values while nothing cursed is held.
            if (HasChallenge("gen_objet_maudit") && localChar.data != null && localChar.data.currentItem != null)
            {
                Item currentItem = localChar.data.currentItem;
                string cursedEffectId = null;

                // The first non-cancelled entry whose cursed item matches what is in hand wins. A
                // blank effect id falls back to "Hot".
                for (int i = 0; i < LocalActiveChallenges.Count; i++)
                {
                    AssignedChallenge ac = LocalActiveChallenges[i];
                    if (ac.IsCancelled) continue;
                    if (ac.ChallengeId == "gen_objet_maudit" || ac.BonusSubChallengeId == "gen_objet_maudit")
                    {
                        if (CursedItemAndEffectHelper.IsItemMatching(currentItem, ac.CursedItemId, ac.CursedItemName))
                        {
                            IsHoldingCursedItem = true;
                            ActiveCursedItemName = !string.IsNullOrEmpty(ac.CursedItemName) ? ac.CursedItemName : ac.CursedItemId;
                            ActiveCursedEffectName = !string.IsNullOrEmpty(ac.AssignedEffectName) ? ac.AssignedEffectName : CursedItemAndEffectHelper.GetEffectDisplayName(ac.AssignedEffectId);
                            cursedEffectId = !string.IsNullOrEmpty(ac.AssignedEffectId) ? ac.AssignedEffectId : "Hot";
                            break;
                        }
                    }
                }

                if (IsHoldingCursedItem && !string.IsNullOrEmpty(cursedEffectId))
                {
                    // The config rate is floored at 0.01 per second and applied in fixed 0.025
                    // batches. Example: at 0.1 per second one batch is applied every 0.25 s, and a
                    // long frame can apply several batches in the loop.
                    float effectPerSecond = Mathf.Max(0.01f, ChallengeCatalog.Config.CursedItemEffectPerSecond);
                    _cursedItemEffectAccumulator += effectPerSecond * dt;
                    const float effectBatchSize = 0.025f;

                    while (_cursedItemEffectAccumulator >= effectBatchSize)
                    {
                        _cursedItemEffectAccumulator -= effectBatchSize;
                        CursedItemAndEffectHelper.ApplyStatusEffect(localChar, cursedEffectId, effectBatchSize);
                    }
                }
                else
                {
                    // Leftover amounts are dropped when the item leaves the hand, so a new hold
                    // starts from zero.
                    _cursedItemEffectAccumulator = 0f;
                }
            }
            else
            {
                _cursedItemEffectAccumulator = 0f;
            }

            // Scan peste
            IsNearPlaguePlayer = false;
            if (Character.AllCharacters != null)
            {
                // Every non-bot Plague carrier who is not dead counts, including those who are
                // down. Each one inside ActivePesteDistance adds to the rate.
                int nearbyPlagueCount = 0;
                Vector3 localPos = localChar.Center;

                foreach (var c in Character.AllCharacters)
                {
                    if (c == null || c == localChar || c.isBot) continue;
                    if (c.data == null || c.data.dead) continue;

                    // Peste — portée ajustable hôte (0.5-15m)
                    if (CharacterHasChallenge(c, "gen_peste"))
                    {
                        float distPeste = Vector3.Distance(localPos, c.Center);
                        if (distPeste < ActivePesteDistance)
                        {
                            nearbyPlagueCount++;
                        }
                    }
                }

                // Example: two carriers within range give 0.05 × 2 = 0.1 poison per second, scaled
                // by dt.
                if (nearbyPlagueCount > 0)
                {
                    IsNearPlaguePlayer = true;
                    localChar.refs?.afflictions?.AddStatus(
                        CharacterAfflictions.STATUSTYPE.Poison,
                        PESTE_PROXIMITY_POISON_PER_SECOND * nearbyPlagueCount * dt
                    );
                }
            }

            {
                if (localChar.data != null)
                {
                    // Carry and grab links in both directions count as touches each frame. The
                    // per-target cooldown in OnLocalPlayerTouchedCharacter limits the poison.
                    Character carried = localChar.data.carriedPlayer;
                    if (carried != null) OnLocalPlayerTouchedCharacter(localChar, carried);

                    Character carrier = localChar.data.carrier;
                    if (carrier != null) OnLocalPlayerTouchedCharacter(localChar, carrier);

                    // The grab links are read through reflection, and only when the field handles
                    // resolved.
                    if (GrabbedPlayerField != null)
                    {
                        Character grabbed = GrabbedPlayerField.GetValue(localChar.data) as Character;
                        if (grabbed != null) OnLocalPlayerTouchedCharacter(localChar, grabbed);
                    }

                    if (GrabbingPlayerField != null)
                    {
                        Character grabbing = GrabbingPlayerField.GetValue(localChar.data) as Character;
                        if (grabbing != null) OnLocalPlayerTouchedCharacter(localChar, grabbing);
                    }
                }
            }

            // Dépendance affective — distance ajustable hôte (0.5-30m)
            IsDependanceAffectiveAlone = false;
            if (HasChallenge("gen_dependance_affective"))
            {
                // Down characters count as company, since only dead characters and bots are
                // excluded. With no other player at all, the local player is alone.
                bool hasNearbyAlly = false;
                if (Character.AllCharacters != null)
                {
                    foreach (var c in Character.AllCharacters)
                    {
                        if (c == null || c == localChar || c.isBot) continue;
                        if (c.data == null || c.data.dead) continue;

                        float dist = Vector3.Distance(localChar.Center, c.Center);
                        if (dist < ActiveDependanceAffectiveDistance)
                        {
                            hasNearbyAlly = true;
                            break;
                        }
                    }
                }

                // While alone, poison is added at 0.04 per second, scaled by dt.
                if (!hasNearbyAlly)
                {
                    IsDependanceAffectiveAlone = true;
                    localChar.refs?.afflictions?.AddStatus(
                        CharacterAfflictions.STATUSTYPE.Poison,
                        DEPENDANCE_POISON_PER_SECOND * dt
                    );
                }
            }
        }

        public static void OnLocalPlayerTouchedCharacter(Character localChar, Character otherChar)
        {
            // Only the local, standing character outside the airport can catch anything, and only
            // from a non-bot other who is not dead.
            if (!IsInActiveRun || localChar == null || otherChar == null || localChar == otherChar) return;
            if (!localChar.IsLocal || localChar.inAirport || IsCharacterDeadOrDown(localChar)) return;
            if (otherChar.isBot || otherChar.data == null || otherChar.data.dead) return;

            // Covid-19 : Contact avec un joueur debout
            if (!IsCharacterDeadOrDown(otherChar))
            {
                // Covid is set off only by touching a standing character, and it shares the 10 s
                // cooldown with the proximity check in Update.
                if (HasChallenge("gen_covid19") && _covidCooldown <= 0f)
                {
                    TriggerCovidPlayDead(localChar);
                }
            }

            // Peste : un autre joueur (distant ou local) possède Peste (gen_peste)
            if (!CharacterHasChallenge(otherChar, "gen_peste"))
            {
                return;
            }

            // The Plague touch is allowed again PESTE_TOUCH_COOLDOWN after it was last applied for
            // that touched character. Example: a grab held from t=5.0 poisons at 5.0, 6.0 and 7.0
            // for 0.1 each.
            int key = otherChar.GetInstanceID();
            float now = Time.time;

            if (_pesteTouchNextAllowedTime.TryGetValue(key, out float nextAllowed) && now < nextAllowed)
            {
                return;
            }

            _pesteTouchNextAllowedTime[key] = now + PESTE_TOUCH_COOLDOWN;

            localChar.refs?.afflictions?.AddStatus(
                CharacterAfflictions.STATUSTYPE.Poison,
                PESTE_TOUCH_POISON_AMOUNT
            );
        }

        public static void OnLocalPlayerInjuryHealed(Character localChar, float healedAmount)
        {
            // The guard stops the injury applied below from re-entering through the heal patch.
            if (_isApplyingMasochiste) return;

            if (healedAmount <= 0.0001f) return;

            if (localChar == null || localChar.inAirport || localChar.data == null || localChar.data.dead) return;

            if (!HasChallenge("gen_masochiste"))
            {
                return;
            }

            // try/finally clears the guard even if an effect throws, so later heals are not
            // ignored for the rest of the session.
            _isApplyingMasochiste = true;
            try
            {
                for (int i = 0; i < LocalActiveChallenges.Count; i++)
                {
                    AssignedChallenge ac = LocalActiveChallenges[i];
                    if (ac.IsCancelled) continue;

                    if (ac.ChallengeId == "gen_masochiste" || ac.BonusSubChallengeId == "gen_masochiste")
                    {
                        // Each matching entry applies its own effect with the full healed amount.
                        // The entry's effect id wins over the config default.
                        string powerEffectId = !string.IsNullOrEmpty(ac.AssignedEffectId) ? ac.AssignedEffectId : ChallengeCatalog.Config.MasochisteEffect;

                        // A random setting rolls a fresh effect on each heal. The integer Range
                        // excludes the upper bound, so any index in the list can come up.
                        if (string.Equals(powerEffectId, CursedItemAndEffectHelper.RANDOM_EFFECT_ID, StringComparison.OrdinalIgnoreCase))
                        {
                            var choices = CursedItemAndEffectHelper.GetMasochisteEffectChoices();
                            int randIdx = UnityEngine.Random.Range(0, choices.Count);
                            powerEffectId = choices[randIdx].Id;
                        }

                        CursedItemAndEffectHelper.ApplyStatusEffect(localChar, powerEffectId, healedAmount, exactAmount: true);
                    }
                }
            }
            finally
            {
                _isApplyingMasochiste = false;
            }
        }

        /// <summary>Résout le PhotonActorNumber du jumeau actif pour le joueur local. Retourne false si inactif.</summary>
        public static bool TryGetActiveTwin(out int twinActor, out Character twinChar)
        {
            twinActor = -1;
            twinChar = null;
            if (!IsInActiveRun) return false;

            Character localChar = Character.localCharacter;
            if (localChar == null || localChar.inAirport || IsCharacterDeadOrDown(localChar)) return false;

            AssignedChallenge ac = GetAssignedChallenge("gen_jumeau_a_vie");
            // A missing target, or a target of zero or below, means no twin.
            if (ac == null || ac.TargetPlayerActorNumber <= 0) return false;

            int localActor = GetLocalActorNumber();
            // Pointing at yourself is refused, so the player cannot mirror their own stamina.
            if (ac.TargetPlayerActorNumber == localActor) return false; // anti auto-fusion

            twinActor = ac.TargetPlayerActorNumber;
            twinChar = FindCharacterByActorNumber(twinActor);
            // If the twin's character cannot be found locally, sync still runs with twinChar null.
            // Only a twin who is found down or dead stops it.
            if (twinChar != null && IsCharacterDeadOrDown(twinChar)) return false; // jumeau mort → sync désactivée

            return true;
        }

        // =========================================================
        // Sync des mécaniques de Stamina
        // =========================================================

        /// <summary>Empêche la regen passive peu après un drain reçu du jumeau (Postfix TickStamina).</summary>
        public static bool ShouldBlockTwinStaminaRegen()
        {
            if (!TryGetActiveTwin(out _, out _)) return false;
            // Regen is blocked for 0.25 s after each drain received from the twin.
            return Time.time - _lastTwinDrainReceivedTime < 0.25f;
        }

        /// <summary>Appelé par le patch RPC Postfix quand le JOUEUR LOCAL CONSOMME de la stamina.</summary>
        public static void OnLocalTwinStaminaUsed(float usedRegular, float usedExtra, float curRegular, float curExtra)
        {
            // While a received drain is being applied, the resulting stamina change is not echoed
            // back to the twin.
            if (IsApplyingTwinStamina || (usedRegular <= 0.00001f && usedExtra <= 0.00001f)) return;
            if (!TryGetActiveTwin(out int twinActor, out _)) return;

            // Drains add up and are sent when either sum reaches 0.04, or when 0.04 s have passed
            // since the last drain flush. Example: five uses of 0.01 inside 0.04 s send one drain
            // of 0.05.
            _pendingTwinRegularDrain += usedRegular;
            _pendingTwinExtraDrain += usedExtra;

            // Flush immédiat si seuil atteint ou intervalle écoulé
            if (_pendingTwinRegularDrain >= DEPENDANCE_POISON_PER_SECOND ||
                _pendingTwinExtraDrain >= DEPENDANCE_POISON_PER_SECOND ||
                Time.time - _lastTwinDrainFlushTime >= DEPENDANCE_POISON_PER_SECOND)
            {
                FlushPendingTwinStamina(twinActor, curRegular, curExtra);
            }
        }

        /// <summary>Appelé par le patch RPC Postfix quand le JOUEUR LOCAL REGAGNE de la stamina (item, repos, etc.).</summary>
        public static void OnLocalTwinStaminaGained(float gainedRegular, float gainedExtra, float curRegular, float curExtra)
        {
            if (IsApplyingTwinStamina || (gainedRegular <= 0.00001f && gainedExtra <= 0.00001f)) return;
            if (!TryGetActiveTwin(out int twinActor, out _)) return;

            // Gains are sent once either sum reaches 0.02. Smaller amounts wait for the 0.04 s
            // flush in Update.
            _pendingTwinRegularGain += gainedRegular;
            _pendingTwinExtraGain += gainedExtra;

            // Flush immédiat si seuil atteint (0.02)
            if (_pendingTwinRegularGain >= 0.02f || _pendingTwinExtraGain >= 0.02f)
            {
                FlushPendingTwinStamina(twinActor, curRegular, curExtra);
            }
        }

        private static void FlushPendingTwinStamina(int twinActor, float curRegular, float curExtra)
        {
            // Drains and gains go out as separate messages, each carrying the current local
            // stamina so the receiver can cap its mirror.
            int localActor = GetLocalActorNumber();

            // Flush drains
            if (_pendingTwinRegularDrain > 0.0001f || _pendingTwinExtraDrain > 0.0001f)
            {
                float usedR = _pendingTwinRegularDrain;
                float usedE = _pendingTwinExtraDrain;
                _pendingTwinRegularDrain = 0f;
                _pendingTwinExtraDrain = 0f;
                // Only a drain flush moves the flush time. That time drives both the periodic
                // check in Update and the elapsed-time test in OnLocalTwinStaminaUsed.
                _lastTwinDrainFlushTime = Time.time;

                NetworkSyncManager.BroadcastTwinStamina(twinActor, localActor, TWIN_STAM_MODE_DRAIN,
                    usedR, usedE, curRegular, curExtra, skipCooldown: true);
            }

            // Flush gains
            if (_pendingTwinRegularGain > 0.0001f || _pendingTwinExtraGain > 0.0001f)
            {
                float gainR = _pendingTwinRegularGain;
                float gainE = _pendingTwinExtraGain;
                _pendingTwinRegularGain = 0f;
                _pendingTwinExtraGain = 0f;

                NetworkSyncManager.BroadcastTwinStamina(twinActor, localActor, TWIN_STAM_MODE_GAIN,
                    gainR, gainE, curRegular, curExtra, skipCooldown: true);
            }
        }

        // =========================================================
        // Sync des mécaniques de Statuts
        // =========================================================

        /// <summary>Appelé par le patch AddStatus Postfix quand le joueur local obtient un statut (hors sources passives qui bypassent AddStatus).</summary>
        public static void OnLocalTwinStatusAdded(CharacterAfflictions.STATUSTYPE statusType, float amount)
        {
            // Same echo guard as stamina. A status received from the twin is not sent back.
            if (IsApplyingTwinStatus || amount <= 0.00001f) return;
            if (!TryGetActiveTwin(out int twinActor, out _)) return;

            // Accumule le gain du statut
            if (_pendingTwinStatusGains.TryGetValue(statusType, out float existing))
            {
                _pendingTwinStatusGains[statusType] = existing + amount;
            }
            else
            {
                _pendingTwinStatusGains[statusType] = amount;
            }

            // Flush immédiat si la valeur accumulée dépasse 0.025
            if (_pendingTwinStatusGains[statusType] >= 0.025f)
            {
                // When one type reaches 0.025 only that type is sent, and other types keep
                // accumulating.
                float flushVal = _pendingTwinStatusGains[statusType];
                _pendingTwinStatusGains.Remove(statusType);
                _lastTwinStatusFlushTime = Time.time;

                NetworkSyncManager.BroadcastTwinStatus(twinActor, GetLocalActorNumber(), (int)statusType, flushVal);
            }
        }

        private static void FlushPendingTwinStatuses(int twinActor)
        {
            // The flush time is set even when nothing is pending, which delays the next periodic
            // flush by 0.15 s.
            _lastTwinStatusFlushTime = Time.time;
            if (_pendingTwinStatusGains.Count == 0) return;

            int localActor = GetLocalActorNumber();
            // The map is copied before clearing so that broadcasts made while iterating cannot
            // change it. Amounts of 0.0005 or less are dropped rather than kept.
            var statusesToFlush = new List<KeyValuePair<CharacterAfflictions.STATUSTYPE, float>>(_pendingTwinStatusGains);
            _pendingTwinStatusGains.Clear();

            foreach (var kvp in statusesToFlush)
            {
                if (kvp.Value > 0.0005f)
                {
                    NetworkSyncManager.BroadcastTwinStatus(twinActor, localActor, (int)kvp.Key, kvp.Value);
                }
            }
        }

        // =========================================================
        // Réception réseau
        // =========================================================

        /// <summary>Applique un drain/gain de stamina répliqué depuis le jumeau (guard anti-boucle).</summary>
        public static void ReceiveTwinStamina(int senderActor, byte mode, float regularAmount, float extraAmount, float remoteCurStam, float remoteExtraStam)
        {
            // Messages from anyone other than the current twin are ignored, as are all messages
            // while this player is down or has no twin.
            if (!TryGetActiveTwin(out int twinActor, out _) || senderActor != twinActor) return;

            Character localChar = Character.localCharacter;
            if (localChar == null || localChar.data == null) return;

            IsApplyingTwinStamina = true;
            try
            {
                if (mode == TWIN_STAM_MODE_DRAIN)
                {
                    // The time of the drain is recorded so ShouldBlockTwinStaminaRegen can hold
                    // off regen for 0.25 s.
                    _lastTwinDrainReceivedTime = Time.time;
                    localChar.data.sinceUseStamina = 0f; // reset cooldown regen vanilla

                    // Miroir régulier
                    if (regularAmount > 0f)
                    {
                        // The mirrored value is the lower of the local value minus the drain and
                        // the twin's current stamina. Example: local 0.8, drain 0.1 and remote 0.5
                        // give 0.5.
                        float regularAfterDrain = Mathf.Max(0f, localChar.data.currentStamina - regularAmount);
                        localChar.data.currentStamina = Mathf.Min(regularAfterDrain, Mathf.Max(0f, remoteCurStam));
                    }

                    // Miroir extra (brûlure burnin)
                    if (extraAmount > 0f)
                    {
                        // An extra-stamina drain on a twin with empty regular stamina also empties
                        // the local regular stamina.
                        if (remoteCurStam <= 0.001f)
                        {
                            localChar.data.currentStamina = 0f; // reflect burnin condition
                        }
                        float extraAfterDrain = Mathf.Max(0f, localChar.data.extraStamina - extraAmount);
                        localChar.data.extraStamina = Mathf.Min(extraAfterDrain, Mathf.Max(0f, remoteExtraStam));
                    }

                    // Clamping happens after both mirrors, before the stamina bar is refreshed.
                    localChar.ClampStamina();
                    GUIManager.instance?.bar?.ChangeBar();
                }
                else if (mode == TWIN_STAM_MODE_GAIN)
                {
                    // Gain répliqué
                    if (regularAmount > 0f) localChar.AddStamina(regularAmount);
                    if (extraAmount > 0f) localChar.AddExtraStamina(extraAmount);
                    GUIManager.instance?.bar?.ChangeBar();
                }
            }
            finally
            {
                IsApplyingTwinStamina = false;
            }
        }

        /// <summary>Applique un ajout de statut répliqué depuis le jumeau (guard anti-boucle).</summary>
        public static void ReceiveTwinStatus(int senderActor, int statusTypeInt, float amount)
        {
            if (amount <= 0.00001f || !TryGetActiveTwin(out int twinActor, out _) || senderActor != twinActor) return;
            // Integers outside the status enum are rejected before the cast.
            if (!Enum.IsDefined(typeof(CharacterAfflictions.STATUSTYPE), statusTypeInt)) return;

            Character localChar = Character.localCharacter;
            if (localChar == null || localChar.refs?.afflictions == null) return;

            var statusType = (CharacterAfflictions.STATUSTYPE)statusTypeInt;

            // On ne propage PAS Hunger et Weight
            if (statusType == CharacterAfflictions.STATUSTYPE.Hunger ||
                statusType == CharacterAfflictions.STATUSTYPE.Weight)
            {
                return;
            }

            // The guard flag makes OnLocalTwinStatusAdded skip this AddStatus, so it is not sent
            // back.
            IsApplyingTwinStatus = true;
            try
            {
                localChar.refs.afflictions.AddStatus(statusType, amount);
            }
            finally
            {
                IsApplyingTwinStatus = false;
            }
        }

        /// <summary>Déclenche l'état de Play Dead Emote pour Covid 19.</summary>
        private static void TriggerCovidPlayDead(Character localChar)
        {
            if (localChar == null) return;
            
            // The cooldown starts even when the character has no animations component.
            _covidCooldown = ULTIMATE_MISSING_GRACE_SECONDS; // 10 secs cooldown

            if (localChar.refs?.animations != null)
            {
                PlayPlayDeadEmote(localChar.refs.animations);
            }
        }

        /// <summary>Résout le nom de l'emote de mort via la roue d'emotes officielle. Mis en cache.</summary>
        private static string ResolvePlayDeadEmoteName()
        {
            if (!string.IsNullOrEmpty(_cachedPlayDeadEmoteName)) return _cachedPlayDeadEmoteName;

            // Searches the emote wheel, inactive objects included. It tries the default play-dead
            // anim exactly, then any anim or emote name containing "dead".
            EmoteWheel wheel = UnityEngine.Object.FindAnyObjectByType<EmoteWheel>(FindObjectsInactive.Include);
            if (wheel != null && wheel.data != null && wheel.data.Length > 0)
            {
                var deadOption = wheel.data.FirstOrDefault(d => d != null && !string.IsNullOrEmpty(d.anim) && 
                                    string.Equals(d.anim, DEFAULT_PLAY_DEAD_EMOTE_ANIM, StringComparison.OrdinalIgnoreCase));
                
                if (deadOption == null)
                {
                    deadOption = wheel.data.FirstOrDefault(d => d != null && !string.IsNullOrEmpty(d.anim) && 
                                    (d.anim.IndexOf("playdead", StringComparison.OrdinalIgnoreCase) >= 0 || 
                                     d.anim.IndexOf("dead", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                     (!string.IsNullOrEmpty(d.emoteName) && d.emoteName.IndexOf("dead", StringComparison.OrdinalIgnoreCase) >= 0)));
                }

                // Only a match found on the wheel is cached. The default is returned without
                // caching so the search can succeed later.
                if (deadOption != null && !string.IsNullOrEmpty(deadOption.anim))
                {
                    _cachedPlayDeadEmoteName = deadOption.anim;
                    return _cachedPlayDeadEmoteName;
                }
            }

            return DEFAULT_PLAY_DEAD_EMOTE_ANIM;
        }

        /// <summary>Demande l'emote de mort locale.</summary>
        private static void PlayPlayDeadEmote(CharacterAnimations animations)
        {
            try
            {
                // Reflection errors and errors thrown inside PlayEmote are caught and logged as
                // warnings, so a failed emote does not stop Update.
                string emoteName = ResolvePlayDeadEmoteName();
                PlayEmoteMethod?.Invoke(animations, new object[] { emoteName });
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Erreur Covid 19 PlayDead emote : {ex.Message}");
            }
        }

        /// <summary>Résout le nom de l'emote backflip via la roue d'emotes officielle. Mis en cache.</summary>
        private static string ResolveBackflipEmoteName()
        {
            // Same lookup order as play-dead: the exact default backflip anim, then "backflip" in
            // the anim or "back flip" or "backflip" in the emote name. Only a wheel match is
            // cached.
            if (!string.IsNullOrEmpty(_cachedBackflipEmoteName)) return _cachedBackflipEmoteName;

            EmoteWheel wheel = UnityEngine.Object.FindAnyObjectByType<EmoteWheel>(FindObjectsInactive.Include);
            if (wheel != null && wheel.data != null && wheel.data.Length > 0)
            {
                var backflipOption = wheel.data.FirstOrDefault(d => d != null && !string.IsNullOrEmpty(d.anim) && 
                                        string.Equals(d.anim, DEFAULT_BACKFLIP_EMOTE_ANIM, StringComparison.OrdinalIgnoreCase));
                
                if (backflipOption == null)
                {
                    backflipOption = wheel.data.FirstOrDefault(d => d != null && !string.IsNullOrEmpty(d.anim) && 
                                        (d.anim.IndexOf("backflip", StringComparison.OrdinalIgnoreCase) >= 0 || 
                                         (!string.IsNullOrEmpty(d.emoteName) && (d.emoteName.IndexOf("back flip", StringComparison.OrdinalIgnoreCase) >= 0 || d.emoteName.IndexOf("backflip", StringComparison.OrdinalIgnoreCase) >= 0))));
                }

                if (backflipOption != null && !string.IsNullOrEmpty(backflipOption.anim))
                {
                    _cachedBackflipEmoteName = backflipOption.anim;
                    return _cachedBackflipEmoteName;
                }
            }

            return DEFAULT_BACKFLIP_EMOTE_ANIM;
        }

        /// <summary>Demande l'emote backflip locale.</summary>
        private static void TriggerBackflipEmote(Character localChar)
        {
            try
            {
                if (localChar?.refs?.animations != null)
                {
                    // Yamakasi resolves and plays only when the character has an animations
                    // component. The timer has already been reset either way.
                    string emoteName = ResolveBackflipEmoteName();
                    PlayEmoteMethod?.Invoke(localChar.refs.animations, new object[] { emoteName });
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Erreur Yamakasi BackFlip emote : {ex.Message}");
            }
        }

        private static string ResolveDanceEmoteName()
        {
            // The dance lookup prefers the wheel entry named exactly "Dance", then the default
            // anim, then any anim or name containing "dance".
            if (!string.IsNullOrEmpty(_cachedDanceEmoteName)) return _cachedDanceEmoteName;

            // Cherche l'EmoteWheel actif pour récupérer l'anim exacte du Dance
            EmoteWheel wheel = UnityEngine.Object.FindAnyObjectByType<EmoteWheel>(FindObjectsInactive.Include);
            if (wheel != null && wheel.data != null && wheel.data.Length > 0)
            {
                var danceOption = wheel.data.FirstOrDefault(d => d != null && !string.IsNullOrEmpty(d.anim) && 
                                    string.Equals(d.emoteName, "Dance", StringComparison.OrdinalIgnoreCase));
                
                if (danceOption == null)
                {
                    danceOption = wheel.data.FirstOrDefault(d => d != null && !string.IsNullOrEmpty(d.anim) && 
                                    string.Equals(d.anim, DEFAULT_DANCE_EMOTE_ANIM, StringComparison.OrdinalIgnoreCase));
                }

                if (danceOption == null)
                {
                    danceOption = wheel.data.FirstOrDefault(d => d != null && !string.IsNullOrEmpty(d.anim) && 
                                    (d.anim.IndexOf("dance", StringComparison.OrdinalIgnoreCase) >= 0 || 
                                     (!string.IsNullOrEmpty(d.emoteName) && d.emoteName.IndexOf("dance", StringComparison.OrdinalIgnoreCase) >= 0)));
                }

                if (danceOption != null && !string.IsNullOrEmpty(danceOption.anim))
                {
                    _cachedDanceEmoteName = danceOption.anim;
                    return _cachedDanceEmoteName;
                }
            }

            return DEFAULT_DANCE_EMOTE_ANIM;
        }

        /// <summary>Demande l'emote dance locale (Macarena).</summary>
        private static void PlayDanceEmote(CharacterAnimations animations)
        {
            try
            {
                string emoteName = ResolveDanceEmoteName();
                PlayEmoteMethod?.Invoke(animations, new object[] { emoteName });
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Erreur Macarena Dance emote : {ex.Message}");
            }
        }

        /// <summary>Force l'utilisation d'un Item comestible détenu comme si le joueur avait cliqué sur la touche.</summary>
        private static void ForceConsumeItem(Item item)
        {
            try
            {
                // Skipped while the item is already in primary use or consuming, so the 0.8 s
                // auto-consume cooldown cannot stack uses.
                if (!item.isUsingPrimary && !item.consuming)
                {
                    item.StartUsePrimary();
                    // FinishCastPrimary is invoked in the same call as StartUsePrimary, by
                    // reflection.
                    FinishCastPrimaryMethod?.Invoke(item, null);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Erreur consommation forcée : {ex.Message}");
            }
        }

        /// <summary>Vérifie si un item est un sac à dos interdit (Backpack ou SpecialBackpack).</summary>
        public static bool IsForbiddenBackpack(Item item)
        {
            Backpack bp = item as Backpack;
            if (bp != null)
            {
                // Only the Backpack and SpecialBackpack types are forbidden. Other Backpack
                // subtypes and non-backpack items pass.
                return bp.backpackType == BackpackSlot.BackpackType.Backpack ||
                       bp.backpackType == BackpackSlot.BackpackType.SpecialBackpack;
            }
            return false;
        }

        /// <summary>Détecte qu'un objet vient d'être utilisé localement (StartUsePrimary POST sur le joueur, voir GameLoopPatch).</summary>
        public static void OnLocalUsedItemPrimary(Item item)
        {
            if (item == null || !IsInActiveRun) return;

            // Using the item sets the timer back to the full 15 s rather than adding to it.
            if (HasChallenge("main_fardeau_sacre") && IsBingBongItem(item))
            {
                _bingBongSpeedBoostTimer = ITEM_USE_SPEED_BOOST_DURATION;
            }

            if (HasChallenge("main_barde") && IsBugleItem(item))
            {
                _bugleSpeedBoostTimer = ITEM_USE_SPEED_BOOST_DURATION;
            }
        }

        /// <summary>Scanne les sacs à portée et vole automatiquement un objet pour le Pickpocket (gen_pickpocket).</summary>
        private static void TryAutoPickpocketNearbyBackpack(Character localChar)
        {
            if (localChar == null || localChar.data == null || Player.localPlayer == null) return;

            float now = Time.time;
            // Attempts are throttled by the next-attempt time set on each scan, Interact, denial
            // or exception.
            if (now < _pickpocketAutoAttemptNextTime) return;

            // A pending pickup older than its 2 s window is dropped here, so a lost confirmation
            // cannot block stealing for good.
            if (_awaitingBackpackItemPickup && now > _pendingBackpackPickupExpiresAt)
            {
                _awaitingBackpackItemPickup = false;
                _pendingPickpocketItemInstanceId = 0;
                _pendingBackpackPickupExpiresAt = 0f;
            }

            if (_awaitingBackpackItemPickup) return;
            // No steal while climbing, using the backpack wheel, or within 0.3 s of equipping a
            // slot.
            if (localChar.data.isClimbingAnything || localChar.data.usingBackpackWheel) return;
            if (localChar.refs?.items != null && now < localChar.refs.items.lastEquippedSlotTime + 0.3f) return;

            // The 0.2 s spacing is set before scanning, so even a scan that finds nothing waits
            // before the next.
            _pickpocketAutoAttemptNextTime = now + PICKPOCKET_SCAN_INTERVAL;

            float bestDist = float.MaxValue;
            List<Item> bestCandidates = null;

            Vector3 startPos = localChar.Center;

            if (Character.AllCharacters != null)
            {
                foreach (var c in Character.AllCharacters)
                {
                    if (c == null || c == localChar || c.isBot) continue;
                    if (IsCharacterDeadOrDown(c)) continue;

                    try
                    {
                        BackpackSlot bpSlot = c.player?.GetBackpackSlot();
                        if (bpSlot == null || bpSlot.IsEmpty()) continue;

                        // Worn backpacks are measured from the backpack transform when it exists,
                        // otherwise from the wearer's Center.
                        Vector3 refPos = c.refs?.backpackTransform != null
                            ? c.refs.backpackTransform.position
                            : c.Center;
                        float d = Vector3.Distance(startPos, refPos);

                        // The range test is inclusive at 2 units. A tie with the current best is
                        // skipped, so the first backpack found wins.
                        if (d > PICKPOCKET_AUTO_STEAL_RANGE || d >= bestDist) continue;

                        // Exceptions while reading another player's backpack are swallowed per
                        // character, so one broken backpack does not stop the scan.
                        BackpackReference bpRef = BackpackReference.GetFromEquippedBackpack(c);
                        List<Item> stealable = CollectStealableBackpackItems(bpRef);
                        if (stealable != null && stealable.Count > 0)
                        {
                            bestDist = d;
                            bestCandidates = stealable;
                        }
                    }
                    catch { }
                }
            }

            if (Item.ALL_ITEMS != null)
            {
                for (int i = 0; i < Item.ALL_ITEMS.Count; i++)
                {
                    Item item = Item.ALL_ITEMS[i];
                    // Ground backpacks are considered as well, but only active ones lying on the
                    // ground whose interaction is not blocked. They compete on distance with the
                    // worn ones.
                    if (item is not Backpack backpack || backpack == null) continue;
                    if (!backpack.gameObject.activeInHierarchy) continue;
                    if (backpack.itemState != ItemState.Ground) continue;
                    if (backpack.blockInteraction) continue;

                    try
                    {
                        float d = Vector3.Distance(startPos, backpack.transform.position);

                        if (d > PICKPOCKET_AUTO_STEAL_RANGE || d >= bestDist) continue;

                        BackpackReference bpRef = BackpackReference.GetFromBackpackItem(backpack);
                        List<Item> stealable = CollectStealableBackpackItems(bpRef);
                        if (stealable != null && stealable.Count > 0)
                        {
                            bestDist = d;
                            bestCandidates = stealable;
                        }
                    }
                    catch { }
                }
            }

            // Only the closest backpack with at least one stealable item is used, and one of its
            // items is picked at random.
            if (bestCandidates == null || bestCandidates.Count == 0) return;

            // On prend un objet au hasard dans ce sac si plusieurs sont disponibles
            Item target = bestCandidates[UnityEngine.Random.Range(0, bestCandidates.Count)];
            if (target == null) return;

            try
            {
                // The 1 s spacing is set before Interact. OnLocalBackpackItemInteractStarted,
                // reached through the pickup, then records the pending item with its 2 s window.
                _pickpocketAutoAttemptNextTime = now + 1f;
                target.Interact(localChar);
            }
            catch (Exception ex)
            {
                // If Interact throws, the pending state is cleared and the next attempt waits 0.5
                // s.
                _awaitingBackpackItemPickup = false;
                _pendingPickpocketItemInstanceId = 0;
                _pendingBackpackPickupExpiresAt = 0f;
                _pickpocketAutoAttemptNextTime = now + 0.5f;
                Plugin.Log.LogWarning($"[Pickpocket] Erreur lors du vol automatique : {ex.Message}");
            }
        }

        private static List<Item> CollectStealableBackpackItems(BackpackReference bpRef)
        {
            // Returns null, not an empty list, when nothing qualifies. Both callers check for null
            // and for zero count.
            BackpackVisuals visuals = bpRef.GetVisuals();
            BackpackData data = bpRef.GetData();

            if (visuals == null || data == null || data.itemSlots == null) return null;

            List<Item> candidates = null;

            // Slot indices are bytes to match TryGetSpawnedItem. Only slots that have a spawned
            // visual item can be stolen.
            for (byte slotIndex = 0; slotIndex < data.itemSlots.Length; slotIndex++)
            {
                var slot = data.itemSlots[slotIndex];
                if (slot == null || slot.IsEmpty()) continue;

                if (visuals.TryGetSpawnedItem(slotIndex, out Item spawnedItem))
                {
                    // Backpacks inside backpacks are never taken.
                    if (spawnedItem == null || spawnedItem is Backpack) continue;
                    if (!CanAutoPickpocketItem(spawnedItem)) continue;

                    if (candidates == null)
                    {
                        candidates = new List<Item>();
                    }
                    candidates.Add(spawnedItem);
                }
            }

            return candidates;
        }

        private static bool CanAutoPickpocketItem(Item item)
        {
            // An item must be active, interactable and still in the backpack before any challenge
            // filter is applied.
            if (item == null || !item.gameObject.activeInHierarchy) return false;
            if (item.blockInteraction) return false;
            if (item.itemState != ItemState.InBackpack) return false;

            // The host blacklist is applied first. Mal au dos then refuses backpacks, and
            // Anorexique refuses food or drink.
            if (CursedItemAndEffectHelper.IsItemInBlacklist(item, ActivePickpocketItemBlacklist)) return false;

            // Mal au dos : Exclusion stricte de vol et ramassage
            if (HasChallenge("main_mal_au_dos") && IsForbiddenBackpack(item)) return false;

            // Anorexique : Exclusion de l'alimentaire
            if (HasChallenge("food_anorexique") && FoodItemHelper.IsFoodOrDrink(item)) return false;

            // An item that would not fit in the local inventory is skipped, so a steal never
            // starts without room.
            if (Player.localPlayer == null || !Player.localPlayer.HasEmptySlot(item.itemID)) return false;

            return true;
        }

        // --- Helpers de détection d'items challenge ---

        public static bool IsBingBongItem(Item item)
        {
            if (item == null) return false;
            // Items that SakuraSanctuaryCompat recognizes are excluded from every challenge item
            // test here, before any tag or name check.
            if (SakuraSanctuaryCompat.TryGetSakuraItemId(item, out _)) return false;
            // The Rock or Idol tag is enough. Otherwise the names are searched for the given
            // keywords.
            return (item.itemTags & ItemTags.Rock) != 0 || (item.itemTags & ItemTags.Idol) != 0 || ItemNameContains(item, "bing", "bong", "idol");
        }

        public static bool IsBugleItem(Item item)
        {
            if (item == null) return false;
            if (SakuraSanctuaryCompat.TryGetSakuraItemId(item, out _)) return false;
            // Matching is by name substring only. Any name containing one of these words, in any
            // case, counts.
            return ItemNameContains(item, "bugle", "horn", "clairon", "trumpet");
        }

        public static bool IsFrogItem(Item item)
        {
            if (item == null) return false;
            // A FrogTongue component on the item or any child identifies it first. Then the
            // cleaned object name or the trimmed UI name must equal "Frog".
            if (item.GetComponent<FrogTongue>() != null || item.GetComponentInChildren<FrogTongue>() != null)
            {
                return true;
            }

            string cleaned = CursedItemAndEffectHelper.CleanItemKey(item.name);
            if (string.Equals(cleaned, "Frog", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            
            if (item.UIData != null && !string.IsNullOrWhiteSpace(item.UIData.itemName))
            {
                string uiName = item.UIData.itemName.Trim();
                if (string.Equals(uiName, "Frog", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool HasFrogWaterSpeedBoost(Character c, CharacterMovement movement)
        {
            // Only the local character holding a frog under Bactrachophilie can get the boost.
            if (c == null || !c.IsLocal || c.data == null)
            {
                return false;
            }

            if (!HasChallenge("main_bactrachophilie"))
            {
                return false;
            }

            if (!IsFrogItem(c.data.currentItem))
            {
                return false;
            }

            // Being in water is enough. Otherwise a water movement modifier below 0.999, read by
            // reflection, also counts.
            if (c.data.inWater > 0f)
            {
                return true;
            }

            if (movement != null && WaterMovementModifierField != null)
            {
                object waterModifier = WaterMovementModifierField.GetValue(movement);
                if (waterModifier is float f && f < 0.999f)
                {
                    return true;
                }
            }

            return false;
        }

        public static bool IsUltimateItem(Item item)
        {
            if (item == null) return false;
            if (SakuraSanctuaryCompat.TryGetSakuraItemId(item, out _)) return false;
            // Frisbee-like names count first, then an exact cleaned "Item_Coconut" or "Coconut".
            if (ItemNameContains(item, "frisbee", "flying disc", "flying_disc", "flyingdisc")) return true;

            string cleaned = CursedItemAndEffectHelper.CleanItemKey(item.name);
            if (cleaned.Equals("Item_Coconut", StringComparison.OrdinalIgnoreCase) || cleaned.Equals("Coconut", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Any other coconut name counts unless it also contains one of the exclusion words.
            // Example: a name containing "half" is rejected.
            if (ItemNameContains(item, "coconut", "noix de coco"))
            {
                if (!ItemNameContains(item, "half", "moitié", "meat", "shell", "crab"))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool PlayerHasBingBong()
        {
            return PlayerHasItemMatching(IsBingBongItem);
        }

        private static bool PlayerHasBugle()
        {
            return PlayerHasItemMatching(IsBugleItem);
        }

        private static bool PlayerHasUltimateItem()
        {
            return PlayerHasItemMatching(IsUltimateItem);
        }

        public static bool PlayerHasItemMatching(Func<Item, bool> predicate)
        {
            // Vérifie la main
            Character localChar = Character.localCharacter;
            // The item in hand is checked first, then each filled inventory slot through its
            // prefab. The temporary slot and backpack contents are not searched.
            if (localChar?.data?.currentItem != null && predicate(localChar.data.currentItem))
            {
                return true;
            }

            // Vérifie l'inventaire
            if (Player.localPlayer?.itemSlots != null)
            {
                foreach (var slot in Player.localPlayer.itemSlots)
                {
                    if (slot != null && !slot.IsEmpty() && slot.prefab != null)
                    {
                        if (predicate(slot.prefab))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        public static bool ItemNameContains(Component comp, params string[] keywords)
        {
            if (comp == null) return false;
            // Three names are searched: the object name, the UI item name, and the name from
            // GetItemName. A missing name becomes empty, so a keyword is never found in it.
            string objectName = comp.name ?? "";
            string uiName = "";
            string itemName = "";

            if (comp is Item item)
            {
                if (item.UIData != null)
                {
                    uiName = item.UIData.itemName ?? "";
                }
                // An exception from GetItemName leaves that name empty, and the other two are
                // still searched.
                try
                {
                    itemName = item.GetItemName(item.data) ?? "";
                }
                catch { }
            }

            foreach (var keyword in keywords)
            {
                // Case-insensitive substring test. One keyword found in any of the three names is
                // enough.
                if (objectName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    uiName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    itemName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Met à jour l'état "Terminé" côté client du défi Règle Zéro dès que la cible meurt.</summary>
        private static void UpdateRegleZeroCompletionState()
        {
            // 1. Vérifier mon propre défi
            for (int i = 0; i < LocalActiveChallenges.Count; i++)
            {
                // Local entries are marked completed as soon as their target character is found
                // dead. A target that cannot be found leaves the entry open.
                AssignedChallenge ac = LocalActiveChallenges[i];
                if (ac != null && !ac.IsCancelled && !ac.IsCompleted && ac.ChallengeId == "gen_regle_zero")
                {
                    if (ac.TargetPlayerActorNumber > 0)
                    {
                        Character targetChar = FindCharacterByActorNumber(ac.TargetPlayerActorNumber);
                        if (targetChar != null && targetChar.data != null && targetChar.data.dead)
                        {
                            ac.IsCompleted = true;
                        }
                    }
                }
            }

            // 2. Vérifier les défis des autres joueurs dans le cache dictionnaire global pour l'affichage dès la mort de leur cible
            foreach (var kvp in AllPlayerAssignments)
            {
                // Every actor's entries get the same check. The local actor's stored list holds
                // the same entry objects, which the IsCompleted test then skips.
                var challenges = kvp.Value;
                if (challenges != null)
                {
                    for (int i = 0; i < challenges.Count; i++)
                    {
                        AssignedChallenge ac = challenges[i];
                        if (ac != null && !ac.IsCancelled && !ac.IsCompleted && ac.ChallengeId == "gen_regle_zero")
                        {
                            if (ac.TargetPlayerActorNumber > 0)
                            {
                                Character targetChar = FindCharacterByActorNumber(ac.TargetPlayerActorNumber);
                                if (targetChar != null && targetChar.data != null && targetChar.data.dead)
                                {
                                    ac.IsCompleted = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        private static bool CanReceiveRegleZeroRewardInHand(Character localChar)
        {
            // A reward goes in hand only while standing, not climbing, not in the backpack wheel,
            // not falling, and at least 0.35 s after the last equip.
            if (localChar == null || localChar.data == null || localChar.refs?.items == null || Player.localPlayer == null) return false;

            if (IsCharacterDeadOrDown(localChar)) return false;
            if (localChar.data.isClimbingAnything || localChar.data.usingBackpackWheel || localChar.data.fallSeconds > 0f) return false;

            // Évite de spawn si le jeu vient de concrétiser un équipement réseau
            if (Time.time < localChar.refs.items.lastEquippedSlotTime + 0.35f) return false;

            // Slots libres (Sac percé : dernier slot exclu)
            bool hasFreeItemSlot = false;
            var itemSlots = Player.localPlayer.itemSlots;
            if (itemSlots != null)
            {
                // Under Sac percé the last slot is ignored. Example: with 4 slots, only indices 0
                // to 2 count as free space.
                int maxSlots = HasChallenge("main_sac_perce") && itemSlots.Length > 1
                    ? itemSlots.Length - 1
                    : itemSlots.Length;
                for (int i = 0; i < maxSlots; i++)
                {
                    if (itemSlots[i] != null && itemSlots[i].IsEmpty())
                    {
                        hasFreeItemSlot = true;
                        break;
                    }
                }
            }

            // Emplacement temporaire libre
            bool hasFreeTempSlot = Player.localPlayer.tempFullSlot != null && Player.localPlayer.tempFullSlot.IsEmpty();

            // An empty temporary slot is enough even when every inventory slot is full.
            return hasFreeItemSlot || hasFreeTempSlot;
        }

        /// <summary>Spawne l'objet récompense dans la main locale (chemin sûr, pas ItemSlot.LoadDataFromString).</summary>
        private static void SpawnRandomRegleZeroReward(Character localChar)
        {
            // Without the items component or the reflection handle, the reward is logged as
            // unavailable. It was already marked claimed in Update.
            if (localChar == null || localChar.refs?.items == null || SpawnItemInHandMethod == null)
            {
                Plugin.Log.LogWarning("[On oublie la règle zéro] Impossible de faire apparaître l'objet récompense (CharacterItems indisponible).");
                return;
            }

            try
            {
                // Each of the five pool entries is equally likely. Its display name and aliases
                // are resolved to a prefab name and then cleaned.
                var entry = RegleZeroRewardPool[UnityEngine.Random.Range(0, RegleZeroRewardPool.Length)];
                string resolved = CursedItemAndEffectHelper.ResolveItemPrefabName(entry.Display, entry.Aliases);
                string prefabName = CursedItemAndEffectHelper.CleanItemKey(resolved);

                // Autorise brièvement le ramassage malgré Anorexique
                _bypassAnorexiqueInteractUntil = Time.time + 1.5f;
                // The Anorexique bypass window opens before the spawn so the new item can enter
                // the hand within 1.5 s.
                SpawnItemInHandMethod.Invoke(localChar.refs.items, new object[] { prefabName });

                Plugin.Log.LogInfo($"[On oublie la règle zéro] Défi validé ! Objet généré en main : {prefabName}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[On oublie la règle zéro] Erreur lors du spawn de l'objet : {ex.Message}");
            }
        }

        private static Character FindCharacterByActorNumber(int actorNumber)
        {
            if (Character.AllCharacters == null) return null;
            // Returns the first character whose Photon view owner has this actor number, or null
            // if none does. Characters without a view or owner are skipped.
            foreach (var c in Character.AllCharacters)
            {
                var view = c?.refs?.view ?? c?.data?.photonView;
                if (view != null && view.Owner != null && view.Owner.ActorNumber == actorNumber)
                {
                    return c;
                }
            }
            return null;
        }
    }
}
