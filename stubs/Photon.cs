// Stand-in for Photon (PUN and Realtime): one room on this machine, the local player and the others the
// host adds. RaiseEvent records what was sent; the host delivers events from other actors. No network.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public sealed class EventData
    {
        public byte Code { get; set; }
        public int Sender { get; set; }
        public object CustomData { get; set; }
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

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public sealed class Player
    {
        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }
        public int ActorNumber { get; }
        public string NickName { get; set; }
    }

    public sealed class Room
    {
        public Room(string name) { Name = name; }
        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;
    }

    public sealed class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void Receive(EventData data) => EventReceived?.Invoke(data);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; }
        public static bool InRoom => CurrentRoom != null;

        /// <summary>Every event raised, in order (stand-in only).</summary>
        public static readonly List<(byte Code, object Content, RaiseEventOptions Options, SendOptions Send)> Sent =
            new List<(byte, object, RaiseEventOptions, SendOptions)>();

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            Sent.Add((eventCode, eventContent, raiseEventOptions, sendOptions));
            return true;
        }

        // Stand-in API for the host: joining a room as the local actor, players coming and going, and an
        // event that another actor raised arriving here.
        public static Room JoinRoom(string name, int localActor, string nickName)
        {
            CurrentRoom = new Room(name);
            LocalPlayer = new Player(localActor, nickName);
            CurrentRoom.Players[localActor] = LocalPlayer;
            return CurrentRoom;
        }

        public static void Deliver(int sender, byte code, object content) =>
            NetworkingClient.Receive(new EventData { Sender = sender, Code = code, CustomData = content });
    }

    public class PhotonView : UnityEngine.MonoBehaviour
    {
        public int OwnerActorNr { get; set; }
    }
}
