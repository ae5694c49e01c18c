/*
 * Stands in for Unity Netcode for GameObjects (Unity.Netcode), which no registry serves. There is
 * no network and no Netcode patching: this process is the host and its one client, client 0, so an
 * RPC is a plain method call and ownership is an id compared with the local one.
 */
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>
        /// This process's client id, where Netcode would read NetworkManager.Singleton.LocalClientId.
        /// </summary>
        internal const ulong LocalClientId = 0;

        /// <summary>
        /// The server (client 0) owns what it spawns until ownership is handed on.
        /// </summary>
        public ulong OwnerClientId { get; internal set; }

        public bool IsOwner
        {
            get { return OwnerClientId == LocalClientId; }
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute
    {
    }
}
