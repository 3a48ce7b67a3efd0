// Stand-in for the Photon PUN network library: one local client, rooms, events, views and RPCs.
using System;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>
    /// A missing key throws KeyNotFoundException here, as a Dictionary does, while Photon's
    /// Hashtable indexer returns null.
    /// </summary>
    public class Hashtable : Dictionary<object, object>
    {
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };

        public bool Reliability;
    }

    public class EventData
    {
        public byte Code { get; set; }
        public int Sender { get; set; }
        public object CustomData { get; set; }
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber, bool isLocal)
        {
            ActorNumber = actorNumber;
            IsLocal = isLocal;
            NickName = "Player " + actorNumber;
        }

        public int ActorNumber { get; }
        public bool IsLocal { get; }
        public string NickName { get; set; }
    }

    public class RoomInfo
    {
        public Hashtable CustomProperties { get; } = new Hashtable();
    }

    public class Room : RoomInfo
    {
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int MasterClientId { get; set; }
        public int PlayerCount => Players.Count;

        // Applies the given properties at once (a null value removes the key).
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            // PUN sends this change through the server instead, and clients see it when the server
            // relays it back.
            foreach (KeyValuePair<object, object> p in propertiesToSet)
            {
                if (p.Value == null) CustomProperties.Remove(p.Key);
                else CustomProperties[p.Key] = p.Value;
            }
            return true;
        }
    }

    public enum ReceiverGroup
    {
        Others,
        All,
        MasterClient
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        // Delivers an incoming event to the handlers.
        public void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
        AllBuffered,
        OthersBuffered,
        AllViaServer,
        AllBufferedViaServer
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public class SentEvent
    {
        public byte Code;
        public object Content;
        public ReceiverGroup Receivers;
        public int Sender;
    }

    public class SentRpc
    {
        public int ViewID;
        public string Method;
        public RpcTarget Target;
        public object[] Args;
    }

    public static class PhotonNetwork
    {
        private static readonly Player Offline = new Player(-1, true);
        private static int _nextViewId = 100000;

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; } = Offline;
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static Player MasterClient =>
            InRoom && CurrentRoom.Players.TryGetValue(CurrentRoom.MasterClientId, out Player p) ? p : null;

        // Host side: every event raised and every RPC sent, in order.
        public static readonly List<SentEvent> Sent = new List<SentEvent>();
        public static readonly List<SentRpc> Rpcs = new List<SentRpc>();
        // Host side: the view ids of objects destroyed across the network, in order.
        public static readonly List<int> Destroyed = new List<int>();

        // Host side: the local client joins a new room with these players; the lowest actor number is master.
        public static Room JoinRoom(int localActor, params int[] otherActors)
        {
            Room room = new Room { MasterClientId = localActor };
            LocalPlayer = new Player(localActor, true);
            room.Players[localActor] = LocalPlayer;
            foreach (int actor in otherActors)
            {
                room.Players[actor] = new Player(actor, false);
                room.MasterClientId = Math.Min(room.MasterClientId, actor);
            }
            CurrentRoom = room;
            return room;
        }

        // Host side: makes another player (or this one) the master client.
        public static bool SetMasterClient(int actorNumber)
        {
            if (!InRoom || !CurrentRoom.Players.ContainsKey(actorNumber)) return false;
            CurrentRoom.MasterClientId = actorNumber;
            return true;
        }

        public static bool LeaveRoom()
        {
            bool was = InRoom;
            CurrentRoom = null;
            LocalPlayer = Offline;
            return was;
        }

        // Recorded always; delivered to this client's handlers only in a room whose receivers include it.
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            ReceiverGroup receivers = raiseEventOptions != null ? raiseEventOptions.Receivers : ReceiverGroup.Others;
            Sent.Add(new SentEvent { Code = eventCode, Content = eventContent, Receivers = receivers, Sender = LocalPlayer.ActorNumber });
            if (!InRoom) return false;
            // The handlers run synchronously inside this call, while PUN sends the event out and
            // any delivery to the sender comes back later from the server.
            if (receivers == ReceiverGroup.All || (receivers == ReceiverGroup.MasterClient && IsMasterClient))
            {
                NetworkingClient.OnEvent(new EventData { Code = eventCode, Sender = LocalPlayer.ActorNumber, CustomData = eventContent });
            }
            return true;
        }

        /// <summary>
        /// There is no ownership check here, while PUN logs an error and refuses to destroy a
        /// networked object that is not IsMine unless the caller is the master client.
        /// </summary>
        public static void Destroy(GameObject targetGo)
        {
            PhotonView view = targetGo != null ? targetGo.GetComponent<PhotonView>() : null;
            if (view != null) Destroyed.Add(view.ViewID);
            UnityEngine.Object.Destroy(targetGo);
        }

        // Owned by the room (controlled by the master); only the master may create one in a room.
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation)
        {
            if (InRoom && !IsMasterClient) return null;
            return Spawn(prefabName, position, rotation, 0);
        }

        /// <summary>
        /// This spawns even outside a room, while PUN logs an error and returns null unless the
        /// client is in a room or in offline mode.
        /// </summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation)
        {
            return Spawn(prefabName, position, rotation, InRoom ? LocalPlayer.ActorNumber : 0);
        }

        private static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, int owner)
        {
            GameObject prefab = Resources.Load<GameObject>(prefabName);
            if (prefab == null)
            {
                Console.Error.WriteLine("PhotonNetwork: no prefab at Resources path '" + prefabName + "'");
                return null;
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true))
            {
                view.ViewID = ++_nextViewId;
                view.OwnerActorNr = owner;
            }
            return go;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        // 0 until networked: PhotonNetwork hands out ids above 100000, so host-set ids below that stay unique.
        public int ViewID { get; set; }

        // 0 for a room or scene object, which the master client controls.
        public int OwnerActorNr { get; set; }

        public bool IsMine => !PhotonNetwork.InRoom
            || (OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber);

        public static PhotonView Find(int viewID)
        {
            if (viewID <= 0) return null;
            foreach (PhotonView view in UnityEngine.Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.None))
            {
                if (view.ViewID == viewID) return view;
            }
            return null;
        }

        // Recorded always; run at once on this object's components when the target includes this client.
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            parameters ??= Array.Empty<object>();
            PhotonNetwork.Rpcs.Add(new SentRpc { ViewID = ViewID, Method = methodName, Target = target, Args = parameters });
            // The ViaServer targets run at once here, while PUN brings them back to the sender
            // only through the server.
            bool here = target == RpcTarget.All || target == RpcTarget.AllBuffered || target == RpcTarget.AllViaServer
                || target == RpcTarget.AllBufferedViaServer
                || (target == RpcTarget.MasterClient && (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient));
            if (!here) return;
            bool found = false;
            foreach (Component c in GetComponents<Component>())
            {
                // Any method with a matching name and arguments is called here, while PUN invokes
                // only methods marked [PunRPC].
                MethodInfo m = FindMethod(c.GetType(), methodName, parameters);
                if (m == null) continue;
                found = true;
                try
                {
                    m.Invoke(c, parameters);
                }
                catch (TargetInvocationException e)
                {
                    Console.Error.WriteLine("PhotonView: RPC " + methodName + " threw " + e.InnerException);
                }
            }
            if (!found) Console.Error.WriteLine("PhotonView: RPC method '" + methodName + "' not found on " + name);
        }

        private static MethodInfo FindMethod(Type type, string name, object[] args)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length != args.Length) continue;
                    bool fits = true;
                    for (int i = 0; i < ps.Length && fits; i++)
                    {
                        fits = args[i] == null ? !ps[i].ParameterType.IsValueType : ps[i].ParameterType.IsInstanceOfType(args[i]);
                    }
                    if (fits) return m;
                }
            }
            return null;
        }
    }
}
