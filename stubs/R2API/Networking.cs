// Working replacement for the networking helper: on this host (server and client at once) a sent message is written, read back and received.
using System;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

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
        internal static readonly HashSet<Type> messageTypes = new HashSet<Type>();

        public static void RegisterMessageType<TMessage>() where TMessage : INetMessage, new()
        {
            messageTypes.Add(typeof(TMessage));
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

    public static class NetMessageExtensions
    {
        // Each destination this host plays (clients and/or server) receives its own copy read back from the written bytes.
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            if (!NetworkingAPI.messageTypes.Contains(message.GetType()))
            {
                throw new InvalidOperationException("Message type " + message.GetType() + " is not registered.");
            }
            var writer = new NetworkWriter();
            message.Serialize(writer);
            byte[] bytes = writer.ToArray();
            if ((destination & NetworkDestination.Server) != 0 && NetworkServer.active)
            {
                Receive(message.GetType(), bytes);
            }
            if ((destination & NetworkDestination.Clients) != 0 && NetworkClient.active)
            {
                Receive(message.GetType(), bytes);
            }
        }

        private static void Receive(Type type, byte[] bytes)
        {
            var received = (INetMessage)Activator.CreateInstance(type);
            received.Deserialize(new NetworkReader(bytes));
            received.OnReceived();
        }
    }
}
