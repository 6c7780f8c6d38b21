// Stand-in for R2API: language strings, network metadata and messages in the one-process network; written for this project, not R2API's code.
using System;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value) => RoR2.Language.SetString(key, value);
    }
}

namespace R2API.Utils
{
    /// <summary>
    /// Lacks R2API's NoNeedForSync level (value 0), which sits beside EveryoneMustHaveMod there.
    /// </summary>
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod = 1
    }

    public enum VersionStrictness
    {
        DifferentModVersionsAreOk,
        EveryoneNeedSameModVersion
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        // Metadata only: the one-process network has no peers to compare mods with.
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod,
            VersionStrictness versionStrictness = VersionStrictness.DifferentModVersionsAreOk)
        {
        }
    }
}

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte
    {
        Clients = 1,
        Server = 2
    }

    public static class NetworkingAPI
    {
        static readonly HashSet<Type> messageTypes = new HashSet<Type>();

        public static bool RegisterMessageType<TMessage>() where TMessage : INetMessage, new() =>
            messageTypes.Add(typeof(TMessage));

        internal static bool IsRegistered(Type type) => messageTypes.Contains(type);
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

    public static class NetMessageExtensions
    {
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            Type type = message.GetType();
            if (!NetworkingAPI.IsRegistered(type))
                throw new InvalidOperationException($"{type.FullName} was never registered with NetworkingAPI.RegisterMessageType.");
            var writer = new NetworkWriter();
            message.Serialize(writer);
            byte[] bytes = writer.ToArray();
            bool toServer = (destination & NetworkDestination.Server) != 0;
            bool toClients = (destination & NetworkDestination.Clients) != 0;

            // Each delivery gets its own copy read back from the bytes, as each machine would.
            if ((NetworkServer.active && toServer) || (NetworkClient.active && toClients))
                Copy(type, bytes).OnReceived();
            if (NetworkServer.active)
            {
                if (toClients && NetworkSides.RemoteClient) NetworkSides.OnClient(() => Deliver(type, bytes));
            }
            else if (toServer) NetworkSides.OnServer(() => Deliver(type, bytes));
        }

        static INetMessage Copy(Type type, byte[] bytes)
        {
            var copy = (INetMessage)Activator.CreateInstance(type);
            copy.Deserialize(new NetworkReader(bytes));
            return copy;
        }

        // A failure on the receiving machine is logged there; it does not reach the sender.
        static void Deliver(Type type, byte[] bytes)
        {
            try { Copy(type, bytes).OnReceived(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
