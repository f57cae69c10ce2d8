// A plain stand-in for Mirror in its host mode, not Mirror: one process is the server and the host's
// client at once, with no network. A Command or a ClientRpc runs as a plain method call, and a SyncVar's
// hook is called with (old, new) when its field's value has changed by the end of a frame.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Mirror
{
    public class SyncVarAttribute : Attribute
    {
        public string hook;
    }

    public class CommandAttribute : Attribute { }

    public class ClientRpcAttribute : Attribute { }

    public class NetworkIdentity : MonoBehaviour
    {
        public uint netId;
        // NetworkServer.Spawn makes the object server and client; the host marks its own player.
        public bool isServer, isClient, isLocalPlayer;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        private readonly Dictionary<FieldInfo, object> syncedValues = new();

        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
        public bool isServer => netIdentity.isServer;
        public bool isClient => netIdentity.isClient;
        public bool isLocalPlayer => netIdentity.isLocalPlayer;

        internal override void AfterUpdate()
        {
            const BindingFlags members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (var field in GetType().GetFields(members))
            {
                var hook = field.GetCustomAttribute<SyncVarAttribute>()?.hook;
                if (hook == null) continue;
                var value = field.GetValue(this);
                if (syncedValues.TryGetValue(field, out var old) && !Equals(old, value))
                    GetType().GetMethod(hook, members).Invoke(this, new[] { old, value });
                syncedValues[field] = value;
            }
        }
    }

    public static class NetworkServer
    {
        private static uint lastNetId;

        public static void Spawn(GameObject obj)
        {
            var identity = obj.GetComponent<NetworkIdentity>();
            identity.netId = ++lastNetId;
            identity.isServer = identity.isClient = true;
        }

        public static void Destroy(GameObject obj) => UnityEngine.Object.Destroy(obj);
    }
}
