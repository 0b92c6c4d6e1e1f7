/*
 * Tracks connected client channels keyed by their remote endpoint. Every add, remove or bulk
 * disconnect raises CountChanged with the new total, so listeners always get the count as it
 * stands after the change.
 */
using System;
using System.Collections.Generic;
using StriveEngine;

using Sessions;

namespace ConnectionRegistry
{
    internal sealed class ClientRegistry
    {
        ObjectManager<System.Net.IPEndPoint, ClientChannel> channels;

        public ClientRegistry()
        {
            channels = new ObjectManager<System.Net.IPEndPoint, ClientChannel>();
            // Subscribing the empty handler keeps the event non-null, so AddClient, RemoveClient
            // and DisconnectAll can invoke it directly without a null check.
            CountChanged += OnCountChanged;
        }

        public event CbDelegate<int> CountChanged;

        public void AddClient(ClientChannel channel)
        {
            channels.Add(channel.UserAddress, channel);
            CountChanged(GetClientCount());
        }

        public System.Collections.Generic.List<System.Net.IPEndPoint> GetClientAddresses()
        {
            return channels.GetKeyList();
        }

        public void DisconnectAll()
        {
            // Each stream is closed and disposed before the map is cleared, so a channel's
            // connection is shut down before its entry is dropped.
            foreach (ClientChannel channel in channels.GetAll())
            {
                channel.NetStream.Close();
                channel.NetStream.Dispose();
            }
            channels.Clear();
            CountChanged(GetClientCount());
        }

        /// <summary>
        /// The count is raised after the removal whether or not the endpoint was present.
        /// </summary>
        public void RemoveClient(System.Net.IPEndPoint remoteEP)
        {
            channels.Remove(remoteEP);
            CountChanged(GetClientCount());
        }

        public int GetClientCount()
        {
            return channels.Count;
        }

        public ClientChannel GetClient(System.Net.IPEndPoint remoteEP)
        {
            return channels.Get(remoteEP);
        }

        public bool HasClient(System.Net.IPEndPoint remoteEP)
        {
            return channels.Contains(remoteEP);
        }

        private static void OnCountChanged(int count)
        {
        }
    }
}
