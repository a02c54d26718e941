// Stand-in for Photon PUN (PhotonNetwork, PhotonView, RPCs), written for this project from what the
// plug-in calls; it is not Photon's code. The other players are not in this process: what would
// go to them is printed as "[Photon] RPC NAME -> Others (args)".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others
    }

    /// <summary>
    /// Marks a method that other clients may call by name through PhotonView.RPC.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute
    {
    }

    public sealed class Room
    {
        public int PlayerCount { get; set; }
    }

    /// <summary>
    /// Offline until the host joins a room. Views register under their ViewID.
    /// </summary>
    public static class PhotonNetwork
    {
        internal static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();

        public static Room CurrentRoom { get; set; }

        public static bool InRoom => CurrentRoom != null;

        /// <summary>
        /// Milliseconds of game time, standing in for the server clock.
        /// </summary>
        public static int ServerTimestamp => (int)(Time.unscaledTime * 1000f);

        public static PhotonView GetPhotonView(int viewID)
        {
            return Views.TryGetValue(viewID, out PhotonView view) && view != null ? view : null;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private int viewId;

        /// <summary>
        /// True when this client owns the view; a remote player's copy is not mine.
        /// </summary>
        public bool IsMine { get; set; } = true;

        public int ViewID
        {
            get { return viewId; }
            set
            {
                if (viewId > 0 && PhotonNetwork.Views.TryGetValue(viewId, out PhotonView registered) && ReferenceEquals(registered, this))
                    PhotonNetwork.Views.Remove(viewId);
                viewId = value;
                if (value > 0)
                    PhotonNetwork.Views[value] = this;
            }
        }

        public static PhotonView Find(int viewID)
        {
            return PhotonNetwork.GetPhotonView(viewID);
        }

        /// <summary>
        /// Runs the [PunRPC] methods of that name on this GameObject when the target includes this
        /// client, and prints the call that goes to the others.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.All)
                InvokeLocally(methodName, parameters);
            List<string> shown = new List<string>();
            foreach (object parameter in parameters)
                shown.Add(Convert.ToString(parameter, CultureInfo.InvariantCulture));
            Console.WriteLine("[Photon] RPC " + methodName + " -> Others (" + string.Join(", ", shown) + ")");
        }

        private void InvokeLocally(string methodName, object[] parameters)
        {
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                foreach (MethodInfo method in behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name == methodName && method.GetParameters().Length == parameters.Length && method.IsDefined(typeof(PunRPC), true))
                        method.Invoke(behaviour, parameters);
                }
            }
        }

        private void OnDestroy()
        {
            ViewID = 0;
        }
    }
}
