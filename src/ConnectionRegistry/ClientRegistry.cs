using System;
using System.Collections.Generic;
using StriveEngine;

using Sessions;

namespace ConnectionRegistry
{
    internal sealed class ClientRegistry
    {
        ObjectManager<System.Net.IPEndPoint, ClientChannel> m_objLst;

        public ClientRegistry()
        {
            m_objLst = new ObjectManager<System.Net.IPEndPoint, ClientChannel>();
            CountChanged += OnCountChanged;
        }

        public event CbDelegate<int> CountChanged;

        public void AddClient(ClientChannel stmCtx)
        {
            m_objLst.Add(stmCtx.UserAddress, stmCtx);
            CountChanged(GetClientCount());
        }

        public System.Collections.Generic.List<System.Net.IPEndPoint> GetClientAddresses()
        {
            return m_objLst.GetKeyList();
        }

        public void DisconnectAll()
        {
            foreach (ClientChannel channel in m_objLst.GetAll())
            {
                channel.NetStream.Close();
                channel.NetStream.Dispose();
            }
            m_objLst.Clear();
            CountChanged(GetClientCount());
        }

        public void RemoveClient(System.Net.IPEndPoint remoteEP)
        {
            m_objLst.Remove(remoteEP);
            CountChanged(GetClientCount());
        }

        public int GetClientCount()
        {
            return m_objLst.Count;
        }

        public ClientChannel GetClient(System.Net.IPEndPoint remoteEP)
        {
            return m_objLst.Get(remoteEP);
        }

        public bool HasClient(System.Net.IPEndPoint remoteEP)
        {
            return m_objLst.Contains(remoteEP);
        }

        private static void OnCountChanged(int count)
        {
        }
    }
}
