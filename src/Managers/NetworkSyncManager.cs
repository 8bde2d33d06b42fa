/*
 * Carries the mod's challenge assignments and cross-player effects as Photon custom events whose
 * content is a JSON string, and turns received events back into ActiveChallengeTracker calls.
 * Every send goes through Raise or RaiseTo. Receiving works only once EnsureRegistered has hooked
 * OnEvent onto the current NetworkingClient, and it must run again when that client object
 * changes. Assignment and clear messages may only come from the master client or a player outside
 * a room. Luggage openings are routed to the master alone.
 */
using System;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using PeakChallengeMod.Models;
using Photon.Pun;
using Photon.Realtime;

namespace PeakChallengeMod.Managers
{
    /// <summary>
    /// Envoie et reçoit les messages réseau du mod (événements Photon, contenu en JSON).
    /// Hors room, chaque message est appliqué localement tout de suite.
    /// </summary>
    public static class NetworkSyncManager
    {
        // Un code d'événement par type de message (< 200, les codes au-dessus sont réservés à Photon).
        private const byte EVT_SYNC_PAYLOAD = 150;
        private const byte EVT_CLEAR_ALL = 151;
        private const byte EVT_TWIN_STAMINA = 152;
        private const byte EVT_TWIN_STATUS = 153;
        private const byte EVT_LUGGAGE_OPENED = 154;
        /// <summary>
        /// OnEvent accepts only codes from 150 up to this value, so any new code above it needs
        /// that range check widened.
        /// </summary>
        private const byte EVT_SCOUTMASTER_SUMMONED = 155;

        /// <summary>
        /// Property names become the JSON keys, so sender and receiver must agree on them. V1 and
        /// V2 carry the regular and extra amounts.
        /// </summary>
        private class TwinStaminaMessage
        {
            public int TargetActor { get; set; }
            public int SenderActor { get; set; }
            public byte Mode { get; set; }
            public float V1 { get; set; }
            public float V2 { get; set; }
            public float CurStamina { get; set; }
            public float ExtraStamina { get; set; }
        }

        private class TwinStatusMessage
        {
            public int TargetActor { get; set; }
            public int SenderActor { get; set; }
            public int StatusType { get; set; }
            public float Amount { get; set; }
        }

        private class LuggageOpenedMessage
        {
            public int ViewId { get; set; }
            public int InstanceId { get; set; }
            public int ActorNumber { get; set; }
        }

        private class ScoutmasterMessage
        {
            public int ActorNumber { get; set; }
        }

        /// <summary>Client Photon sur lequel le récepteur est abonné (null tant que rien n'est abonné).</summary>
        private static LoadBalancingClient _registeredClient;

        /// <summary>
        /// Must run before any event can be received, because it performs the first registration.
        /// </summary>
        public static void Initialize()
        {
            EnsureRegistered();
            Plugin.Log.LogInfo("[Réseau] NetworkSyncManager initialisé.");
        }

        /// <summary>Abonne le récepteur au client Photon courant, une seule fois, et à nouveau si ce client change.</summary>
        public static void EnsureRegistered()
        {
            LoadBalancingClient client = PhotonNetwork.NetworkingClient;
            // Returns early when no client exists yet or the same client is already hooked, so
            // repeated calls cost nothing.
            if (client == null || ReferenceEquals(client, _registeredClient)) return;

            // Unhooks the previous client so that its events can no longer call OnEvent.
            if (_registeredClient != null) _registeredClient.EventReceived -= OnEvent;
            // Removing before adding keeps OnEvent attached to this client at most once, even if
            // it was attached elsewhere.
            client.EventReceived -= OnEvent;
            client.EventReceived += OnEvent;
            _registeredClient = client;
        }

        private static bool CanSendAssignments()
        {
            // Outside a room every player may send, since delivery is only local.
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) return true;
            Plugin.Log.LogWarning("[Réseau] Seul l'hôte peut tirer ou effacer les défis.");
            return false;
        }

        // ── Envois ─────────────────────────────────────────────

        public static void BroadcastRunStartChallenges(bool skipRevealDelay)
        {
            if (!CanSendAssignments()) return;
            SendPayload(ChallengeAssigner.GenerateRunStartPayload(skipRevealDelay), "défis de début de run");
        }

