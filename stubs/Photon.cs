// Stand-in for Photon PUN 2 (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon). There is no server:
// the room lives in this process and events are carried within it. Stand-in only: PhotonNetwork.AddPlayer
// (another player joins), PhotonNetwork.ReceiveText (an event from another player arrives), and one
// Console line per event that leaves for other players:
//   [Photon] event CODE from ACTOR to RECEIVERS: CONTENT
// (RECEIVERS: All, MasterClient or "actors 2,3"; CONTENT: the string content as is).
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public int Sender { get; set; }
        public object CustomData { get; set; }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; } = "";
        public bool IsLocal => this == Photon.Pun.PhotonNetwork.LocalPlayer;
        internal Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName ?? ""; }
    }

    public class Room
    {
        public int PlayerCount => Photon.Pun.PhotonNetwork.PlayerList.Length;
    }

    public enum ReceiverGroup : byte { All = 1, MasterClient = 2 }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void Deliver(EventData data) => EventReceived?.Invoke(data);
    }
}

namespace Photon.Pun
{
    using Photon.Realtime; // inside the namespace, so that it wins over the game's global Player

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public Player Owner;
        public bool IsMine => Owner == null || Owner.IsLocal;
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient = new LoadBalancingClient();
        public static bool OfflineMode { get; set; }

        private static readonly List<Player> _players = new List<Player> { new Player(1, "") };
        private static readonly Room _room = new Room();
        private static int _nextActor = 2;
        private static Player _master;

        public static Player LocalPlayer => _players[0];
        // Solo until another player joins; the local player (actor 1) is then the master client, until SetMasterClient.
        public static bool InRoom => _players.Count > 1;
        public static Player MasterClient => InRoom ? (_players.Contains(_master) ? _master : _players[0]) : null;
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
        public static Player[] PlayerList => InRoom ? _players.ToArray() : new Player[0];
        public static Room CurrentRoom => InRoom ? _room : null;

        // Stand-in only: another player joins the room and gets the next actor number.
        public static Player AddPlayer(string nickName)
        {
            var p = new Player(_nextActor++, nickName);
            _players.Add(p);
            return p;
        }

        // Hands the master client role to a player of the room.
        public static bool SetMasterClient(Player masterClientPlayer)
        {
            if (!InRoom || !_players.Contains(masterClientPlayer)) return false;
            _master = masterClientPlayer;
            return true;
        }

        // Back to solo: the other players are gone, the local player stays actor 1.
        public static bool LeaveRoom(bool becomeInactive = true)
        {
            _players.RemoveRange(1, _players.Count - 1);
            _nextActor = 2;
            _master = null;
            return true;
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            var o = raiseEventOptions ?? RaiseEventOptions.Default;
            int me = LocalPlayer.ActorNumber;
            bool toMe, toOthers;
            string to;
            if (o.TargetActors != null && o.TargetActors.Length > 0)
            {
                toMe = o.TargetActors.Contains(me);
                toOthers = o.TargetActors.Any(a => a != me);
                to = "actors " + string.Join(",", o.TargetActors);
            }
            else
            {
                toMe = o.Receivers == ReceiverGroup.All || (o.Receivers == ReceiverGroup.MasterClient && IsMasterClient);
                toOthers = o.Receivers != ReceiverGroup.MasterClient || !IsMasterClient;
                to = o.Receivers.ToString();
            }
            if (toOthers) Console.WriteLine($"[Photon] event {eventCode} from {me} to {to}: {eventContent}");
            if (toMe) NetworkingClient?.Deliver(new EventData { Code = eventCode, Sender = me, CustomData = eventContent });
            return true;
        }

        // Stand-in only: an event from another player arrives, its content given in the text form above.
        public static void ReceiveText(int senderActor, byte code, string content)
        {
            NetworkingClient?.Deliver(new EventData { Code = code, Sender = senderActor, CustomData = content });
        }
    }
}
