/*
 * Enforces the challenges that ActiveChallengeTracker holds by patching the game's run lifecycle,
 * campfires, camera, movement, input, items, ropes, afflictions, stamina, loot rolls and GUI. The
 * patches query the tracker for the local player's active challenges, and several feed it events
 * or notify NetworkSyncManager. Most patches act only for the local character: a postfix rewrites
 * the result, or a prefix returns false to skip the game method. Prefix/postfix pairs pass a saved
 * value through Harmony's __state, either to undo a temporary change (slot array, hunger rate,
 * loot pool) or to measure a before/after delta (injury, stamina). Static depth counters mark when
 * execution is inside certain game calls, so nested patches can tell those changes from player
 * actions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using HarmonyLib;
using UnityEngine;
using PeakChallengeMod.Managers;

namespace PeakChallengeMod.Patches
{
    /// <summary>
    /// The class-level HarmonyPatch attribute lets the per-method attributes below each name their
    /// own target type and method. Private game members are reached through the FieldInfo and
    /// MethodInfo handles declared throughout the class, and their uses are guarded against null.
    /// </summary>
    [HarmonyPatch]
    public static class ChallengeHarmonyPatches
    {
        /// <summary>
        /// Target share of the Scoutmaster's Bugle in a boosted loot roll, where 0.08 means 8 %.
        /// LootData_ValidateSpawnPoolDictionary_Postfix converts it into an integer weight relative
        /// to the other valid weights.
        /// </summary>
        private const float SCOUTMASTER_BUGLE_BOOST_TARGET_CHANCE = 0.08f;

        // --- IDENTIFICATION DU DÉBUT D'UNE PARTIE ---
        [HarmonyPatch(typeof(RunManager), "StartRun")]
        [HarmonyPostfix]
        public static void RunManager_StartRun_Postfix(RunManager __instance)
        {
            // The lit-campfire set is emptied on every StartRun call, even when the tracker is not
            // reset below, so campfire counting restarts with each call.
            LitCampfireInstanceIds.Clear();
            // A null instance maps to -1, which is also the value EndGame resets to. So a null
            // manager right after EndGame does not count as a new run.
            int instanceId = __instance != null ? __instance.GetInstanceID() : -1;

            // OnNewRunStarted fires only when the RunManager object changes. Repeated StartRun
            // calls on the same manager keep the tracker's state. Resetting the id to -1 in the
            // EndGame patches makes the next StartRun count as new, even on the same manager.
            if (instanceId != _lastRunManagerInstanceId)
            {
                _lastRunManagerInstanceId = instanceId;
                ActiveChallengeTracker.OnNewRunStarted();
            }
        }

        /// <summary>
        /// This handler runs on every client that runs RunManager.EndGame. Only the broadcast
        /// reaches the other players, and whether it is sent is decided inside NetworkSyncManager.
        /// </summary>
        [HarmonyPatch(typeof(RunManager), "EndGame")]
        [HarmonyPostfix]
        public static void RunManager_EndGame_Postfix()
        {
            LitCampfireInstanceIds.Clear();
            _lastRunManagerInstanceId = -1;
            // Demande au seul serveur d'envoyer le vidage RPC à tous les joueurs.
            NetworkSyncManager.BroadcastClearAllChallenges();
        }

        /// <summary>
        /// Clears local state directly through ActiveChallengeTracker.ClearAllChallenges instead of
        /// NetworkSyncManager, so this path never sends another network message.
        /// </summary>
        [HarmonyPatch(typeof(Character), "EndGame")]
        [HarmonyPostfix]
        public static void Character_EndGame_Postfix()
        {
            // Fallback local si le RPC précédent ne passe pas : nettoie sans re-broadcast.
            LitCampfireInstanceIds.Clear();
            // Resetting here as well as in the RunManager patch means that whichever EndGame runs
            // first, the next StartRun is treated as a fresh run.
            _lastRunManagerInstanceId = -1;
            ActiveChallengeTracker.ClearAllChallenges();
        }

        // --- TRACKING DES FEUX DE CAMP ---
        // Compte les feux ALLUMÉS de la run courante.
        private static readonly HashSet<int> LitCampfireInstanceIds = new HashSet<int>();
        /// <summary>
        /// Resolved once by reflection. If the game type has no forceLit field, this is null and
        /// the forceLit check in the Light_Rpc postfix is skipped.
        /// </summary>
        private static readonly FieldInfo CampfireForceLitField = AccessTools.Field(typeof(Campfire), "forceLit");

        // Vivant tant que la même RunManager dure. On la purge seulement quand une nouvelle run réelle démarre.
        private static int _lastRunManagerInstanceId = -1;

        /// <summary>
        /// Counts a campfire once per run, and only when the local game is really in a run. Every
        /// filter below returns early without touching the set, so a campfire rejected now can
        /// still be counted by a later call. The postfix runs for every Light_Rpc received, so it
        /// also runs for campfires lit by other players.
        /// </summary>
        [HarmonyPatch(typeof(Campfire), "Light_Rpc")]
        [HarmonyPostfix]
        public static void Campfire_Light_Rpc_Postfix(Campfire __instance, bool updateSegment, float burningFor)
        {
            // Any exception is logged rather than rethrown, so a failure here cannot stop the
            // game's own Light_Rpc handling from completing.
            try
            {
                if (__instance == null) return;
                // Calls with updateSegment false are ignored entirely and never reach the set or
                // the network refresh.
                if (!updateSegment) return;

                // Vanilla Campfire porte son propre champ forceLit pour l'allumage programmé.
                if (CampfireForceLitField != null && CampfireForceLitField.GetValue(__instance) is bool forceLit && forceLit)
                {
                    return;
                }

                // Unity instance IDs are unique per object within a session. The set therefore
                // de-duplicates repeated Light_Rpc calls for the same campfire until the next
                // StartRun or EndGame clears it.
                int campfireId = __instance.GetInstanceID();
                // A duplicate call returns here, before the airport and loading checks, so an
                // already counted campfire never triggers a second network refresh.
                if (LitCampfireInstanceIds.Contains(campfireId)) return;

                // Only the local character's state is checked, regardless of who lit the fire,
                // because every client keeps its own set.
                Character localCharacter = Character.localCharacter;
                if (localCharacter != null && localCharacter.inAirport)
                {
                    // Feux de démarrage scriptés de l'aérodrome : jamais un choix joueur.
                    return;
                }

                // Pendant un chargement de scène ou avant l'entrée en partie,
                // ce callback vanilla ne doit pas entrer dans le tracker.
                if (LoadingScreenHandler.loading || (localCharacter != null && localCharacter.data != null && localCharacter.data.passedOutOnTheBeach > 0f) || !ActiveChallengeTracker.IsInActiveRun)
                {
                    // passedOutOnTheBeach above zero and IsInActiveRun being false both mean the
                    // run has not really started. A campfire rejected here is not added, so it
                    // could still be counted if Light_Rpc runs for it again later.
                    return;
                }

                // The id is added before broadcasting, so if the broadcast throws, the campfire
                // still counts and the catch only logs the failure.
                LitCampfireInstanceIds.Add(campfireId);

                // Refresh réseau piloté uniquement depuis ce vrai patch d'allumage.
                // Hors room (tests solo), on reste local.
                if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
                {
                    // When not in a Photon room, the refresh is still requested; what it does
                    // offline is up to NetworkSyncManager. In a room, only the master client asks,
                    // so each campfire triggers at most one refresh request from one machine.
                    NetworkSyncManager.BroadcastCampfireRefreshChallenges();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Erreur Campfire_Light_Rpc_Postfix : " + ex.Message);
            }
        }

        // --- VERTIGE ---
        // Micro tremblements via les angles d'Euler de la caméra (additif à la tech existante)
        // + oscillation FOV très douce.
        [HarmonyPatch(typeof(MainCameraMovement), "LateUpdate")]
        [HarmonyPostfix]
        public static void MainCameraMovement_LateUpdate_Postfix(MainCameraMovement __instance)
        {
            // VertigeIntensity is read every frame. At or below 0.001 nothing is applied, so the
            // camera is left exactly as the game set it.
            float intensity = ActiveChallengeTracker.VertigeIntensity;
            if (intensity <= 0.001f || __instance == null) return;

            float t = Time.time;
            // Perlin noise returns roughly 0 to 1. Subtracting 0.5 and doubling centres it on
            // zero, so at intensity 1 pitch and yaw stay within about ±4.1 degrees, and at
            // intensity 0.5 within about ±2.05.
            float pitch = (Mathf.PerlinNoise(t * 9f, 1.3f) - 0.5f) * 2f * (4.1f * intensity);
            // The seeds are swapped compared with pitch (constant x, moving y), so yaw follows a
            // different noise track and does not move in step with pitch.
            float yaw = (Mathf.PerlinNoise(2.7f, t * 9f) - 0.5f) * 2f * (4.1f * intensity);
            // Roll is a plain sine, so it sways regularly rather than jittering. At intensity 1 it
            // swings ±5.6 degrees at 11 radians per second.
            float roll = Mathf.Sin(t * 11f) * (5.6f * intensity);
            // Running in LateUpdate after the game's own camera code means the rotation is added
            // on top of that frame's orientation rather than being overwritten by it.
            __instance.transform.Rotate(pitch, yaw, roll);

            if (Camera.main != null)
            {
                // Adds a sine offset of up to ±4.5 × intensity degrees to whatever field of view
                // the camera has at this point in the frame.
                Camera.main.fieldOfView += Mathf.Sin(t * 14f) * (4.5f * intensity);
            }
        }

        /// <summary>
        /// While vertigo is active, forces the fall post-process volume on and raises its weight to
        /// at least 0.9 × intensity. For example, intensity 0.5 gives a weight of 0.45. Mathf.Max
        /// keeps any stronger weight the game already applied.
        /// </summary>
        [HarmonyPatch(typeof(FallPost), "Update")]
        [HarmonyPostfix]
        public static void FallPost_Update_Postfix(FallPost __instance)
        {
            float intensity = ActiveChallengeTracker.VertigeIntensity;
            if (intensity > 0.001f && __instance != null && FallPostVolField != null)
            {
                // The vol field is read as a Unity Behaviour, so only its enabled flag is toggled
                // directly. The weight goes through the separately resolved VolumeWeightField.
                if (FallPostVolField.GetValue(__instance) is Behaviour vol)
                {
                    vol.enabled = true;
                    if (VolumeWeightField != null)
                    {
                        // The direct cast assumes weight is a float. VolumeWeightField is looked
                        // up on the declared type of FallPost's vol field and is reused below for
                        // PassOutPost's volume.
                        float currentWeight = (float)VolumeWeightField.GetValue(vol);
                        VolumeWeightField.SetValue(vol, Mathf.Max(currentWeight, intensity * 0.9f));
                    }
                }
            }
        }

        /// <summary>
        /// Same as the fall volume patch, but with half the factor: at intensity 1 the pass-out
        /// volume weight is raised to at least 0.45.
        /// </summary>
        [HarmonyPatch(typeof(PassOutPost), "Update")]
        [HarmonyPostfix]
        public static void PassOutPost_Update_Postfix(PassOutPost __instance)
        {
            float intensity = ActiveChallengeTracker.VertigeIntensity;
            if (intensity > 0.001f && __instance != null && PassOutPostVolField != null)
            {
                if (PassOutPostVolField.GetValue(__instance) is Behaviour vol)
                {
                    vol.enabled = true;
                    if (VolumeWeightField != null)
                    {
                        float currentWeight = (float)VolumeWeightField.GetValue(vol);
                        VolumeWeightField.SetValue(vol, Mathf.Max(currentWeight, intensity * 0.45f));
                    }
                }
            }
        }

        // --- MALADROIT : PÉNALITÉ DE VITESSE ---
        // Seule la plus forte des pénalités (Bing-Bong, bugle, Ultimate) s'applique.
        // --- ADORATEUR DU SCOUTMASTER : VITESSE TEMPORAIRE ---
        [HarmonyPatch(typeof(CharacterMovement), "GetMovementForce")]
        [HarmonyPostfix]
        public static void CharacterMovement_GetMovementForce_Postfix(CharacterMovement __instance, ref float __result)
        {
            // Only the local character's movement force is scaled. Remote players' movement is
            // left to their own clients.
            Character character = __instance.GetComponentInParent<Character>();
            if (character == null || !character.IsLocal) return;

            // Only the largest of the three penalties applies; they never stack. Penalties of 0.3,
            // 0.5 and 0 give 0.5.
            float penaltyAmount = Mathf.Max(ActiveChallengeTracker.MissingBingBongPenalty,
                Mathf.Max(ActiveChallengeTracker.MissingBuglePenalty,
                    ActiveChallengeTracker.MissingUltimatePenalty));

            if (penaltyAmount > 0.001f)
            {
                // The multiplier is clamped to 0.2–1. A penalty of 0.5 halves the force, while a
                // penalty of 0.9 would give 0.1 but is held at 0.2, so movement never drops below
                // a fifth of normal.
                __result *= Mathf.Clamp(1f - penaltyAmount, 0.2f, 1f);
            }

            // The boosts below multiply together and are applied after the penalty. A 0.5 penalty
            // followed by the 1.15 Scoutmaster boost gives 0.575 times the game's force; with all
            // four boosts active and no penalty the factor is 1.15 × 1.05 × 1.05 × 1.10 ≈ 1.39.
            if (ActiveChallengeTracker.HasScoutmasterSpeedBoost)
            {
                __result *= 1.15f;
            }

            if (ActiveChallengeTracker.HasBingBongSpeedBoost)
            {
                __result *= 1.05f;
            }

            if (ActiveChallengeTracker.HasBugleSpeedBoost)
            {
                __result *= 1.05f;
            }

            // Unlike the other boosts, this check takes the character and movement component, so
            // the tracker can decide from their current state, for example whether the character
            // is in water.
            if (ActiveChallengeTracker.HasFrogWaterSpeedBoost(character, __instance))
            {
                __result *= 1.10f;
            }
        }

        // --- MORNE MACARENA ---
        // Oblige le personnage à danser sans pouvoir bouger, sauter ni interagir.
        [HarmonyPatch(typeof(Character), "CheckMovement")]
        [HarmonyPostfix]
        public static void Character_CheckMovement_Postfix(Character __instance, ref bool __result)
        {
            // Only turns a true result into false, and only for the local character. It never
            // grants movement the game refused.
            if (!__result || __instance == null || !__instance.IsLocal)
            {
                return;
            }

            if (ActiveChallengeTracker.IsMacarenaMovementBlocked())
            {
                __result = false;
            }
        }

        /// <summary>
        /// Jump permission is blocked the same way as movement, so a jump the game would allow is
        /// refused while the Macarena block is active.
        /// </summary>
        [HarmonyPatch(typeof(Character), "CheckJump")]
        [HarmonyPostfix]
        public static void Character_CheckJump_Postfix(Character __instance, ref bool __result)
        {
            if (!__result || __instance == null || !__instance.IsLocal)
            {
                return;
            }

            if (ActiveChallengeTracker.IsMacarenaMovementBlocked())
            {
                __result = false;
            }
        }

        /// <summary>
        /// Returning false skips the game's TryToJump entirely. The owning character is read from
        /// CharacterMovement's private character field; if that field cannot be resolved, character
        /// is null and the jump always runs.
        /// </summary>
        [HarmonyPatch(typeof(CharacterMovement), "TryToJump")]
        [HarmonyPrefix]
        public static bool CharacterMovement_TryToJump_Prefix(CharacterMovement __instance)
        {
            Character character = __instance != null ? CharacterMovementCharacterField?.GetValue(__instance) as Character : null;
            if (character != null && character.IsLocal && ActiveChallengeTracker.IsMacarenaMovementBlocked())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies the same Macarena block to the jump done through CheckForPalJump, so that route
        /// is skipped as well.
        /// </summary>
        [HarmonyPatch(typeof(CharacterMovement), "CheckForPalJump")]
        [HarmonyPrefix]
        public static bool CharacterMovement_CheckForPalJump_Prefix(CharacterMovement __instance)
        {
            Character character = __instance != null ? CharacterMovementCharacterField?.GetValue(__instance) as Character : null;
            if (character != null && character.IsLocal && ActiveChallengeTracker.IsMacarenaMovementBlocked())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs before SetMovementState and switches off the sprint and crouch toggles. This prefix
        /// returns void, so the game method always runs afterwards, but with both toggles already
        /// off.
        /// </summary>
        [HarmonyPatch(typeof(CharacterMovement), "SetMovementState")]
        [HarmonyPrefix]
        public static void CharacterMovement_SetMovementState_Prefix(CharacterMovement __instance)
        {
            Character character = __instance != null ? CharacterMovementCharacterField?.GetValue(__instance) as Character : null;
            if (character != null && character.IsLocal && ActiveChallengeTracker.IsMacarenaMovementBlocked())
            {
                CharacterMovementSprintToggleField?.SetValue(__instance, false);
                CharacterMovementCrouchToggleField?.SetValue(__instance, false);
            }
        }

        /// <summary>
        /// Works on raw input right after it is sampled. Only the CharacterInput instance belonging
        /// to Character.localCharacter is cleared, so other input objects pass through unchanged.
        /// </summary>
        [HarmonyPatch(typeof(CharacterInput), "Sample")]
        [HarmonyPostfix]
        public static void CharacterInput_Sample_Postfix(CharacterInput __instance)
        {
            if (__instance == null || !ActiveChallengeTracker.IsMacarenaMovementBlocked())
            {
                return;
            }

            Character character = Character.localCharacter;
            if (character == null || character.input != __instance)
            {
                return;
            }

            // Both the "was pressed" edge flags and the "is pressed" held flags are cleared, so
            // neither a single tap nor a held key reaches the game this frame.
            __instance.movementInput = Vector2.zero;
            __instance.jumpWasPressed = false;
            __instance.jumpIsPressed = false;
            __instance.sprintWasPressed = false;
            __instance.sprintIsPressed = false;
            __instance.sprintToggleWasPressed = false;
            __instance.sprintToggleIsPressed = false;
            __instance.crouchWasPressed = false;
            __instance.crouchIsPressed = false;
            __instance.crouchToggleWasPressed = false;
        }

        /// <summary>
        /// Zeroes all three world-space movement vectors, including the smoothed _Lerp one, so the
        /// character does not keep drifting from leftover interpolation after input is cleared.
        /// </summary>
        [HarmonyPatch(typeof(Character), "CalculateWorldMovementDir")]
        [HarmonyPostfix]
        public static void Character_CalculateWorldMovementDir_Postfix(Character __instance)
        {
            if (__instance == null || !__instance.IsLocal || __instance.data == null)
            {
                return;
            }

            if (ActiveChallengeTracker.IsMacarenaMovementBlocked())
            {
                __instance.data.worldMovementInput = Vector3.zero;
                __instance.data.worldMovementInput_Grounded = Vector3.zero;
                __instance.data.worldMovementInput_Lerp = Vector3.zero;
            }
        }

        /// <summary>
        /// While the Macarena block is active and the local character is emoting, holds the emote
        /// timer at 0.5 before the game's Update reads it. The timer therefore never grows past
        /// that value.
        /// </summary>
        [HarmonyPatch(typeof(CharacterAnimations), "Update")]
        [HarmonyPrefix]
        public static void CharacterAnimations_Update_Prefix(CharacterAnimations __instance)
        {
            if (__instance == null || !ActiveChallengeTracker.IsMacarenaMovementBlocked())
            {
                return;
            }

            Character character = CharacterAnimationsCharacterField?.GetValue(__instance) as Character;
            if (character == null || !character.IsLocal)
            {
                return;
            }

            // Emoting counts as true only when both reflected fields exist and the emoting value
            // is a true bool. That guarantees the timer field is non-null on the next line.
            bool emoting = CharacterAnimationsEmotingField != null && CharacterAnimationsSinceEmoteStartField != null && CharacterAnimationsEmotingField.GetValue(__instance) is bool isEmoting && isEmoting;
            if (emoting && CharacterAnimationsSinceEmoteStartField.GetValue(__instance) is float sinceEmoteStart && sinceEmoteStart > 0.5f)
            {
                CharacterAnimationsSinceEmoteStartField.SetValue(__instance, 0.5f);
            }
        }

        /// <summary>
        /// Covers dance emotes only. When the same looping dance is already playing on animator
        /// layer 0, it re-arms the emote bool, resets the timer to 0, keeps emoting true and skips
        /// the game's RPC handler. Any missing field, missing animator, different state or
        /// non-looping state lets the game handle the call.
        /// </summary>
        [HarmonyPatch(typeof(CharacterAnimations), "RPCA_PlayRemove")]
        [HarmonyPrefix]
        public static bool CharacterAnimations_RPCA_PlayRemove_Prefix(CharacterAnimations __instance, string emoteName)
        {
            if (__instance == null || !ActiveChallengeTracker.IsDanceEmoteName(emoteName))
            {
                return true;
            }

            if (CharacterAnimationsEmotingField == null || CharacterAnimationsSinceEmoteStartField == null || CharacterAnimationsAnEmoteField == null || CharacterAnimationsCharacterField == null)
            {
                return true;
            }

            if (CharacterAnimationsEmotingField.GetValue(__instance) is bool emoting && emoting)
            {
                // The animator is reached through the character read from CharacterAnimations,
                // with null-conditional access at each step, so a missing refs or animator returns
                // true on the next line.
                Animator animator = (CharacterAnimationsCharacterField.GetValue(__instance) as Character)?.refs?.animator;
                if (animator == null)
                {
                    return true;
                }

                AnimatorStateInfo currentState = animator.GetCurrentAnimatorStateInfo(0);
                // IsName compares the emote name against the current state on layer 0. A
                // non-looping state falls through to the game method.
                if (currentState.IsName(emoteName) && currentState.loop)
                {
                    // AN_EMOTE is expected to hold an animator parameter hash as an int. If it is
                    // any other type, the bool is not set, but the timer and emoting flag are
                    // still reset and the game method is still skipped.
                    if (CharacterAnimationsAnEmoteField.GetValue(__instance) is int animHash)
                    {
                        animator.SetBool(animHash, true);
                    }
                    CharacterAnimationsSinceEmoteStartField.SetValue(__instance, 0f);
                    CharacterAnimationsEmotingField.SetValue(__instance, true);
                    return false;
                }
            }

            return true;
        }

        // --- MAL AU DOS : bloquer le sac ---
        [HarmonyPatch(typeof(Backpack), "Wear")]
        [HarmonyPrefix]
        public static bool Backpack_Wear_Prefix(Backpack __instance, Character interactor)
        {
            // Remote interactors always pass through, so this block only stops the local player.
            if (interactor == null || !interactor.IsLocal)
            {
                return true;
            }

            // Both conditions must hold: a character with main_mal_au_dos can still wear any
            // backpack that IsForbiddenBackpack does not flag.
            if (ActiveChallengeTracker.HasChallenge("main_mal_au_dos") && ActiveChallengeTracker.IsForbiddenBackpack(__instance))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Interact is patched as well as Wear with the same test, so neither route lets the local
        /// player take a forbidden backpack.
        /// </summary>
        [HarmonyPatch(typeof(Backpack), "Interact")]
        [HarmonyPrefix]
        public static bool Backpack_Interact_Prefix(Backpack __instance, Character interactor)
        {
            if (interactor == null || !interactor.IsLocal)
            {
                return true;
            }

            if (ActiveChallengeTracker.HasChallenge("main_mal_au_dos") && ActiveChallengeTracker.IsForbiddenBackpack(__instance))
            {
                return false;
            }

            return true;
        }

        // --- SÉLECTIONS D'OBJETS ---
        [HarmonyPatch(typeof(CharacterItems), "OnPickupAccepted")]
        [HarmonyPostfix]
        public static void CharacterItems_OnPickupAccepted_Postfix(CharacterItems __instance)
        {
            // The local check uses the owning Character found in the parent hierarchy. A
            // CharacterItems with no Character parent is ignored.
            Character character = __instance != null ? __instance.GetComponentInParent<Character>() : null;
            if (character != null && character.IsLocal)
            {
                ActiveChallengeTracker.OnLocalPickupAccepted();
            }
        }

        /// <summary>
        /// Unlike the accepted-pickup patch, this postfix has no local check; every DenyPickupRPC
        /// received is passed to the tracker with the item.
        /// </summary>
        [HarmonyPatch(typeof(Item), "DenyPickupRPC")]
        [HarmonyPostfix]
        public static void Item_DenyPickupRPC_Postfix(Item __instance)
        {
            if (__instance != null)
            {
                ActiveChallengeTracker.OnLocalPickupDenied(__instance);
            }
        }


        // --- SAC PERCÉ : conserver le slot caché ---
        // Ne pas avoir l'image n'est pas suffisant : le jeu garde itemSlots à 5, donc le slot 5
        // peut encore être détecté comme vide. On masque donc physiquement le 5e slot pendant les
        // recherches internes puis on restaure le vrai tableau derrière les opérations d'ajout.
        private static bool PlayerHasSacPerce(Player player)
        {
            if (player == null)
            {
                return false;
            }

            if (player == Player.localPlayer)
            {
                return ActiveChallengeTracker.HasChallenge("main_sac_perce");
            }

            return player.character != null && ActiveChallengeTracker.CharacterHasChallenge(player.character, "main_sac_perce");
        }

        /// <summary>
        /// Hides the last inventory slot while HasEmptySlot runs by swapping in a copy one element
        /// shorter. With five slots, the game only searches indices 0–3. The full array goes into
        /// __state so the postfix can put it back; a single slot is never shortened to nothing.
        /// </summary>
        [HarmonyPatch(typeof(Player), "HasEmptySlot")]
        [HarmonyPrefix]
        public static void Player_HasEmptySlot_Prefix(Player __instance, out ItemSlot[] __state)
        {
            __state = null;
            if (__instance != null && __instance.itemSlots != null && __instance.itemSlots.Length > 1 && PlayerHasSacPerce(__instance))
            {
                // This keeps the real array object, not a copy, so the postfix restores exactly
                // the instance the rest of the game holds.
                __state = __instance.itemSlots;
                int newLength = __state.Length - 1;
                ItemSlot[] shortenedSlots = new ItemSlot[newLength];
                Array.Copy(__state, shortenedSlots, newLength);
                __instance.itemSlots = shortenedSlots;
            }
        }

        /// <summary>
        /// Restores the array saved by the prefix. __state is null whenever the prefix made no
        /// change, so non-challenge players are left untouched.
        /// </summary>
        [HarmonyPatch(typeof(Player), "HasEmptySlot")]
        [HarmonyPostfix]
        public static void Player_HasEmptySlot_Postfix(Player __instance, ItemSlot[] __state)
        {
            if (__state != null && __instance != null)
            {
                __instance.itemSlots = __state;
            }
        }

        // La méthode locale AddToSlot(slot) de Player.AddItem() peut elle aussi viser le slot caché :
        // on masque le dernier slot pendant AddToSlot et on restaure ensuite les vrais slots.
        [HarmonyPatch(typeof(Player), "<AddItem>g__AddToSlot|16_0")]
        [HarmonyPrefix]
        public static void Player_AddToSlot_Prefix(Player __instance, out ItemSlot[] __state)
        {
            __state = null;
            if (__instance != null && __instance.itemSlots != null && __instance.itemSlots.Length > 1 && PlayerHasSacPerce(__instance))
            {
                __state = __instance.itemSlots;
                int newLength = __state.Length - 1;
                ItemSlot[] shortenedSlots = new ItemSlot[newLength];
                Array.Copy(__state, shortenedSlots, newLength);
                __instance.itemSlots = shortenedSlots;
            }
        }

        /// <summary>
        /// The prefix's real array is put back as soon as AddToSlot returns, so the player keeps
        /// the full array between calls.
        /// </summary>
        [HarmonyPatch(typeof(Player), "<AddItem>g__AddToSlot|16_0")]
        [HarmonyPostfix]
        public static void Player_AddToSlot_Postfix(Player __instance, ItemSlot[] __state)
        {
            if (__state != null && __instance != null)
            {
                __instance.itemSlots = __state;
            }
        }

        /// <summary>
        /// Stops the local player from selecting the hidden last slot. Scrolling forward onto it
        /// redirects to the next slot (wrapping past 3 to 0), scrolling backward redirects to the
        /// slot before it, and any other request is cancelled. Only the local player with
        /// main_sac_perce is affected.
        /// </summary>
        [HarmonyPatch(typeof(CharacterItems), "EquipSlot")]
        [HarmonyPrefix]
        public static bool CharacterItems_EquipSlot_Prefix(CharacterItems __instance, ref Zorro.Core.Optionable<byte> slotID)
        {
            Character character = __instance != null ? __instance.GetComponentInParent<Character>() : null;
            Player player = character?.player;
            if (player != null && player == Player.localPlayer && player.itemSlots != null && player.itemSlots.Length > 1 && ActiveChallengeTracker.HasChallenge("main_sac_perce"))
            {
                // The hidden slot is always the last index. With four slots it is index 3; with
                // five, index 4.
                int hiddenSlotIndex = player.itemSlots.Length - 1;
                if (slotID.IsSome && slotID.Value == (byte)hiddenSlotIndex)
                {
                    if (character.input != null && character.input.selectSlotForwardWasPressed)
                    {
                        // Forward scrolling lands on the index after the hidden slot. Any value
                        // above 3 wraps to 0: with a hidden index of 3 this computes 4, which
                        // wraps to 0.
                        byte nextSlot = (byte)(hiddenSlotIndex + 1);
                        if (nextSlot > 3)
                        {
                            nextSlot = 0;
                        }
                        // The ref parameter is rewritten and true is returned, so the game's
                        // EquipSlot runs with the redirected slot instead of the hidden one.
                        slotID = Zorro.Core.Optionable<byte>.Some(nextSlot);
                        return true;
                    }
                    else if (character.input != null && character.input.selectSlotBackwardWasPressed)
                    {
                        // Backward scrolling lands on the slot just below the hidden one, for
                        // example 2 when index 3 is hidden.
                        byte prevSlot = (byte)(hiddenSlotIndex - 1);
                        slotID = Zorro.Core.Optionable<byte>.Some(prevSlot);
                        return true;
                    }
                    else
                    {
                        // A direct selection of the hidden slot is cancelled. If lastSelectedSlot
                        // already points at it, it is moved to slot 0 so later code that reuses
                        // the last selection does not return to the hidden slot.
                        if (__instance.lastSelectedSlot.IsSome && __instance.lastSelectedSlot.Value == (byte)hiddenSlotIndex)
                        {
                            __instance.lastSelectedSlot = Zorro.Core.Optionable<byte>.Some(0);
                        }
                        return false;
                    }
                }
            }

            return true;
        }

        // --- INTERDICTION DE RAMASSAGE ---
        [HarmonyPatch(typeof(Item), "Interact")]
        [HarmonyPrefix]
        public static bool Item_Interact_Prefix(Item __instance, Character interactor, out bool __state)
        {
            // __state starts false, so the postfix (which Harmony still runs when this prefix
            // skips the game method) does nothing in the blocked cases below.
            __state = false;
            if (interactor == null || !interactor.IsLocal)
            {
                return true;
            }

            // This is the same forbidden-backpack test as the Backpack patches, applied to the
            // Item.Interact route for the same item.
            if (ActiveChallengeTracker.HasChallenge("main_mal_au_dos") && ActiveChallengeTracker.IsForbiddenBackpack(__instance))
            {
                return false;
            }

            // Food and drink pickups are blocked for food_anorexique unless the tracker has raised
            // IsBypassingAnorexiquePickup, which lets a specific pickup through.
            if (ActiveChallengeTracker.HasChallenge("food_anorexique") && !ActiveChallengeTracker.IsBypassingAnorexiquePickup && FoodItemHelper.IsFoodOrDrink(__instance))
            {
                return false;
            }

            // Marks only real pulls out of a backpack: the object must be active, in the
            // InBackpack state and linked to a backpack. The tracker is told before the game moves
            // the item.
            if (__instance != null && __instance.gameObject.activeSelf && __instance.itemState == ItemState.InBackpack && __instance.backpackReference.IsSome)
            {
                __state = true;
                ActiveChallengeTracker.OnLocalBackpackItemInteractStarted(__instance);
            }

            return true;
        }

        [HarmonyPatch(typeof(Item), "Interact")]
        [HarmonyPostfix]
        public static void Item_Interact_Postfix(Item __instance, bool __state)
        {
            // Objet du sac encore actif après l'interaction : la prise n'a pas eu lieu.
            if (__state && __instance != null && __instance.gameObject.activeSelf)
            {
                ActiveChallengeTracker.OnLocalBackpackItemInteractAborted(__instance);
            }
        }

        [HarmonyPatch(typeof(Item), "CanUsePrimary")]
        [HarmonyPostfix]
        public static void Item_CanUsePrimary_Postfix(Item __instance, ref bool __result)
        {
            // Only ever narrows a true result, and only for items held by the local character, so
            // other players' items keep the game's own answer.
            if (!__result || __instance == null)
            {
                return;
            }

            Character holder = __instance.holderCharacter;
            if (holder == null || !holder.IsLocal)
            {
                return;
            }

            // CanUsePrimary and the StartUsePrimary prefix share one rule set. The first gates
            // whether use is offered; the second stops a start that reaches the game anyway.
            if (!IsPrimaryUseAllowedForLocalPlayer(__instance))
            {
                __result = false;
            }
        }

        [HarmonyPatch(typeof(Item), "StartUsePrimary")]
        [HarmonyPrefix]
        public static bool Item_StartUsePrimary_Prefix(Item __instance)
        {
            if (__instance == null)
            {
                return true;
            }

            Character holder = __instance.holderCharacter;
            if (holder == null || !holder.IsLocal)
            {
                return true;
            }

            // Returning the rule result directly means a forbidden item skips the game's
            // StartUsePrimary. The postfix below still runs, but isUsingPrimary is then false.
            return IsPrimaryUseAllowedForLocalPlayer(__instance);
        }

        [HarmonyPatch(typeof(Item), "StartUsePrimary")]
        [HarmonyPostfix]
        public static void Item_StartUsePrimary_Postfix(Item __instance)
        {
            // isUsingPrimary is read after the game method, so only a use that actually started is
            // reported. Refused or skipped starts never reach the tracker.
            if (__instance == null || !__instance.isUsingPrimary)
            {
                return;
            }

            Character holder = __instance.holderCharacter;
            if (holder == null || !holder.IsLocal)
            {
                return;
            }

            ActiveChallengeTracker.OnLocalUsedItemPrimary(__instance);
        }

        // Certains items utilisent leur « primary » via Action_AskBingBong sans passer par Item.StartUsePrimary.
        // Sans ce RunAction, utiliser directement la Bing Bong n'était pas compté sur tous les items concernés.
        [HarmonyPatch(typeof(Action_AskBingBong), "RunAction")]
        [HarmonyPostfix]
        public static void Action_AskBingBong_RunAction_Postfix(Action_AskBingBong __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // The action's item is read from ItemActionBase's private item field. When that field
            // is missing or null, the code falls back to an Item on the same GameObject.
            Item item = ItemActionBaseItemField?.GetValue(__instance) as Item ?? __instance.GetComponent<Item>();
            Character holder = item != null ? item.holderCharacter : null;
            if (holder == null || !holder.IsLocal)
            {
                return;
            }

            // The same tracker call as StartUsePrimary is used, so a use counted here and one
            // counted there look identical to the tracker.
            ActiveChallengeTracker.OnLocalUsedItemPrimary(item);
        }

        [HarmonyPatch(typeof(Item), "CanUseSecondary")]
        [HarmonyPostfix]
        public static void Item_CanUseSecondary_Postfix(Item __instance, ref bool __result)
        {
            if (!__result || __instance == null)
            {
                return;
            }

            Character holder = __instance.holderCharacter;
            if (holder == null || !holder.IsLocal)
            {
                return;
            }

            // Secondary use is checked only against the Puriste item rule. The infirmier and food
            // rules apply to primary use alone.
            if (!IsSecondaryUseAllowedForLocalPlayer(__instance))
            {
                __result = false;
            }
        }

        [HarmonyPatch(typeof(Item), "StartUseSecondary")]
        [HarmonyPrefix]
        public static bool Item_StartUseSecondary_Prefix(Item __instance)
        {
            if (__instance == null)
            {
                return true;
            }

            Character holder = __instance.holderCharacter;
            if (holder == null || !holder.IsLocal)
            {
                return true;
            }

            return IsSecondaryUseAllowedForLocalPlayer(__instance);
        }

        /// <summary>
        /// Returns false when gen_puriste is active and the item is one that FoodItemHelper forbids
        /// for that challenge; otherwise true.
        /// </summary>
        private static bool IsSecondaryUseAllowedForLocalPlayer(Item item)
        {
            if (ActiveChallengeTracker.HasChallenge("gen_puriste") && FoodItemHelper.IsForbiddenForPuriste(item))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies the rules in order, and any single failing rule forbids use. The Puriste and
        /// healing checks apply to every item; the five food rules apply only when IsFoodOrDrink is
        /// true, and they combine. With food_vegane_extreme and food_toxic both active, a food must
        /// be both vegan-allowed and poisonous to be eaten.
        /// </summary>
        private static bool IsPrimaryUseAllowedForLocalPlayer(Item item)
        {
            if (ActiveChallengeTracker.HasChallenge("gen_puriste") && FoodItemHelper.IsForbiddenForPuriste(item))
            {
                return false;
            }

            if (ActiveChallengeTracker.HasChallenge("gen_infirmier_martyr") && FoodItemHelper.IsHealingItem(item))
            {
                return false;
            }

            if (FoodItemHelper.IsFoodOrDrink(item))
            {
                // food_altruiste_force forbids eating or drinking any food item at all, before the
                // finer food rules are checked.
                if (ActiveChallengeTracker.HasChallenge("food_altruiste_force"))
                {
                    return false;
                }

                if (ActiveChallengeTracker.HasChallenge("food_vegane_extreme") && !FoodItemHelper.IsVeganAllowed(item))
                {
                    return false;
                }

                if (ActiveChallengeTracker.HasChallenge("food_regime_restreint") && !FoodItemHelper.IsRestrictedDietAllowed(item))
                {
                    return false;
                }

                // The food rules here are inverted: with food_toxic only poisonous food may be
                // used, and with food_cannibale only meat.
                if (ActiveChallengeTracker.HasChallenge("food_toxic") && !FoodItemHelper.IsPoisonousFood(item))
                {
                    return false;
                }

                if (ActiveChallengeTracker.HasChallenge("food_cannibale") && !FoodItemHelper.IsMeatFood(item))
                {
                    return false;
                }
            }

            return true;
        }

        // --- PURISTE : INTERDICTION DES ACROCHES, CORDES, PÉTALES ---

        private static bool IsVineLikeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            return name.IndexOf("vine", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("liane", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("ivy", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("bean", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("tendril", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("plant", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Private Rope fields read by IsRopeBlockedForPuriste. If either cannot be resolved, the
        /// matching exemption check sees null and is skipped.
        /// </summary>
        private static readonly FieldInfo RopeAttachedToAnchorField = AccessTools.Field(typeof(Rope), "attachedToAnchor");
        private static readonly FieldInfo RopeSpoolField = AccessTools.Field(typeof(Rope), "spool");

        /// <summary>
        /// Decides whether a rope segment is a real rope that Puriste forbids. Each check below
        /// exempts a case, and anything that passes all of them is blocked. In order: helicopter
        /// rope, temple entrance rope, vine-like names, vine components, then segments not named as
        /// ropes. A null segment or rope counts as not blocked.
        /// </summary>
        private static bool IsRopeBlockedForPuriste(RopeSegment segment)
        {
            if (segment == null || segment.rope == null)
            {
                return false;
            }

            Rope rope = segment.rope;

            // La corde de l'hélicoptère reste utilisable.
            if (rope.isHelicopterRope)
            {
                return false;
            }

            RopeAnchor anchor = RopeAttachedToAnchorField?.GetValue(rope) as RopeAnchor;
            // A rope whose anchor sits under a TempleEntranceRope stays usable. A missing anchor
            // simply skips this exemption.
            if (anchor != null && anchor.GetComponentInParent<TempleEntranceRope>() != null)
            {
                return false;
            }

            // Les lianes et plantes grimpantes ne sont pas bloquées.
            if (IsVineLikeName(segment.displayName)
                || IsVineLikeName(segment.name)
                || IsVineLikeName(rope.name)
                || (rope.transform.root != null && IsVineLikeName(rope.transform.root.name))
                || (anchor != null && (IsVineLikeName(anchor.name) || (anchor.transform.root != null && IsVineLikeName(anchor.transform.root.name)))))
            {
                return false;
            }

            // An exception from GetName is swallowed, and the remaining checks still decide the
            // result.
            try
            {
                if (IsVineLikeName(segment.GetName()))
                {
                    return false;
                }
            }
            catch
            {
            }

            // A rope that has a MagicBeanVine, BerryVine or SpawnedVine in its parents is exempt,
            // even when none of its names match.
            if (rope.GetComponentInParent<MagicBeanVine>() != null || rope.GetComponentInParent<BerryVine>() != null || rope.GetComponentInParent<SpawnedVine>() != null)
            {
                return false;
            }

            RopeSpool spool = RopeSpoolField?.GetValue(rope) as RopeSpool;
            // A segment is exempt when its display name is set but contains neither "rope" nor
            // "corde", and the rope has no spool and no antigrav flag. A segment with an empty
            // display name never takes this exemption, so it ends up blocked.
            if (!string.IsNullOrWhiteSpace(segment.displayName)
                && segment.displayName.IndexOf("rope", StringComparison.OrdinalIgnoreCase) < 0
                && segment.displayName.IndexOf("corde", StringComparison.OrdinalIgnoreCase) < 0
                && spool == null
                && !rope.antigrav)
            {
                return false;
            }

            return true;
        }

        // Ignore totalement les acroches/lianes en Puriste : aucune image qui clignote.
        [HarmonyPatch(typeof(CharacterItems), "RaycastClimbingSpikeStart")]
        [HarmonyPrefix]
        public static bool CharacterItems_RaycastClimbingSpikeStart_Prefix(CharacterItems __instance, ref bool __result)
        {
            Character character = __instance.GetComponentInParent<Character>();
            if (character != null && character.IsLocal && ActiveChallengeTracker.HasChallenge("gen_puriste"))
            {
                __result = false;
                return false;
            }
            return true;
        }

        // Le lancer de corde depuis un ropeRoll est lui aussi bloqué par le Puriste.
        [HarmonyPatch(typeof(RopeTier), "SpawnRope")]
        [HarmonyPrefix]
        public static bool RopeTier_SpawnRope_Prefix(RopeTier __instance)
        {
            if (__instance != null && __instance.photonView != null && __instance.photonView.IsMine && ActiveChallengeTracker.HasChallenge("gen_puriste"))
            {
                return false;
            }
            return true;
        }

        // RopeTier gère aussi un anchor local attaché au rouleau.
        // En Puriste, on supprime cet anchor tant que l'objet est tenu.

        [HarmonyPatch(typeof(RopeTier), "Update")]
        [HarmonyPrefix]
        public static bool RopeTier_Update_Prefix(RopeTier __instance)
        {
            if (__instance == null || __instance.photonView == null || !__instance.photonView.IsMine)
            {
                return true;
            }

            if (!ActiveChallengeTracker.HasChallenge("gen_puriste"))
            {
                return true;
            }

            Item item = ItemComponentItemField?.GetValue(__instance) as Item;
            if (item != null && item.itemState == ItemState.Held)
            {
                // Nettoie aussi l'anchor vestigal du ropeRoll avant qu'il puisse afficher une emphase/progression.
                ItemOverrideProgressField?.SetValue(item, 0f);
                ItemOverrideForceProgressField?.SetValue(item, false);
                if (__instance.ropeAnchor != null)
                {
                    // DestroyImmediate removes the anchor within this call, and nulling the
                    // reference right after prevents later code from touching the destroyed
                    // object.
                    UnityEngine.Object.DestroyImmediate(__instance.ropeAnchor.gameObject);
                    __instance.ropeAnchor = null;
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// While an owned spool is held under Puriste, any rope it already has is cleared through
        /// the reflected ClearRope method, and the game's Update is skipped. If ClearRope cannot be
        /// resolved, the rope is left in place but Update is still skipped.
        /// </summary>
        [HarmonyPatch(typeof(RopeSpool), "Update")]
        [HarmonyPrefix]
        public static bool RopeSpool_Update_Prefix(RopeSpool __instance)
        {
            if (__instance == null || __instance.photonView == null || !__instance.photonView.IsMine)
            {
                return true;
            }

            if (!ActiveChallengeTracker.HasChallenge("gen_puriste"))
            {
                return true;
            }

            Item item = ItemComponentItemField?.GetValue(__instance) as Item;
            if (item != null && item.itemState == ItemState.Held)
            {
                if (__instance.ropeInstance != null && __instance.rope != null)
                {
                    RopeSpoolClearRopeMethod?.Invoke(__instance, null);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// FixedUpdate is skipped under the same conditions as Update, so the held spool runs
        /// neither its frame logic nor its physics step.
        /// </summary>
        [HarmonyPatch(typeof(RopeSpool), "FixedUpdate")]
        [HarmonyPrefix]
        public static bool RopeSpool_FixedUpdate_Prefix(RopeSpool __instance)
        {
            if (__instance == null || __instance.photonView == null || !__instance.photonView.IsMine)
            {
                return true;
            }

            if (!ActiveChallengeTracker.HasChallenge("gen_puriste"))
            {
                return true;
            }

            Item item = ItemComponentItemField?.GetValue(__instance) as Item;
            if (item != null && item.itemState == ItemState.Held)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reports that a shot rope will not attach whenever the local player has gen_puriste. This
        /// patch has no holder check.
        /// </summary>
        [HarmonyPatch(typeof(RopeShooter), "WillAttach")]
        [HarmonyPostfix]
        public static void RopeShooter_WillAttach_Postfix(ref bool __result)
        {
            if (__result && ActiveChallengeTracker.HasChallenge("gen_puriste"))
            {
                __result = false;
            }
        }

        /// <summary>
        /// The vine shooter gets the same treatment as the rope shooter, even though climbing vines
        /// in the world stay exempt through IsRopeBlockedForPuriste.
        /// </summary>
        [HarmonyPatch(typeof(VineShooter), "WillAttach")]
        [HarmonyPostfix]
        public static void VineShooter_WillAttach_Postfix(ref bool __result)
        {
            if (__result && ActiveChallengeTracker.HasChallenge("gen_puriste"))
            {
                __result = false;
            }
        }

        /// <summary>
        /// Blocked segments become non-interactable only for a local interactor, so other players
        /// are not affected by this client.
        /// </summary>
        [HarmonyPatch(typeof(RopeSegment), "IsInteractible")]
        [HarmonyPostfix]
        public static void RopeSegment_IsInteractible_Postfix(RopeSegment __instance, Character interactor, ref bool __result)
        {
            if (!__result || interactor == null || !interactor.IsLocal)
            {
                return;
            }

            if (ActiveChallengeTracker.HasChallenge("gen_puriste") && IsRopeBlockedForPuriste(__instance))
            {
                __result = false;
            }
        }

        /// <summary>
        /// The Interact prefix repeats the same test, so an interaction that reaches the game
        /// without going through IsInteractible is also stopped.
        /// </summary>
        [HarmonyPatch(typeof(RopeSegment), "Interact")]
        [HarmonyPrefix]
        public static bool RopeSegment_Interact_Prefix(RopeSegment __instance, Character interactor)
        {
            if (interactor != null && interactor.IsLocal && ActiveChallengeTracker.HasChallenge("gen_puriste") && IsRopeBlockedForPuriste(__instance))
            {
                return false;
            }

            return true;
        }

        // --- ESTOMAC SUR PATTES : HUNGER PLUS RAPIDE ---
        [HarmonyPatch(typeof(CharacterAfflictions), "UpdateNormalStatuses")]
        [HarmonyPrefix]
        public static void CharacterAfflictions_UpdateNormalStatuses_Prefix(CharacterAfflictions __instance, out float __state)
        {
            // The depth counter rises for every character, not only the local one. The AddStatus
            // postfix uses it to ignore statuses the game adds during this update.
            _inUpdateNormalStatusesDepth++;
            // The original rate is always saved, so the postfix can restore it whether or not it
            // was raised here.
            __state = __instance.hungerPerSecond;
            if (__instance.character != null && __instance.character.IsLocal && ActiveChallengeTracker.HasChallenge("food_estomac_sur_pattes"))
            {
                // The rate is raised by 50 % only for the duration of the call: a hungerPerSecond
                // of 0.01 becomes 0.015 and is restored by the postfix, so the stored value never
                // compounds across frames.
                __instance.hungerPerSecond = __state * 1.5f;
            }
        }

        [HarmonyPatch(typeof(CharacterAfflictions), "UpdateNormalStatuses")]
        [HarmonyPostfix]
        public static void CharacterAfflictions_UpdateNormalStatuses_Postfix(CharacterAfflictions __instance, float __state)
        {
            __instance.hungerPerSecond = __state;
            // Mathf.Max keeps the counter from dropping below zero if a postfix ever runs without
            // its prefix.
            _inUpdateNormalStatusesDepth = Mathf.Max(0, _inUpdateNormalStatusesDepth - 1);
        }

        /// <summary>
        /// Adds 0.2 Drowsy to the local character under food_digestion_difficile, at most once
        /// every 0.25 s. Restoring hunger and finishing eating food can both call this for the same
        /// meal; the throttle makes them count once.
        /// </summary>
        private static void TriggerDigestionDifficileDrowsy()
        {
            // _lastDigestionDrowsyTime starts at -10, so the very first call always passes this
            // throttle.
            if (Time.time - _lastDigestionDrowsyTime < 0.25f)
            {
                return;
            }

            if (ActiveChallengeTracker.HasChallenge("food_digestion_difficile"))
            {
                Character localCharacter = Character.localCharacter;
                if (localCharacter != null && !localCharacter.inAirport)
                {
                    // The timestamp is updated only when Drowsy is actually applied. A call
                    // without the challenge, or while in the airport, does not start a new 0.25 s
                    // window.
                    _lastDigestionDrowsyTime = Time.time;
                    localCharacter.refs?.afflictions?.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy, 0.2f, false, true, true, false, false);
                }
            }
        }

        /// <summary>
        /// This postfix has no holder check: any RestoreHunger action that runs on this client may
        /// make the local character drowsy when the challenge is active.
        /// </summary>
        [HarmonyPatch(typeof(Action_RestoreHunger), "RunAction")]
        [HarmonyPostfix]
        public static void Action_RestoreHunger_RunAction_Postfix()
        {
            TriggerDigestionDifficileDrowsy();
        }

        [HarmonyPatch(typeof(Item), "FinishCastPrimary")]
        [HarmonyPostfix]
        public static void Item_FinishCastPrimary_Postfix(Item __instance)
        {
            if (__instance == null)
            {
                return;
            }

            Character holder = __instance.holderCharacter;
            if (holder == null || !holder.IsLocal)
            {
                return;
            }

            // Only food or drink finishing its cast counts here; other items cast without effect.
            if (FoodItemHelper.IsFoodOrDrink(__instance))
            {
                TriggerDigestionDifficileDrowsy();
            }
        }

        // --- CANNIBALE : le joueur local peut manger les autres joueurs ---
        [HarmonyPatch(typeof(Character), "CouldBeEatenBy")]
        [HarmonyPostfix]
        public static void Character_CouldBeEatenBy_Postfix(Player otherPlayer, ref bool __result)
        {
            // The result is forced to true only when the would-be eater is the local player with
            // food_cannibale. A false result for other eaters is never changed.
            if (otherPlayer != null && otherPlayer == Player.localPlayer && ActiveChallengeTracker.HasChallenge("food_cannibale"))
            {
                __result = true;
            }
        }

        // --- MASOCHISTE ---
        private static int _suppressMasochisteClearDepth = 0;

        [HarmonyPatch(typeof(Character), "TryCheckpoint")]
        [HarmonyPrefix]
        public static void Character_TryCheckpoint_Prefix()
        {
            // TryCheckpoint peut appeler ClearAllStatus(), mais c'est un vrai soulagement, pas un faux soin.
            _suppressMasochisteClearDepth++;
        }

        [HarmonyPatch(typeof(Character), "TryCheckpoint")]
        [HarmonyPostfix]
        public static void Character_TryCheckpoint_Postfix()
        {
            // Clamped at zero so that an unmatched postfix cannot make the counter negative and
            // suppress reporting.
            _suppressMasochisteClearDepth = Mathf.Max(0, _suppressMasochisteClearDepth - 1);
        }

        [HarmonyPatch(typeof(Character), "ReviveCharacter")]
        [HarmonyPrefix]
        public static void Character_ReviveCharacter_Prefix()
        {
            // Un soin massif pendant une réanimation ne doit pas bloquer Masochiste.
            _suppressMasochisteClearDepth++;
        }

        [HarmonyPatch(typeof(Character), "ReviveCharacter")]
        [HarmonyPostfix]
        public static void Character_ReviveCharacter_Postfix()
        {
            _suppressMasochisteClearDepth = Mathf.Max(0, _suppressMasochisteClearDepth - 1);
        }

        /// <summary>
        /// Saves the local character's Injury before any Injury subtraction, under gen_masochiste,
        /// outside the airport and while alive. Unlike the clear patches, this one ignores the
        /// suppression counter, so subtractions during checkpoints and revives are still recorded.
        /// __state stays -1 when nothing is recorded.
        /// </summary>
        [HarmonyPatch(typeof(CharacterAfflictions), "SubtractStatus")]
        [HarmonyPrefix]
        public static void CharacterAfflictions_SubtractStatus_Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, out float __state)
        {
            __state = -1f;
            if (statusType != CharacterAfflictions.STATUSTYPE.Injury || __instance == null)
            {
                return;
            }

            Character character = __instance.character;
            if (character != null && character.IsLocal && !character.inAirport && character.data != null && !character.data.dead && ActiveChallengeTracker.HasChallenge("gen_masochiste"))
            {
                __state = __instance.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            }
        }

        [HarmonyPatch(typeof(CharacterAfflictions), "SubtractStatus")]
        [HarmonyPostfix]
        public static void CharacterAfflictions_SubtractStatus_Postfix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, float __state)
        {
            // A saved value of zero or less also skips the postfix, so a character with no injury
            // never reports healing.
            if (__state <= 0f || statusType != CharacterAfflictions.STATUSTYPE.Injury || __instance == null)
            {
                return;
            }

            // Healing is the drop in Injury across the call. For example, 0.4 before and 0.1 after
            // reports 0.3. A rise, or a drop of 0.0001 or less, is ignored.
            float restored = __state - __instance.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            if (restored > 0.0001f)
            {
                ActiveChallengeTracker.OnLocalPlayerInjuryHealed(__instance.character, restored);
            }
        }

        /// <summary>
        /// The same measurement as for SubtractStatus, but skipped while a checkpoint or revive is
        /// in progress.
        /// </summary>
        [HarmonyPatch(typeof(CharacterAfflictions), "ClearInjury")]
        [HarmonyPrefix]
        public static void CharacterAfflictions_ClearInjury_Prefix(CharacterAfflictions __instance, out float __state)
        {
            __state = -1f;
            if (_suppressMasochisteClearDepth > 0 || __instance == null)
            {
                return;
            }

            Character character = __instance.character;
            if (character != null && character.IsLocal && !character.inAirport && character.data != null && !character.data.dead && ActiveChallengeTracker.HasChallenge("gen_masochiste"))
            {
                __state = __instance.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            }
        }

        [HarmonyPatch(typeof(CharacterAfflictions), "ClearInjury")]
        [HarmonyPostfix]
        public static void CharacterAfflictions_ClearInjury_Postfix(CharacterAfflictions __instance, float __state)
        {
            if (__state <= 0f || __instance == null)
            {
                return;
            }

            float restored = __state - __instance.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            if (restored > 0.0001f)
            {
                ActiveChallengeTracker.OnLocalPlayerInjuryHealed(__instance.character, restored);
            }
        }

        /// <summary>
        /// ClearAllStatus is measured on Injury alone; other statuses it clears are not reported.
        /// </summary>
        [HarmonyPatch(typeof(CharacterAfflictions), "ClearAllStatus")]
        [HarmonyPrefix]
        public static void CharacterAfflictions_ClearAllStatus_Prefix(CharacterAfflictions __instance, out float __state)
        {
            __state = -1f;
            if (_suppressMasochisteClearDepth > 0 || __instance == null)
            {
                return;
            }

            Character character = __instance.character;
            if (character != null && character.IsLocal && !character.inAirport && character.data != null && !character.data.dead && ActiveChallengeTracker.HasChallenge("gen_masochiste"))
            {
                __state = __instance.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            }
        }

        [HarmonyPatch(typeof(CharacterAfflictions), "ClearAllStatus")]
        [HarmonyPostfix]
        public static void CharacterAfflictions_ClearAllStatus_Postfix(CharacterAfflictions __instance, float __state)
        {
            if (__state <= 0f || __instance == null)
            {
                return;
            }

            float restored = __state - __instance.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            if (restored > 0.0001f)
            {
                ActiveChallengeTracker.OnLocalPlayerInjuryHealed(__instance.character, restored);
            }
        }

        // --- GÉNÉRIQUE : MIROIR - échange chaud/froid et somnolence/poison ---
        private static int _suppressMirrorDepth = 0;

        [HarmonyPatch(typeof(CharacterAfflictions), "SetAll")]
        [HarmonyPrefix]
        public static void CharacterAfflictions_SetAll_Prefix()
        {
            _suppressMirrorDepth++;
        }

        [HarmonyPatch(typeof(CharacterAfflictions), "SetAll")]
        [HarmonyPostfix]
        public static void CharacterAfflictions_SetAll_Postfix()
        {
            _suppressMirrorDepth = Mathf.Max(0, _suppressMirrorDepth - 1);
        }

        [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
        [HarmonyPrefix]
        public static void CharacterAfflictions_AddStatus_Prefix(CharacterAfflictions __instance, ref CharacterAfflictions.STATUSTYPE statusType, float amount, ref bool fromRPC, out float __state)
        {
            // __state keeps the requested amount, not the current status, and the postfix uses it
            // as the amount passed to the twin tracker.
            __state = amount;

            // Zero or negative amounts are never swapped, so removals and no-op calls keep their
            // status type.
            if (_suppressMirrorDepth > 0 || __instance == null || amount <= 0f)
            {
                return;
            }

            Character character = __instance.character;
            if (character == null || !character.IsLocal || character.inAirport || character.data == null || character.data.dead)
            {
                return;
            }

            if (!ActiveChallengeTracker.HasChallenge("gen_miroir"))
            {
                return;
            }

            // Under gen_miroir, Hot and Cold are swapped, as are Drowsy and Poison. Other status
            // types pass through unchanged.
            switch (statusType)
            {
                case CharacterAfflictions.STATUSTYPE.Hot:
                    statusType = CharacterAfflictions.STATUSTYPE.Cold;
                    // When the addition came from an RPC but this client owns the character,
                    // fromRPC is cleared so the game handles the swapped status as a local
                    // addition by the owner. Each branch repeats the same test.
                    if (fromRPC && __instance.photonView != null && __instance.photonView.IsMine)
                    {
                        fromRPC = false;
                    }
                    break;

                case CharacterAfflictions.STATUSTYPE.Cold:
                    statusType = CharacterAfflictions.STATUSTYPE.Hot;
                    if (fromRPC && __instance.photonView != null && __instance.photonView.IsMine)
                    {
                        fromRPC = false;
                    }
                    break;

                case CharacterAfflictions.STATUSTYPE.Drowsy:
                    statusType = CharacterAfflictions.STATUSTYPE.Poison;
                    if (fromRPC && __instance.photonView != null && __instance.photonView.IsMine)
                    {
                        fromRPC = false;
                    }
                    break;

                case CharacterAfflictions.STATUSTYPE.Poison:
                    statusType = CharacterAfflictions.STATUSTYPE.Drowsy;
                    if (fromRPC && __instance.photonView != null && __instance.photonView.IsMine)
                    {
                        fromRPC = false;
                    }
                    break;
            }
        }

        [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
        [HarmonyPostfix]
        public static void CharacterAfflictions_AddStatus_Postfix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, bool __result, float __state)
        {
            // Only successful additions with a positive amount are reported. The amount is taken
            // from the prefix.
            if (!__result || __state <= 0.00001f || __instance == null)
            {
                return;
            }

            // Statuses added during SetAll or the game's periodic status update, or applied by the
            // tracker itself, are not reported, so the tracker does not receive its own twin
            // statuses back.
            if (_suppressMirrorDepth > 0 || _inUpdateNormalStatusesDepth > 0 || ActiveChallengeTracker.IsApplyingTwinStatus)
            {
                return;
            }

            // Weight and Hunger are never reported as twin statuses.
            if (statusType == CharacterAfflictions.STATUSTYPE.Weight || statusType == CharacterAfflictions.STATUSTYPE.Hunger)
            {
                return;
            }

            Character character = __instance.character;
            if (character == null || !character.IsLocal || character.inAirport || ActiveChallengeTracker.IsCharacterDeadOrDown(character))
            {
                return;
            }

            ActiveChallengeTracker.OnLocalTwinStatusAdded(statusType, __state);
        }

        /// <summary>
        /// Set by the UpdateNormalStatuses prefix and postfix above and read by the AddStatus
        /// postfix.
        /// </summary>
        private static int _inUpdateNormalStatusesDepth = 0;
        /// <summary>
        /// Starts at -10 so the 0.25 s throttle in TriggerDigestionDifficileDrowsy never blocks the
        /// first drowsy application.
        /// </summary>
        private static float _lastDigestionDrowsyTime = -10f;

        // --- GÉNÉRIQUE : JUMEAUX - suivi de l'endurance réellement utilisée/gagnée ---
        private static int _inPassiveStaminaRegenDepth = 0;

        [HarmonyPatch(typeof(Character), "UpdateVariablesFixed")]
        [HarmonyPrefix]
        public static void Character_UpdateVariablesFixed_Prefix(Character __instance)
        {
            if (__instance != null && __instance.IsLocal)
            {
                _inPassiveStaminaRegenDepth++;
            }
        }

        [HarmonyPatch(typeof(Character), "UpdateVariablesFixed")]
        [HarmonyPostfix]
        public static void Character_UpdateVariablesFixed_Postfix(Character __instance)
        {
            if (__instance != null && __instance.IsLocal)
            {
                _inPassiveStaminaRegenDepth = Mathf.Max(0, _inPassiveStaminaRegenDepth - 1);
            }
        }

        [HarmonyPatch(typeof(Character), "CanRegenStamina")]
        [HarmonyPostfix]
        public static void Character_CanRegenStamina_Postfix(Character __instance, ref bool __result)
        {
            if (!__result || __instance == null || !__instance.IsLocal)
            {
                return;
            }

            // Stamina regeneration is refused only when the game would allow it and the tracker
            // asks for a block, and only for the local character.
            if (ActiveChallengeTracker.ShouldBlockTwinStaminaRegen())
            {
                __result = false;
            }
        }

        /// <summary>
        /// Saves main stamina in x and extra (backpack) stamina in y before UseStamina runs. (-1,
        /// -1) marks a non-local or data-less character, and the postfix skips it.
        /// </summary>
        [HarmonyPatch(typeof(Character), "UseStamina")]
        [HarmonyPrefix]
        public static void Character_UseStamina_Prefix(Character __instance, out Vector2 __state)
        {
            if (__instance != null && __instance.IsLocal && __instance.data != null)
            {
                __state = new Vector2(__instance.data.currentStamina, __instance.data.extraStamina);
            }
            else
            {
                __state = new Vector2(-1f, -1f);
            }
        }

        [HarmonyPatch(typeof(Character), "UseStamina")]
        [HarmonyPostfix]
        public static void Character_UseStamina_Postfix(Character __instance, Vector2 __state)
        {
            if (__state.x < 0f || __instance == null || !__instance.IsLocal || __instance.data == null)
            {
                return;
            }

            // Each pool's use is its drop, clamped at zero. For example, main 0.8 to 0.6 with
            // extra unchanged at 0.1 reports 0.2 main and 0 backpack, together with the new
            // values.
            float mainUsed = Mathf.Max(0f, __state.x - __instance.data.currentStamina);
            float backpackUsed = Mathf.Max(0f, __state.y - __instance.data.extraStamina);
            if (mainUsed > 0.00001f || backpackUsed > 0.00001f)
            {
                ActiveChallengeTracker.OnLocalTwinStaminaUsed(mainUsed, backpackUsed, __instance.data.currentStamina, __instance.data.extraStamina);
            }
        }

        [HarmonyPatch(typeof(Character), "AddStamina")]
        [HarmonyPrefix]
        public static void Character_AddStamina_Prefix(Character __instance, out float __state)
        {
            // Gains are recorded only outside passive regeneration and outside the tracker's own
            // stamina application, so neither is reported back as a player gain.
            if (_inPassiveStaminaRegenDepth == 0 && !ActiveChallengeTracker.IsApplyingTwinStamina && __instance != null && __instance.IsLocal && __instance.data != null)
            {
                __state = __instance.data.currentStamina;
            }
            else
            {
                __state = -1f;
            }
        }

        [HarmonyPatch(typeof(Character), "AddStamina")]
        [HarmonyPostfix]
        public static void Character_AddStamina_Postfix(Character __instance, float __state)
        {
            if (__state < 0f || __instance == null || !__instance.IsLocal || __instance.data == null)
            {
                return;
            }

            // Only the rise in main stamina is reported, with zero for the backpack pool. A call
            // that lowers or keeps stamina reports nothing.
            float mainGained = Mathf.Max(0f, __instance.data.currentStamina - __state);
            if (mainGained > 0.00001f)
            {
                ActiveChallengeTracker.OnLocalTwinStaminaGained(mainGained, 0f, __instance.data.currentStamina, __instance.data.extraStamina);
            }
        }

        [HarmonyPatch(typeof(Character), "AddExtraStamina")]
        [HarmonyPrefix]
        public static void Character_AddExtraStamina_Prefix(Character __instance, out float __state)
        {
            // This check has no passive regeneration condition, unlike AddStamina: extra stamina
            // added during UpdateVariablesFixed is still recorded, unless the tracker itself is
            // applying it.
            if (!ActiveChallengeTracker.IsApplyingTwinStamina && __instance != null && __instance.IsLocal && __instance.data != null)
            {
                __state = __instance.data.extraStamina;
            }
            else
            {
                __state = -1f;
            }
        }

        [HarmonyPatch(typeof(Character), "AddExtraStamina")]
        [HarmonyPostfix]
        public static void Character_AddExtraStamina_Postfix(Character __instance, float __state)
        {
            if (__state < 0f || __instance == null || !__instance.IsLocal || __instance.data == null)
            {
                return;
            }

            float backpackGained = Mathf.Max(0f, __instance.data.extraStamina - __state);
            if (backpackGained > 0.00001f)
            {
                ActiveChallengeTracker.OnLocalTwinStaminaGained(0f, backpackGained, __instance.data.currentStamina, __instance.data.extraStamina);
            }
        }

        /// <summary>
        /// Reports physical contact between any body part of the local character and another
        /// character. Collisions with the character's own parts, or with objects that have no
        /// Character in their parents, are ignored.
        /// </summary>
        [HarmonyPatch(typeof(Bodypart), "OnCollisionEnter")]
        [HarmonyPostfix]
        public static void Bodypart_OnCollisionEnter_Postfix(Bodypart __instance, Collision collision)
        {
            if (__instance == null || collision == null || collision.collider == null || BodypartCharacterField == null)
            {
                return;
            }

            Character local = BodypartCharacterField.GetValue(__instance) as Character;
            if (local == null || !local.IsLocal)
            {
                return;
            }

            Character touched = collision.collider.GetComponentInParent<Character>();
            if (touched != null && touched != local)
            {
                ActiveChallengeTracker.OnLocalPlayerTouchedCharacter(local, touched);
            }
        }

        /// <summary>
        /// A finished character interaction counts as a touch in both directions. It is always
        /// reported with the local character first, whether the local player was the interactor or
        /// the target. Self-interactions are ignored.
        /// </summary>
        [HarmonyPatch(typeof(CharacterInteractible), "Interact_CastFinished")]
        [HarmonyPostfix]
        public static void CharacterInteractible_Interact_CastFinished_Postfix(CharacterInteractible __instance, Character interactor)
        {
            if (__instance == null || __instance.character == null || interactor == null || interactor == __instance.character)
            {
                return;
            }

            if (interactor.IsLocal)
            {
                ActiveChallengeTracker.OnLocalPlayerTouchedCharacter(interactor, __instance.character);
            }
            else if (__instance.character.IsLocal)
            {
                ActiveChallengeTracker.OnLocalPlayerTouchedCharacter(__instance.character, interactor);
            }
        }

        // --- ADORATEUR DU SCOUTMASTER : BUGLE BOOSTÉ DANS LES BAGAGES ---
        [HarmonyPatch(typeof(Luggage), "Interact_CastFinished")]
        [HarmonyPrefix]
        public static void Luggage_Interact_CastFinished_Prefix(Luggage __instance, Character interactor)
        {
            if (__instance == null || interactor == null || !interactor.IsLocal || !ActiveChallengeTracker.IsInActiveRun)
            {
                return;
            }

            int luggagePhotonViewId = __instance.photonView != null ? __instance.photonView.ViewID : -1;
            int actorNumber = ActiveChallengeTracker.GetLocalActorNumber();
            NetworkSyncManager.NotifyLuggageOpened(luggagePhotonViewId, __instance.GetInstanceID(), actorNumber);
        }

        [HarmonyPatch(typeof(Action_CallScoutmaster), "RunAction")]
        [HarmonyPostfix]
        public static void Action_CallScoutmaster_RunAction_Postfix(Action_CallScoutmaster __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // The item is found as in the Bing Bong action patch: the reflected ItemActionBase
            // field first, then an Item on the same object.
            Item item = ItemActionBaseItemField?.GetValue(__instance) as Item ?? __instance.GetComponent<Item>();
            Character holder = item != null ? item.holderCharacter : null;
            if (holder == null || !holder.IsLocal)
            {
                return;
            }

            // The Scoutmaster summon is broadcast only for a local holder with
            // main_adorateur_scoutmaster.
            if (ActiveChallengeTracker.HasChallenge("main_adorateur_scoutmaster"))
            {
                NetworkSyncManager.BroadcastScoutmasterSummoned(ActiveChallengeTracker.GetLocalActorNumber());
            }
        }

        /// <summary>
        /// _boostScoutmasterBugleDepth is above zero while luggage opened by a qualifying player is
        /// spawning items. _currentLootSpawnPool holds the pool of the GetRandomItems call in
        /// progress. The bugle id is cached after the first successful lookup, and -1 means not
        /// found yet.
        /// </summary>
        private static int _boostScoutmasterBugleDepth = 0;
        private static SpawnPool _currentLootSpawnPool;
        private static int _cachedScoutmasterBugleItemId = -1;

        /// <summary>
        /// Finds the Scoutmaster's Bugle id among the pool's keys by matching the cleaned object
        /// name or the UI name. The first match is cached for later calls. With a cached id, the
        /// result only says whether this pool contains it; no new search is made.
        /// </summary>
        private static bool TryGetScoutmasterBugleItemId(Dictionary<ushort, int> poolDict, out ushort bugleItemId)
        {
            if (_cachedScoutmasterBugleItemId >= 0)
            {
                bugleItemId = (ushort)_cachedScoutmasterBugleItemId;
                return poolDict.ContainsKey(bugleItemId);
            }

            foreach (ushort itemId in poolDict.Keys)
            {
                if (CursedItemAndEffectHelper.TryGetItemById(itemId, out Item item) && item != null)
                {
                    string objectName = CursedItemAndEffectHelper.CleanItemKey(item.name);
                    // A missing UIData or item name becomes an empty string, so the comparison
                    // below never throws on null.
                    string uiName = item.UIData != null ? item.UIData.itemName ?? "" : "";
                    if (objectName.Equals("Bugle_Scoutmaster Variant", StringComparison.OrdinalIgnoreCase)
                        || uiName.Equals("Scoutmaster's Bugle", StringComparison.OrdinalIgnoreCase))
                    {
                        _cachedScoutmasterBugleItemId = itemId;
                        bugleItemId = itemId;
                        return true;
                    }
                }
            }

            bugleItemId = 0;
            return false;
        }

        [HarmonyPatch(typeof(Spawner), "SpawnItems")]
        [HarmonyPrefix]
        public static void Spawner_SpawnItems_Prefix(Spawner __instance, out bool __state)
        {
            // Only luggage spawners are considered. Other Spawner types always leave __state false
            // and never raise the boost counter.
            __state = false;

            Luggage luggage = __instance as Luggage;
            if (luggage != null && ActiveChallengeTracker.IsInActiveRun)
            {
                // Reads and consumes the opener recorded for this luggage, so a second spawn from
                // the same luggage no longer has an opener. Zero or less means no opener is known
                // and no boost applies.
                int openerActorNumber = ActiveChallengeTracker.ConsumeLuggageOpener(luggage);
                if (openerActorNumber > 0 && ActiveChallengeTracker.ShouldBoostScoutmasterBugleForActor(openerActorNumber))
                {
                    // The counter rises only when the boost is granted, and __state tells the
                    // postfix to lower it, keeping increments and decrements paired.
                    _boostScoutmasterBugleDepth++;
                    __state = true;
                }
            }
        }

        [HarmonyPatch(typeof(Spawner), "SpawnItems")]
        [HarmonyPostfix]
        public static void Spawner_SpawnItems_Postfix(bool __state)
        {
            if (__state)
            {
                _boostScoutmasterBugleDepth = Mathf.Max(0, _boostScoutmasterBugleDepth - 1);
            }
        }

        // LootData.GetRandomItems appelle ValidateSpawnPoolDictionary.
        // En coffre ouvert par un Adorateur du Scout Master, le bugle est porté à ~8 % des poids valides.
        [HarmonyPatch(typeof(LootData), "GetRandomItems")]
        [HarmonyPrefix]
        public static void LootData_GetRandomItems_Prefix(SpawnPool spawnPool, out SpawnPool __state)
        {
            // The previous pool is saved and restored by the postfix, so nested GetRandomItems
            // calls put back the outer call's pool when they finish.
            __state = _currentLootSpawnPool;
            _currentLootSpawnPool = spawnPool;
        }

        [HarmonyPatch(typeof(LootData), "GetRandomItems")]
        [HarmonyPostfix]
        public static void LootData_GetRandomItems_Postfix(SpawnPool __state)
        {
            _currentLootSpawnPool = __state;
        }

        /// <summary>
        /// Raises the bugle's weight so it makes up about 8 % of the valid total. For example, if
        /// the other positive weights sum to 920, the target is round(920 × 0.08 / 0.92) = 80,
        /// giving 80 / 1000 = 8 %. A bugle already weighted higher is never lowered.
        /// </summary>
        [HarmonyPatch(typeof(LootData), "ValidateSpawnPoolDictionary")]
        [HarmonyPostfix]
        public static void LootData_ValidateSpawnPoolDictionary_Postfix(Dictionary<ushort, int> __0)
        {
            // __0 is the dictionary argument of ValidateSpawnPoolDictionary, which this postfix
            // edits in place after the game has validated it.
            if (_boostScoutmasterBugleDepth <= 0 || __0 == null || __0.Count == 0)
            {
                return;
            }

            // Seulement pour les sacs normaux/urgence. On ne touche pas aux autres sacs.
            if (_currentLootSpawnPool != SpawnPool.Normal && _currentLootSpawnPool != SpawnPool.Urgent)
            {
                return;
            }

            if (!TryGetScoutmasterBugleItemId(__0, out ushort bugleItemId))
            {
                return;
            }

            int currentBugleWeight = __0[bugleItemId];
            int otherValidWeight = 0;
            foreach (KeyValuePair<ushort, int> kvp in __0)
            {
                // Only positive weights of other items count, so items weighted zero or less do
                // not inflate the target.
                if (kvp.Key != bugleItemId && kvp.Value > 0)
                {
                    otherValidWeight += kvp.Value;
                }
            }

            // If the bugle is the only valid entry, nothing is changed, since no target share can
            // be computed.
            if (otherValidWeight <= 0)
            {
                return;
            }

            int targetBugleWeight = Mathf.Max(currentBugleWeight, Mathf.RoundToInt(otherValidWeight * (SCOUTMASTER_BUGLE_BOOST_TARGET_CHANCE / (1f - SCOUTMASTER_BUGLE_BOOST_TARGET_CHANCE))));
            __0[bugleItemId] = targetBugleWeight;

            // Logs the resulting chance. A weight of 80 against 920 logs about 8.00 %.
            float chancePercent = targetBugleWeight * 100f / (otherValidWeight + targetBugleWeight);
            Plugin.Log.LogInfo($"[Adorateur du Scout Master] Boost Scoutmaster's Bugle ({_currentLootSpawnPool}) : poids {currentBugleWeight} -> {targetBugleWeight} (~{chancePercent:0.00}%).");
        }

        /// <summary>
        /// Skips the frog's poison action when the affected character, or the owner of its photon
        /// view, has main_bactrachophilie. Other frog actions and other players run normally.
        /// </summary>
        [HarmonyPatch(typeof(FrogTongue), "RPCA_FrogAction")]
        [HarmonyPrefix]
        public static bool FrogTongue_RPCA_FrogAction_Prefix(PhotonView __0, FrogTongue.FrogActionType __1)
        {
            // FrogTongue.RPCA_FrogAction reçoit le PhotonView du joueur tenu en bouche.
            // On bloque uniquement l'application du statut Poison localement.
            if (__1 == FrogTongue.FrogActionType.AddPoison && __0 != null)
            {
                // The Character is looked for on the photon view's object first, then in its
                // parents.
                Character target = __0.GetComponent<Character>() ?? __0.GetComponentInParent<Character>();
                if (target != null && ActiveChallengeTracker.CharacterHasChallenge(target, "main_bactrachophilie"))
                {
                    return false;
                }

                // A second check by actor number catches the case where no Character is found on
                // the view but its owner has the challenge.
                if (__0.Owner != null && ActiveChallengeTracker.ActorHasChallenge(__0.Owner.ActorNumber, "main_bactrachophilie"))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// While the challenge configuration window is open, the game reports a window as showing
        /// the cursor. A true result from the game is never changed.
        /// </summary>
        [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.windowShowingCursor), MethodType.Getter)]
        [HarmonyPostfix]
        public static void GUIManager_WindowShowingCursor_Postfix(ref bool __result)
        {
            if (!__result && PeakChallengeMod.UI.ChallengeConfigUI.Instance != null && PeakChallengeMod.UI.ChallengeConfigUI.Instance.IsOpen)
            {
                __result = true;
            }
        }

        /// <summary>
        /// The same open-window check marks input as blocked by a window, so game input stays off
        /// while the configuration UI is open.
        /// </summary>
        [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.windowBlockingInput), MethodType.Getter)]
        [HarmonyPostfix]
        public static void GUIManager_WindowBlockingInput_Postfix(ref bool __result)
        {
            if (!__result && PeakChallengeMod.UI.ChallengeConfigUI.Instance != null && PeakChallengeMod.UI.ChallengeConfigUI.Instance.IsOpen)
            {
                __result = true;
            }
        }

        // Champs privés utilisés par les patches de post-process camera.
        private static readonly FieldInfo FallPostVolField = AccessTools.Field(typeof(FallPost), "vol");
        private static readonly FieldInfo PassOutPostVolField = AccessTools.Field(typeof(PassOutPost), "vol");
        private static readonly FieldInfo VolumeWeightField = AccessTools.Field(FallPostVolField != null ? FallPostVolField.FieldType : typeof(object), "weight");

        // Champs privés utilisés pour bloquer les mouvements et maintenir la danse quand Macarena est actif.
        private static readonly FieldInfo CharacterMovementCharacterField = AccessTools.Field(typeof(CharacterMovement), "character");
        private static readonly FieldInfo CharacterMovementSprintToggleField = AccessTools.Field(typeof(CharacterMovement), "sprintToggleEnabled");
        private static readonly FieldInfo CharacterMovementCrouchToggleField = AccessTools.Field(typeof(CharacterMovement), "crouchToggleEnabled");
        private static readonly FieldInfo CharacterAnimationsCharacterField = AccessTools.Field(typeof(CharacterAnimations), "character");
        private static readonly FieldInfo CharacterAnimationsEmotingField = AccessTools.Field(typeof(CharacterAnimations), "emoting");
        private static readonly FieldInfo CharacterAnimationsSinceEmoteStartField = AccessTools.Field(typeof(CharacterAnimations), "sinceEmoteStart");
        private static readonly FieldInfo CharacterAnimationsAnEmoteField = AccessTools.Field(typeof(CharacterAnimations), "AN_EMOTE");

        // Champs privés utilisés pour le blocage des cordes en Puriste.
        private static readonly FieldInfo ItemComponentItemField = AccessTools.Field(typeof(ItemComponent), "item");
        private static readonly FieldInfo ItemOverrideProgressField = AccessTools.Field(typeof(Item), "overrideProgress");
        private static readonly FieldInfo ItemOverrideForceProgressField = AccessTools.Field(typeof(Item), "overrideForceProgress");
        private static readonly MethodInfo RopeSpoolClearRopeMethod = AccessTools.Method(typeof(RopeSpool), "ClearRope");

        // Champs privés utilisés pour retrouver l'item d'une action et le personnage d'une partie du corps.
        private static readonly FieldInfo ItemActionBaseItemField = AccessTools.Field(typeof(ItemActionBase), "item");
        private static readonly FieldInfo BodypartCharacterField = AccessTools.Field(typeof(Bodypart), "character");

    }
}
