// Stand-in for the game's modding library R2API: network prefab clones, content added to the
// game's catalogs, language tokens, and network messages. The stand-in game is its own client, so
// a message sent to the clients is written with NetworkWriter, read back into a new instance with
// NetworkReader, and its OnReceived runs here.
using System;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    /// <summary>The R2API modules this stand-in provides, as BepInEx sees them.</summary>
    public static class R2APIModules
    {
        public static readonly string[] Guids =
        {
            "com.bepis.r2api", "com.bepis.r2api.prefab", "com.bepis.r2api.content_management",
            "com.bepis.r2api.language", "com.bepis.r2api.networking"
        };
    }

    public static class PrefabAPI
    {
        /// <summary>A copy that lives as a prefab: outside the scene, never ticked, kept across loads.</summary>
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            GameObject copy = Cloner.CloneTree(g, new Dictionary<UnityEngine.Object, UnityEngine.Object>());
            copy.prefab = true;
            copy.name = nameToSet;
            return copy;
        }
    }

    public static class ContentAddition
    {
        public static bool AddBody(GameObject bodyPrefab) { BodyCatalog.Add(bodyPrefab); return true; }
        public static bool AddMaster(GameObject masterPrefab) { MasterCatalog.Add(masterPrefab); return true; }
    }

    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Language.Set(key, value);
    }
}

namespace R2API.Networking
{
    public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    public static class NetworkingAPI
    {
        internal static readonly HashSet<Type> Registered = new HashSet<Type>();
        public static bool RegisterMessageType<TMessage>() where TMessage : INetMessage, new() => Registered.Add(typeof(TMessage));
    }

    public static class NetMessageExtensions
    {
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            Type type = message.GetType();
            if (!NetworkingAPI.Registered.Contains(type))
                throw new InvalidOperationException($"{type.Name} no esta registrado en NetworkingAPI.");
            var writer = new NetworkWriter();
            message.Serialize(writer);
            if (destination != NetworkDestination.Clients) return;
            var received = (INetMessage)Activator.CreateInstance(type, true);
            received.Deserialize(new NetworkReader(writer.ToArray()));
            received.OnReceived();
        }
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }
}
