using System;
using System.Net;
using System.Timers;

namespace StriveEngine
{
    /// <summary>
    /// IP address and host number with agility in any moment can convert to IPEndPoint object. The construct of an AgileIPE class can throught exception.
    /// </summary>
    [Serializable]
    public sealed class AgileIPE : IEquatable<AgileIPE>
    {
        string ipAddress = "";
        int port = 0;
        IPEndPoint ipEndPoint = null;

        /// <summary>
        /// IP address and host number with agility in any moment can convert to IPEndPoint object. The construct of an AgileIPE class can throught exception.
        /// </summary>
        public AgileIPE()
        {

        }

        /// <summary>
        /// IP address and host number with agility in any moment can convert to IPEndPoint object. The construct of an AgileIPE class can throught exception.
        /// </summary>
        /// <param name="ip">IP address of string format</param>
        /// <param name="thePort">Host number</param>
        public AgileIPE(string ip, int thePort)
        {
            IPAddress = ip;
            Port = thePort;
        }

        /// <summary>
        /// IP address and host number with agility in any moment can convert to IPEndPoint object. The construct of an AgileIPE class can throught exception.
        /// </summary>
        /// <param name="ipe">IPAddress includes IP address and port</param>
        public AgileIPE(IPEndPoint ipe)
        {
            IPAddress = ipe.Address.ToString();
            Port = ipe.Port;
        }

        /// <summary>
        /// IP address with host number, for example "127.0.0.1:9527".
        /// </summary>
        /// <param name="addressAndPort">IP address with host number for example "127.0.0.1:9527"</param>
        public AgileIPE(string addressAndPort)
        {
            string[] parts = addressAndPort.Split(':');

            IPAddress = parts[0];
            Port = int.Parse(parts[1]);
        }

        public string IPAddress
        {
            get
            {
                return ipAddress;
            }
            set
            {
                ipAddress = value;
                if (ipAddress != null)
                    ipAddress = ipAddress.Trim();
                ipEndPoint = null;
            }
        }

        public int Port
        {
            get { return port; }
            set { port = value; ipEndPoint = null; }
        }

        public IPEndPoint IPEndPoint
        {
            get
            {
                if (ipEndPoint == null)
                    ipEndPoint = new IPEndPoint(System.Net.IPAddress.Parse(ipAddress), port);

                return ipEndPoint;
            }
        }

        public override string ToString()
        {
            return string.Format("{0}:{1}", ipAddress, port);
        }

        public bool Equals(AgileIPE other)
        {
            if (Object.ReferenceEquals(other, null))
                return false;

            return (ipAddress == other.ipAddress) && (port == other.port);
        }

        public override bool Equals(object obj)
        {
            AgileIPE target = obj as AgileIPE;
            if (target == (Object)null)
            {
                return false;
            }

            return Equals(target);
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public static bool operator ==(AgileIPE a, AgileIPE b)
        {
            if (Object.ReferenceEquals(a, null) && Object.ReferenceEquals(b, null))
                return true;

            if (Object.ReferenceEquals(a, null) || Object.ReferenceEquals(b, null))
                return false;

            return a.Equals(b);
        }

        public static bool operator !=(AgileIPE a, AgileIPE b)
        {
            return !(a == b);
        }
    }  
}
