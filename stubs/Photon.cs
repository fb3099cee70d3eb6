// Stand-in for Photon PUN 2 (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): not the real network library; one local client in a room whose other players the host plays.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }

    public class EventData
    {
        public byte Code { get; internal set; }
        public object CustomData { get; internal set; }
        public int Sender { get; internal set; }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others = 0, All = 1, MasterClient = 2 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
    }

    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool IsLocal => this == Pun.PhotonNetwork.LocalPlayer;
        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }

        /// <summary>Merges the given properties into this player's; a null value removes the key.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var kv in propertiesToSet)
                if (kv.Value == null) CustomProperties.Remove(kv.Key);
                else CustomProperties[kv.Key] = kv.Value;
            return true;
        }
    }

    public class Room
    {
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        /// <summary>Each handler in turn; one that throws is logged, as the engine logs a failing callback.</summary>
        internal void Deliver(EventData ev)
        {
            foreach (Action<EventData> handler in EventReceived?.GetInvocationList() ?? new Delegate[0])
            {
                try { handler(ev); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player LocalPlayer { get; private set; } = new Player(1, "Joueur");
        public static Player MasterClient { get; private set; }
        public static bool IsMasterClient => MasterClient == LocalPlayer;
        public static Player[] PlayerList => InRoom ? CurrentRoom.Players.Values.ToArray() : new[] { LocalPlayer };
        /// <summary>Every event this client sent: code, content and receivers.</summary>
        public static readonly List<(byte code, object content, ReceiverGroup receivers)> Sent = new List<(byte, object, ReceiverGroup)>();

        /// <summary>Records the event, and delivers it here too when the receivers include this client.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            ReceiverGroup to = raiseEventOptions?.Receivers ?? ReceiverGroup.Others;
            Sent.Add((eventCode, eventContent, to));
            if (to == ReceiverGroup.All || (to == ReceiverGroup.MasterClient && IsMasterClient))
                Receive(eventCode, LocalPlayer.ActorNumber, eventContent);
            return true;
        }

        /// <summary>Host: an event arriving from the given actor.</summary>
        public static void Receive(byte eventCode, int sender, object content) =>
            NetworkingClient.Deliver(new EventData { Code = eventCode, Sender = sender, CustomData = content });

        /// <summary>Host: joins a room of these players; the first is this client, actors count from 1 and 1 is master.</summary>
        public static void JoinRoom(params string[] nickNames)
        {
            CurrentRoom = new Room();
            for (int i = 0; i < nickNames.Length; i++) CurrentRoom.Players[i + 1] = new Player(i + 1, nickNames[i]);
            LocalPlayer = CurrentRoom.Players[1];
            MasterClient = LocalPlayer;
            Sent.Clear();
        }

        public static void LeaveRoom()
        {
            CurrentRoom = null;
            LocalPlayer = new Player(1, "Joueur");
            MasterClient = LocalPlayer;
            Sent.Clear();
        }

        public static bool SetMasterClient(Player masterClientPlayer)
        {
            if (!InRoom || masterClientPlayer == null) return false;
            MasterClient = masterClientPlayer;
            return true;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public Player Owner { get; set; }
    }
}
