// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon). There is no
// server: the host sets the room state and hands in other players' events; what would go over the
// network is printed. An RPC to All also runs on the local view's components, as PUN does.
using System;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All }

    public enum ViewSynchronization { Off, Unreliable }

    public static class PhotonNetwork
    {
        static int lastViewId = 1000;

        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }
        public static Player[] PlayerListOthers { get; set; } = new Player[0];
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            byte[] bytes = eventContent as byte[];
            Console.WriteLine("[Photon] RaiseEvent " + eventCode + " → "
                + (raiseEventOptions.TargetActors != null ? "Actors " + string.Join(", ", raiseEventOptions.TargetActors) : raiseEventOptions.Receivers.ToString())
                + " [" + (bytes == null ? "" : string.Join(", ", bytes)) + "]");
            return true;
        }

        // Spawns the Resources prefab for everyone in the room, with a new ViewID
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            GameObject prefab = Resources.Load<GameObject>(prefabName);
            if (prefab == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            PhotonView view = go.GetComponent<PhotonView>();
            if (view != null)
            {
                view.ViewID = ++lastViewId;
                view.IsMine = true;
                view.InstantiationData = data;
            }
            Console.WriteLine("[Photon] Instantiate " + prefabName + " ViewID=" + (view == null ? 0 : view.ViewID));
            return go;
        }

        public static void Destroy(GameObject targetGo)
        {
            Console.WriteLine("[Photon] Destroy " + targetGo.name);
            UnityEngine.Object.Destroy(targetGo);
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
        public bool IsMine { get; set; }
        public ViewSynchronization Synchronization { get; set; }
        public List<Component> ObservedComponents { get; set; } = new List<Component>();
        public object[] InstantiationData { get; set; }

        // To one player only: printed, as nothing runs here for another player
        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            Console.WriteLine("[Photon] RPC " + methodName + "(" + string.Join(", ", parameters) + ") → Player " + targetPlayer.ActorNumber + " ViewID=" + ViewID);
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Console.WriteLine("[Photon] RPC " + methodName + "(" + string.Join(", ", parameters) + ") → " + target + " ViewID=" + ViewID);
            foreach (Component c in gameObject.GetComponentsInChildren<Component>(true))
            {
                // Any method of that name is invoked here, public or not; PUN only calls methods
                // marked with the PunRPC attribute.
                MethodInfo m = c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null) continue;
                try { m.Invoke(c, parameters); }
                catch (TargetInvocationException e) { Console.WriteLine("[Photon] RPC " + methodName + " failed: " + e.InnerException.Message); }
            }
        }
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
        public int[] TargetActors { get; set; }
    }

    // Another player in the room, set up by the host
    public class Player
    {
        public Player(int actorNumber) { ActorNumber = actorNumber; }

        public int ActorNumber { get; private set; }
    }

    public class LoadBalancingClient
    {
        Action<EventData> handlers;

        public event Action<EventData> EventReceived
        {
            add { handlers += value; Console.WriteLine("[Photon] EventReceived handler added"); }
            remove { handlers -= value; Console.WriteLine("[Photon] EventReceived handler removed"); }
        }

        // An event from another player, handed in by the host
        public void OnEvent(EventData photonEvent)
        {
            if (handlers != null) handlers(photonEvent);
        }
    }
}

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code { get; set; }
        public int Sender { get; set; }
        public object CustomData { get; set; }
    }

    public struct SendOptions
    {
        /// <summary>
        /// A default value with no settings here, unlike PUN's SendReliable, which has Reliability
        /// set to true.
        /// </summary>
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}
