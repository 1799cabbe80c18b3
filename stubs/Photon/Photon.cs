// Stand-in for Photon PUN: a room of players that the host side sets up, PhotonViews and RPCs.
// An RPC runs its [PunRPC] method at once for each target that includes the local player; what
// goes to other players is kept in PhotonNetwork.Sent, where the host side can hand it to a
// client's copy of the object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }

        public int ActorNumber { get; }
        public string NickName { get; }
        public override string ToString() => "#" + ActorNumber + " " + NickName;
    }
}

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public struct PhotonMessageInfo
    {
        public Player Sender;
    }

    /// <summary>
    /// An RPC for players other than the local one.
    /// </summary>
    public class RpcMessage
    {
        public PhotonView View;
        public string Method;
        public object[] Parameters;
        public Player Sender;
        public RpcTarget Target;
        public Player To;

        /// <summary>
        /// Runs the message on another copy's view, as the receiving client would.
        /// </summary>
        public void Deliver(PhotonView view) => view.Run(Method, Parameters, Sender);
    }

    public static class PhotonNetwork
    {
        public static readonly List<Player> PlayerList = new List<Player>();
        public static readonly List<RpcMessage> Sent = new List<RpcMessage>();

        public static Player LocalPlayer { get; set; }
        public static Player MasterClient { get; set; }
        public static bool InRoom => PlayerList.Count > 0;
        public static bool IsMasterClient => InRoom && LocalPlayer == MasterClient;

        /// <summary>
        /// Host side: the local player and the master are in a room; more players can join later.
        /// </summary>
        public static void JoinRoom(Player local, Player master)
        {
            LeaveRoom();
            LocalPlayer = local;
            MasterClient = master;
            PlayerList.Add(master);
            if (local != master) PlayerList.Add(local);
        }

        public static void LeaveRoom()
        {
            PlayerList.Clear();
            Sent.Clear();
            LocalPlayer = MasterClient = null;
        }

        /// <summary>
        /// Host side: a player joins, and every live callback object hears of it.
        /// </summary>
        public static void AddPlayer(Player player)
        {
            PlayerList.Add(player);
            foreach (var callbacks in Engine.live.OfType<MonoBehaviourPunCallbacks>().ToArray())
            {
                if (callbacks.isActiveAndEnabled) callbacks.OnPlayerEnteredRoom(player);
            }
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private static int lastId;

        public List<Component> ObservedComponents = new List<Component>();
        public Player Owner;
        private int viewId;

        public int ViewID => viewId != 0 ? viewId : (viewId = ++lastId);

        /// <summary>
        /// Objects without an owner belong to the room, which the master client runs.
        /// </summary>
        public bool IsMine => !PhotonNetwork.InRoom || (Owner ?? PhotonNetwork.MasterClient) == PhotonNetwork.LocalPlayer;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (PhotonNetwork.InRoom)
                PhotonNetwork.Sent.Add(new RpcMessage { View = this, Method = methodName, Parameters = parameters, Sender = PhotonNetwork.LocalPlayer, Target = target });
            if (target == RpcTarget.All) Run(methodName, parameters, PhotonNetwork.LocalPlayer);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (targetPlayer == PhotonNetwork.LocalPlayer) Run(methodName, parameters, PhotonNetwork.LocalPlayer);
            else PhotonNetwork.Sent.Add(new RpcMessage { View = this, Method = methodName, Parameters = parameters, Sender = PhotonNetwork.LocalPlayer, To = targetPlayer });
        }

        internal void Run(string methodName, object[] parameters, Player sender)
        {
            foreach (var component in GetComponents<MonoBehaviour>())
            {
                var method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null || !method.IsDefined(typeof(PunRPC))) continue;
                var args = parameters.ToList();
                var last = method.GetParameters().LastOrDefault();
                if (last != null && last.ParameterType == typeof(PhotonMessageInfo)) args.Add(new PhotonMessageInfo { Sender = sender });
                method.Invoke(component, args.ToArray());
                return;
            }

            throw new MissingMethodException("No [PunRPC] method " + methodName + " on " + name);
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnPlayerEnteredRoom(Player newPlayer)
        {
        }
    }
}
