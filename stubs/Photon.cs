// Stand-in for Photon PUN 2 (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): one process, offline
// by default; the start and tests create a room, add remote players and switch the master in-process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    // Photon's Hashtable: a missing key reads as null.
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key] { get => TryGetValue(key, out var v) ? v : null; set => base[key] = value; }
        // Photon property semantics: a null value deletes the key.
        internal void Merge(Hashtable changes) { foreach (var kv in changes) if (kv.Value == null) Remove(kv.Key); else base[kv.Key] = kv.Value; }
    }
}

namespace Photon.Realtime
{
    public enum ClientState { PeerCreated, Joined }

    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal { get; }
        public Hashtable CustomProperties { get; set; } = new Hashtable();
        public bool IsMasterClient => Photon.Pun.PhotonNetwork.MasterClient == this;
        internal Player(string nickName, int actorNumber, bool isLocal) { NickName = nickName; ActorNumber = actorNumber; IsLocal = isLocal; }
        /// <summary>
        /// Changes merge locally at once and no properties-update callback is raised. In an online
        /// PUN room the change applies only when the server sends it back, and PUN then calls
        /// OnPlayerPropertiesUpdate.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet) { CustomProperties.Merge(propertiesToSet); return true; }
    }

    public class Room
    {
        public string Name { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public int MasterClientId { get; internal set; }
        internal readonly SortedDictionary<int, Player> players = new();
        internal Room(string name) => Name = name;
        /// <summary>
        /// Changes apply at once here with no callback. In an online PUN room they apply when the
        /// server echoes them, and PUN then calls OnRoomPropertiesUpdate.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet) { CustomProperties.Merge(propertiesToSet); return true; }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public interface IPunObservable { void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info); }

    public struct PhotonMessageInfo
    {
        readonly int timeInt;
        public readonly Player Sender;
        public readonly PhotonView photonView;
        public PhotonMessageInfo(Player player, int timestamp, PhotonView view) { Sender = player; timeInt = timestamp; photonView = view; }
        public double SentServerTime => (uint)timeInt / 1000.0;
    }

    // Values in the order written; a reader is made from a writer's ToArray().
    public class PhotonStream
    {
        readonly List<object> data;
        int next;
        public bool IsWriting { get; }
        public bool IsReading => !IsWriting;
        public PhotonStream(bool write, object[] incomingData = null) { IsWriting = write; data = incomingData?.ToList() ?? new List<object>(); }
        public void SendNext(object obj) { if (IsWriting) data.Add(obj); else Debug.LogError("PhotonStream: SendNext on a reading stream"); }
        public object ReceiveNext()
        {
            if (IsWriting || next >= data.Count) { Debug.LogError("PhotonStream: nothing to read"); return null; }
            return data[next++];
        }
        public object[] ToArray() => data.ToArray();
    }

    public static class PhotonNetwork
    {
        /// <summary>
        /// Fixed as actor 1 even outside a room; PUN gives the local player actor number -1 until
        /// it joins one.
        /// </summary>
        public static Player LocalPlayer { get; } = new Player("Player", 1, true);
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player MasterClient => CurrentRoom != null && CurrentRoom.players.TryGetValue(CurrentRoom.MasterClientId, out var p) ? p : null;
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
        public static Player[] PlayerList => InRoom ? CurrentRoom.players.Values.ToArray() : new Player[0];
        /// <summary>
        /// Unity's local clock here, not the server time that PUN synchronises across clients.
        /// </summary>
        public static double Time => UnityEngine.Time.timeAsDouble;
        public static ClientState NetworkClientState => InRoom ? ClientState.Joined : ClientState.PeerCreated;
        public static bool IsMessageQueueRunning { get; set; } = true;
        static int lastActor = 1;

        internal static Player Find(int actor) => actor == LocalPlayer.ActorNumber ? LocalPlayer : CurrentRoom != null && CurrentRoom.players.TryGetValue(actor, out var p) ? p : null;

        // Photon calls every enabled MonoBehaviourPunCallbacks; a throwing callback is logged.
        static void Raise(Action<MonoBehaviourPunCallbacks> call)
        {
            foreach (var cb in UnityEngine.Object.FindObjectsOfType<MonoBehaviourPunCallbacks>())
                if (cb && cb.enabled) try { call(cb); } catch (Exception e) { Debug.LogException(e); }
        }

        // Stand-in-only creation of a room hosted by this process; the local player is actor 1 and master.
        public static bool CreateRoom(string roomName)
        {
            if (InRoom) return false;
            CurrentRoom = new Room(roomName) { MasterClientId = LocalPlayer.ActorNumber };
            CurrentRoom.players[LocalPlayer.ActorNumber] = LocalPlayer;
            lastActor = LocalPlayer.ActorNumber;
            // OnJoinedRoom runs during this call and OnCreatedRoom never runs. PUN creates the
            // room through the server and calls OnCreatedRoom and then OnJoinedRoom later.
            Raise(cb => cb.OnJoinedRoom());
            return true;
        }

        // Stand-in-only: a remote player joins the current room.
        public static Player AddRemotePlayer(string nickName)
        {
            if (!InRoom) throw new InvalidOperationException("AddRemotePlayer needs a room (CreateRoom first)");
            var p = new Player(nickName, ++lastActor, false);
            CurrentRoom.players[p.ActorNumber] = p;
            Raise(cb => cb.OnPlayerEnteredRoom(p));
            return p;
        }

        // Stand-in-only: a remote player leaves; if it was master the lowest actor takes over, as the server does.
        public static void RemoveRemotePlayer(Player player)
        {
            if (!InRoom || player == null || player.IsLocal || !CurrentRoom.players.Remove(player.ActorNumber)) return;
            bool wasMaster = CurrentRoom.MasterClientId == player.ActorNumber;
            Raise(cb => cb.OnPlayerLeftRoom(player));
            if (wasMaster) SetMasterClient(CurrentRoom.players.Values.First());
        }

        public static bool SetMasterClient(Player masterClientPlayer)
        {
            if (!InRoom || masterClientPlayer == null || !CurrentRoom.players.ContainsKey(masterClientPlayer.ActorNumber)) return false;
            if (CurrentRoom.MasterClientId == masterClientPlayer.ActorNumber) return true;
            CurrentRoom.MasterClientId = masterClientPlayer.ActorNumber;
            // The switch and OnMasterClientSwitched happen during this call. PUN asks the server
            // for the switch and raises the callback once the server confirms it.
            Raise(cb => cb.OnMasterClientSwitched(masterClientPlayer));
            return true;
        }

        public static bool LeaveRoom(bool becomeInactive = true)
        {
            if (!InRoom) return false;
            CurrentRoom = null;
            // becomeInactive is ignored and OnLeftRoom runs during this call; PUN calls OnLeftRoom
            // later, once the client has actually left.
            Raise(cb => cb.OnLeftRoom());
            return true;
        }
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviour
    {
        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
    }

    public class PhotonView : MonoBehaviour
    {
        static int lastViewId;
        // Runtime identity is not serialised, so every instantiated copy gets its own id and owner.
        int viewId, ownerActorNr;
        public List<Component> ObservedComponents = new List<Component>();
        // Stand-in-only: every RPC this view sent, in order; Target is an RpcTarget or a Player.
        public readonly List<(string Method, object Target, object[] Args)> SentRpcs = new();

        /// <summary>
        /// Ids here come from one process-wide counter. PUN allocates view ids per actor in blocks
        /// of 1000, or sets them for scene objects.
        /// </summary>
        public int ViewID { get => viewId != 0 ? viewId : viewId = ++lastViewId; set => viewId = value; }
        // Unset means the local player owns it, as for objects this client instantiates.
        public int OwnerActorNr { get => ownerActorNr != 0 ? ownerActorNr : PhotonNetwork.LocalPlayer.ActorNumber; set => ownerActorNr = value; }
        public bool IsMine => OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;
        public Player Owner => PhotonNetwork.Find(OwnerActorNr);

        void Awake() => _ = ViewID;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (!Sent(methodName, target, parameters)) return;
            bool local = target == RpcTarget.All || target == RpcTarget.AllBuffered || target == RpcTarget.AllViaServer || target == RpcTarget.AllBufferedViaServer
                || (target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient);
            if (local) Execute(methodName, parameters);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (Sent(methodName, targetPlayer, parameters) && targetPlayer != null && targetPlayer.IsLocal) Execute(methodName, parameters);
        }

        bool Sent(string method, object target, object[] args)
        {
            // PUN refuses RPCs outside a room.
            if (!PhotonNetwork.InRoom) { Debug.LogWarning("RPC " + method + " was not sent: not in a room."); return false; }
            SentRpcs.Add((method, target, args ?? new object[0]));
            return true;
        }

        // Runs the [PunRPC] method on each component of this GameObject, with a PhotonMessageInfo from
        // the local player when the method takes one.
        void Execute(string methodName, object[] args)
        {
            args ??= new object[0];
            var info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer, (int)(long)(PhotonNetwork.Time * 1000), this);
            bool found = false;
            foreach (var mb in GetComponents<MonoBehaviour>())
            {
                if (!mb) continue;
                for (var t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name != methodName || !m.IsDefined(typeof(PunRPC), true)) continue;
                        var ps = m.GetParameters();
                        bool takesInfo = ps.Length > 0 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo);
                        int n = ps.Length - (takesInfo ? 1 : 0);
                        if (args.Length > n || ps.Take(n).Skip(args.Length).Any(p => !p.HasDefaultValue)) continue;
                        var call = new object[ps.Length];
                        for (int i = 0; i < n; i++) call[i] = i < args.Length ? args[i] : ps[i].DefaultValue;
                        if (takesInfo) call[n] = info;
                        found = true;
                        try { m.Invoke(mb, call); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                        catch (ArgumentException e) { Debug.LogError("RPC " + methodName + " arguments do not fit: " + e.Message); }
                    }
            }
            if (!found) Debug.LogError("PhotonView with ID " + ViewID + " has no [PunRPC] method " + methodName + " taking " + args.Length + " arguments.");
        }
    }

    public class PhotonTransformView : MonoBehaviour { }
}