        public static void BroadcastCampfireRefreshChallenges()
        {
            if (!CanSendAssignments()) return;
            // The refresh is generated from the assignments already held, so it depends on the
            // tracker's current state.
            SendPayload(ChallengeAssigner.GenerateCampfireRefreshPayload(ActiveChallengeTracker.AllPlayerAssignments), "défis temporaires (feu de camp)");
        }

        public static void BroadcastSingleCategoryChallenges(ChallengeCategory category, bool asTemporary)
        {
            if (!CanSendAssignments()) return;
            string kind = $"défi {(asTemporary ? "temporaire" : "permanent")} ({category})";
            NetworkSyncPayload payload = ChallengeAssigner.GenerateSingleCategoryPayload(category, asTemporary, ActiveChallengeTracker.AllPlayerAssignments);
            // A null payload falls through to SendPayload, which ignores it. A payload with no
            // newly added id is dropped here with a warning, e.g. when every challenge of the
            // category has already been drawn.
            if (payload != null && payload.NewlyAddedChallengeIds.Count == 0)
            {
                Plugin.Log.LogWarning($"[Réseau] Plus aucun {kind} à tirer : rien n'est envoyé.");
                return;
            }
            SendPayload(payload, "1 " + kind);
        }

        private static void SendPayload(NetworkSyncPayload payload, string label)
        {
            if (payload == null) return;
            if (!PhotonNetwork.InRoom)
            {
                Plugin.Log.LogInfo($"[Réseau] Hors room : application locale des {label}.");
                ActiveChallengeTracker.ApplyNetworkSyncPayload(payload);
                return;
            }

            Plugin.Log.LogInfo($"[Réseau] Envoi des {label} à {payload.Players.Count} joueur(s).");
            // ReceiverGroup.All includes the sender, so the master applies its own payload through
            // OnEvent, the same path every client uses.
            Raise(EVT_SYNC_PAYLOAD, JsonConvert.SerializeObject(payload), ReceiverGroup.All);
        }

        public static void BroadcastClearAllChallenges()
        {
            // Seul l'hôte (ou un joueur hors room) envoie le vidage ; les clients attendent le sien.
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
            // Outside a room the clear is applied at once and nothing is sent.
            if (!PhotonNetwork.InRoom)
            {
                ActiveChallengeTracker.ClearAllChallenges();
                return;
            }

            Plugin.Log.LogInfo("[Réseau] Envoi du vidage des défis à tous les joueurs.");
            Raise(EVT_CLEAR_ALL, "", ReceiverGroup.All);
        }

        public static void BroadcastTwinStamina(int targetActor, int senderActor, byte mode, float regularAmount, float extraAmount, float curStamina, float extraStamina, bool skipCooldown)
        {
            // skipCooldown : tous les appelants passent true, aucun délai n'est appliqué ici.
            if (!PhotonNetwork.InRoom || targetActor <= 0) return;
            var msg = new TwinStaminaMessage
            {
                TargetActor = targetActor, SenderActor = senderActor, Mode = mode,
                V1 = regularAmount, V2 = extraAmount, CurStamina = curStamina, ExtraStamina = extraStamina
            };
            RaiseTo(EVT_TWIN_STAMINA, JsonConvert.SerializeObject(msg), targetActor);
        }

        public static void BroadcastTwinStatus(int targetActor, int senderActor, int statusType, float amount)
        {
            // Same rule as the stamina message: without a room or a positive target, the status
            // change is dropped.
            if (!PhotonNetwork.InRoom || targetActor <= 0) return;
            var msg = new TwinStatusMessage { TargetActor = targetActor, SenderActor = senderActor, StatusType = statusType, Amount = amount };
            RaiseTo(EVT_TWIN_STATUS, JsonConvert.SerializeObject(msg), targetActor);
        }

        /// <summary>L'ouverture d'un bagage doit atteindre le joueur qui fait apparaître son contenu (l'hôte).</summary>
        public static void NotifyLuggageOpened(int viewId, int instanceId, int actorNumber)
        {
            // The master, or a player outside a room, records the opener directly. Other clients
            // send only to the master client group.
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
            {
                ActiveChallengeTracker.RecordLuggageOpener(viewId, instanceId, actorNumber);
                return;
            }

            var msg = new LuggageOpenedMessage { ViewId = viewId, InstanceId = instanceId, ActorNumber = actorNumber };
            Raise(EVT_LUGGAGE_OPENED, JsonConvert.SerializeObject(msg), ReceiverGroup.MasterClient);
        }

