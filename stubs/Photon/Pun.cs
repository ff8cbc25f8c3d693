// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): views, RPCs and
// the room settings. There is no network and there are no other clients: an RPC reaches this
// client's [PunRPC] method at once when its target includes this client, and calls for the others
// are kept in a list. Not Photon's code; written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    // A namespace with no type in it does not reach other assemblies.
    internal static class Placeholder { }
}

namespace Photon.Realtime
{
    public class Player
    {
        public Player(bool isMasterClient) => IsMasterClient = isMasterClient;
        public bool IsMasterClient { get; }
    }
}

namespace Photon.Pun
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player sender) => Sender = sender;
        public Player Sender { get; }
    }

    // What the host sets: whether this is a multiplayer room and whether this client is its master.
    public static class PhotonNetwork
    {
        public static bool InRoom;
        public static bool IsMasterClient = true;
        public static Player LocalPlayer => new(!InRoom || IsMasterClient);

        // The calls sent to the other clients, buffered ones included.
        public static readonly List<(int ViewID, string Method, RpcTarget Target, object[] Args)> SentCalls = new();
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> views = new();
        private static int lastViewID = 1000;

        public List<Component> ObservedComponents = new();
        public int ViewID { get; private set; }

        private void Awake()
        {
            ViewID = ++lastViewID;
            views[ViewID] = this;
        }

        private void OnDestroy() => views.Remove(ViewID);

        public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out var v) && v != null ? v : null;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool toMe = target is not (RpcTarget.Others or RpcTarget.OthersBuffered)
                && (target != RpcTarget.MasterClient || PhotonNetwork.LocalPlayer.IsMasterClient);
            bool toOthers = PhotonNetwork.InRoom && (target != RpcTarget.MasterClient || !PhotonNetwork.IsMasterClient);
            if (toOthers)
                PhotonNetwork.SentCalls.Add((ViewID, methodName, target, parameters));
            if (toMe)
                Receive(PhotonNetwork.LocalPlayer, methodName, parameters);
        }

        // An RPC arriving from the given player: the [PunRPC] method of that name on this object,
        // with a trailing PhotonMessageInfo when the method takes one.
        public void Receive(Player sender, string methodName, params object[] parameters)
        {
            foreach (var b in GetComponents<MonoBehaviour>())
            {
                var method = b.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == methodName && m.IsDefined(typeof(PunRPC)));
                if (method == null) continue;
                var args = parameters.ToList();
                var declared = method.GetParameters();
                if (declared.Length > 0 && declared[^1].ParameterType == typeof(PhotonMessageInfo))
                    args.Add(new PhotonMessageInfo(sender));
                try
                {
                    method.Invoke(b, args.ToArray());
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException!).Throw();
                }
                return;
            }
            throw new MissingMethodException($"No [PunRPC] method '{methodName}' on '{name}'.");
        }
    }

    public class PhotonTransformView : MonoBehaviour { }
    public class PhotonTransformViewClassic : MonoBehaviour { }
    public class PhotonRigidbodyView : MonoBehaviour { }
}