        public static void BroadcastScoutmasterSummoned(int actorNumber)
        {
            if (!PhotonNetwork.InRoom)
            {
                ActiveChallengeTracker.MarkScoutmasterSummoned(actorNumber);
                return;
            }

            // Sent to all, the sender included, so everyone marks the summon through OnEvent.
            Raise(EVT_SCOUTMASTER_SUMMONED, JsonConvert.SerializeObject(new ScoutmasterMessage { ActorNumber = actorNumber }), ReceiverGroup.All);
        }

        private static void Raise(byte code, string json, ReceiverGroup receivers)
        {
            // Reliable delivery. A false return from RaiseEvent is only logged and the event is
            // not retried.
            if (!PhotonNetwork.RaiseEvent(code, json, new RaiseEventOptions { Receivers = receivers }, SendOptions.SendReliable))
            {
                Plugin.Log.LogWarning($"[Réseau] Échec de l'envoi de l'événement {code}.");
            }
        }

        private static void RaiseTo(byte code, string json, int targetActor)
        {
            // Delivery goes to the one actor number listed, not to the whole room.
            if (!PhotonNetwork.RaiseEvent(code, json, new RaiseEventOptions { TargetActors = new[] { targetActor } }, SendOptions.SendReliable))
            {
                Plugin.Log.LogWarning($"[Réseau] Échec de l'envoi de l'événement {code} au joueur #{targetActor}.");
            }
        }

        // ── Réception ──────────────────────────────────────────

        private static void OnEvent(EventData photonEvent)
        {
            // Photon's own events reach the same handler, so any code outside the mod's range is
            // ignored.
            if (photonEvent == null || photonEvent.Code < EVT_SYNC_PAYLOAD || photonEvent.Code > EVT_SCOUTMASTER_SUMMONED) return;

            // Non-string data gives null, and null or empty text deserializes to null, so such an
            // event is dropped.
            string json = photonEvent.CustomData as string;
            try
            {
                switch (photonEvent.Code)
                {
                    case EVT_SYNC_PAYLOAD:
                    {
                        var payload = JsonConvert.DeserializeObject<NetworkSyncPayload>(json ?? "");
                        if (payload == null) return;
                        // Players may be null in a received payload, so the count falls back to 0.
                        Plugin.Log.LogInfo($"[Réseau] Défis reçus du joueur #{photonEvent.Sender} ({payload.Players?.Count ?? 0} joueur(s)).");
                        ActiveChallengeTracker.ApplyNetworkSyncPayload(payload);
                        break;
                    }
                    case EVT_CLEAR_ALL:
                        Plugin.Log.LogInfo($"[Réseau] Vidage des défis demandé par le joueur #{photonEvent.Sender}.");
                        ActiveChallengeTracker.ClearAllChallenges();
                        break;
                    case EVT_TWIN_STAMINA:
                    {
                        var msg = JsonConvert.DeserializeObject<TwinStaminaMessage>(json ?? "");
                        if (msg == null) return;
                        // The sender is taken from the message body, not from photonEvent.Sender.
                        ActiveChallengeTracker.ReceiveTwinStamina(msg.SenderActor, msg.Mode, msg.V1, msg.V2, msg.CurStamina, msg.ExtraStamina);
                        break;
                    }
                    case EVT_TWIN_STATUS:
                    {
                        var msg = JsonConvert.DeserializeObject<TwinStatusMessage>(json ?? "");
                        if (msg == null) return;
                        ActiveChallengeTracker.ReceiveTwinStatus(msg.SenderActor, msg.StatusType, msg.Amount);
                        break;
                    }
                    case EVT_LUGGAGE_OPENED:
                    {
                        var msg = JsonConvert.DeserializeObject<LuggageOpenedMessage>(json ?? "");
                        if (msg == null) return;
                        ActiveChallengeTracker.RecordLuggageOpener(msg.ViewId, msg.InstanceId, msg.ActorNumber);
                        break;
                    }
                    case EVT_SCOUTMASTER_SUMMONED:
                    {
                        var msg = JsonConvert.DeserializeObject<ScoutmasterMessage>(json ?? "");
                        if (msg == null) return;
                        ActiveChallengeTracker.MarkScoutmasterSummoned(msg.ActorNumber);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, from JSON reading or from the tracker call, is logged here and
                // never leaves the event handler.
                Plugin.Log.LogError($"[Réseau] Erreur de lecture de l'événement {photonEvent.Code} : {ex.Message}");
            }
        }
    }
}
