using System;
using System.Net.Sockets;
using System.Net;
using StriveEngine;
using Transport;

namespace App.Transport.Udp
{
    /// <summary>
    /// UdpTransport Class是UdpClient操作类, 本类型所有操作方法与UdpClient操作方法基本类似
    /// </summary>
    class UdpTransport : TransportBase
    {
        private UdpClient udpClientXIpv4;      //IPv4操作对象
        private UdpClient udpClientXIpv6;      //IPv6操作对象
        
        public event CbDelegate<IPEndPoint, byte[]> DataReceived;     //当有数据到达时引发事件
        public event CbDelegate<Exception> ErrorReceived;             //socket发生错误时引发事件

        #region UdpTransport 构造函数
        /// <summary>
        /// 构造函数, 指定地址族 IPv4, IPv6
        /// </summary>
        public UdpTransport(AddressFamily addressFamily)
        {
            //创建UdpClient对象
            if (addressFamily == AddressFamily.InterNetwork)
            {
                //IPv4系统支持性检验, 如果系统不支持, 自动抛出异常
                udpClientXIpv4 = new UdpClient(AddressFamily.InterNetwork);
            }
            else
            {
                // Only this branch checks OS support; any family other than InterNetwork, not just
                // InterNetworkV6, lands here and gets an IPv6 socket.
                if (Socket.OSSupportsIPv6 == false)
                {
                    throw new NotSupportedException(TextHelper.DecodeBase64Text("QwB1AHIAcgBlAG4AdAAgAE8AUwAgAGQAbwBlAHMAbgAnAHQAIABTAHUAcABwAG8AcgB0ACAASQBQAHYANgAgACEA"));
                }
                udpClientXIpv6 = new UdpClient(AddressFamily.InterNetworkV6);
            }
        }
        /// <summary>
        /// 构造函数, 自动检测系统支持性, 并创建IPv4, IPv6对象
        /// </summary>
        public UdpTransport()
        {
            //IPv4对象, 端口自动分配
            udpClientXIpv4 = new UdpClient(0, AddressFamily.InterNetwork);
            //IPv6系统支持性检验, 如果系统支持, 那么创建IPv6对象, 本地端口使用IPv4端口
            if (Socket.OSSupportsIPv6 == true)
            {
                // The IPv6 socket reuses the port the OS picked for the IPv4 socket, so both
                // families answer on one port; if that port is taken for IPv6 the constructor
                // closes the IPv4 socket and throws.
                int port = ((IPEndPoint)udpClientXIpv4.Client.LocalEndPoint).Port;      //获取IPv4对象当前正在使用的端口
                try
                {
                    udpClientXIpv6 = new UdpClient(port, AddressFamily.InterNetworkV6);
                }
                catch
                {
                    udpClientXIpv4.Close();
                    throw;
                }
            }
        }
        /// <summary>
        /// 构造函数, 使用端口, 自动检测系统支持性, 并创建IPv4, IPv6对象
        /// </summary>
        public UdpTransport(int port)
        {
            //IPv4系统支持性检验, 如果系统不支持, 自动抛出异常
            udpClientXIpv4 = new UdpClient(port, AddressFamily.InterNetwork);
            //IPv6系统支持性检验, 如果系统支持, 那么创建IPv6对象, 本地端口使用IPv4端口
            if (Socket.OSSupportsIPv6 == true)
            {
                // The IPv6 socket follows the IPv4 socket's actual local port, so a port of 0
                // still gives both sockets the same OS-assigned number.
                int cport = ((IPEndPoint)udpClientXIpv4.Client.LocalEndPoint).Port;     //获取IPv4对象当前正在使用的端口
                try
                {
                    udpClientXIpv6 = new UdpClient(cport, AddressFamily.InterNetworkV6);
                }
                catch
                {
                    udpClientXIpv4.Close();
                    throw;
                }
            }
        }
        /// <summary>
        /// 构造函数, 使用IP和端口, 自动生成对应IPv4或 IPv6 对象
        /// </summary>
        public UdpTransport(string ip, int port)
        {
            //确定 IP地址 的 IPv4, IPv6类型            
            IPAddress ipAddress = IPAddress.Parse(ip);
            //判断IPv6系统支持性
            if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6 && Socket.OSSupportsIPv6 == false)
            {
                throw new NotSupportedException(TextHelper.DecodeBase64Text("VABoAGUAIABJAFAAQQBkAGQAcgBlAHMAcwAgAGkAcwAgAEkAUAB2ADYAIAAsAGIAdQB0ACAAYwB1AHIAcgBlAG4AdAAgAE8AUwAgAGQAbwBlAHMAbgAnAHQAIABTAHUAcABwAG8AcgB0ACAASQBQAHYANgAgACEA"));
            }
            //判断IPv4系统支持性
            if (ipAddress.AddressFamily == AddressFamily.InterNetwork && Socket.SupportsIPv4 == false)
            {
                throw new NotSupportedException(TextHelper.DecodeBase64Text("VABoAGUAIABJAFAAQQBkAGQAcgBlAHMAcwAgAGkAcwAgAEkAUAB2ADQAIAAsAGIAdQB0ACAAYwB1AHIAcgBlAG4AdAAgAE8AUwAgAGQAbwBlAHMAbgAnAHQAIABTAHUAcABwAG8AcgB0ACAASQBQAHYANAAgACEA"));
            }
            //根据 IP地址类型, 分别创建对象
            if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
            {
                // Binding to one address leaves the other family's client null, so sends to the
                // other family throw NotSupportedException.
                udpClientXIpv4 = new UdpClient(new IPEndPoint(ipAddress, port));
            }
            if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
            {
                udpClientXIpv6 = new UdpClient(new IPEndPoint(ipAddress, port));
            }
        }
        #endregion

        #region UdpTransport 属性
        /// <summary>
        /// 获得 UdpClient 是否分割数据包, true不分割数据, false 分割数据
        /// </summary>
        public bool GetDontFragment()
        {
            // DontFragment is read from the IPv4 socket only; an IPv6-only instance always reports
            // false.
            if (udpClientXIpv4 != null)
            {
                return udpClientXIpv4.DontFragment;
            }
            return false;
        }
        /// <summary>
        /// 设置 UdpClient 是否分割数据包, true不分割数据, false 分割数据
        /// </summary>
        public void SetDontFragment(bool value)
        {
            // Only the IPv4 socket is changed; on an IPv6-only instance this call does nothing.
            if (udpClientXIpv4 != null)
            {
                udpClientXIpv4.DontFragment = value;
            }
        }
        /// <summary>
        /// 获取本地终结点的端口
        /// </summary>
        public int GetLocalPort()
        {
            // IPv4 wins when both exist; both share one port in the dual constructors, so either
            // answer is the same there.
            if (udpClientXIpv4 != null)
            {
                return ((IPEndPoint)udpClientXIpv4.Client.LocalEndPoint).Port;
            }
            else if (udpClientXIpv6 != null)
            {
                return ((IPEndPoint)udpClientXIpv6.Client.LocalEndPoint).Port;
            }
            // Zero means no socket was created.
            return 0;
        }
        /// <summary>
        /// 获取本地终结点的IP地址
        /// </summary>
        public IPAddress GetLocalAddress()
        {
            // With both sockets present, only the IPv4 local address is returned.
            if (udpClientXIpv4 != null)
            {
                return ((IPEndPoint)udpClientXIpv4.Client.LocalEndPoint).Address;
            }
            else if (udpClientXIpv6 != null)
            {
                return ((IPEndPoint)udpClientXIpv6.Client.LocalEndPoint).Address;
            }
            return null;
        }
        #endregion UdpTransport 属性

        #region UdpTransport IO控制
        /// <summary>
        /// 设置 Socket实例 的指定 System.Net.Sockets.Sock.SetSocketOption方法 选项值。
        /// </summary>
        /// <param name="level">定义"选项"的"协议"级别值</param>
        /// <param name="optionName">System.Net.Sockets.SocketOptionName, 指定要访问的"选项"</param>
        /// <param name="optionValue">包含"选项"值的 布尔值</param>
        public void SetSocketOption(System.Net.Sockets.SocketOptionLevel level, System.Net.Sockets.SocketOptionName optionName, bool optionValue)
        {
            // The option goes to every socket that exists, so both families stay configured alike.
            if (udpClientXIpv4 != null)
            {
                udpClientXIpv4.Client.SetSocketOption(level, optionName, optionValue);
            }
            if (udpClientXIpv6 != null)
            {
                udpClientXIpv6.Client.SetSocketOption(level, optionName, optionValue);
            }
        }
        /// <summary>
        /// 设置 Socket实例 的指定 System.Net.Sockets.Sock.SetSocketOption方法 选项值。
        /// </summary>
        /// <param name="level">定义"选项"的"协议"级别值</param>
        /// <param name="optionName">System.Net.Sockets.SocketOptionName, 指定要访问的"选项"</param>
        /// <param name="optionValue">字节数组, 其中包含选项的值</param>
        public void SetSocketOption(System.Net.Sockets.SocketOptionLevel level, System.Net.Sockets.SocketOptionName optionName, byte[] optionValue)
        {
            if (udpClientXIpv4 != null)
            {
                udpClientXIpv4.Client.SetSocketOption(level, optionName, optionValue);
            }
            if (udpClientXIpv6 != null)
            {
                udpClientXIpv6.Client.SetSocketOption(level, optionName, optionValue);
            }
        }
        /// <summary>
        /// 设置 Socket实例 的指定 System.Net.Sockets.Sock.SetSocketOption方法 选项值。
        /// </summary>
        /// <param name="level">定义"选项"的"协议"级别值</param>
        /// <param name="optionName">System.Net.Sockets.SocketOptionName, 指定要访问的"选项"</param>
        /// <param name="optionValue">包含"选项"值的 Int32</param>
        public void SetSocketOption(System.Net.Sockets.SocketOptionLevel level, System.Net.Sockets.SocketOptionName optionName, int optionValue)
        {
            if (udpClientXIpv4 != null)
            {
                udpClientXIpv4.Client.SetSocketOption(level, optionName, optionValue);
            }
            if (udpClientXIpv6 != null)
            {
                udpClientXIpv6.Client.SetSocketOption(level, optionName, optionValue);
            }
        }
        /// <summary>
        /// 设置 Socket实例 的指定 System.Net.Sockets.Sock.SetSocketOption方法 选项值。
        /// </summary>
        /// <param name="level">定义"选项"的"协议"级别值</param>
        /// <param name="optionName">System.Net.Sockets.SocketOptionName, 指定要访问的"选项"</param>
        /// <param name="optionValue">对象, 其中包含 选项的值。</param>
        public void SetSocketOption(System.Net.Sockets.SocketOptionLevel level, System.Net.Sockets.SocketOptionName optionName, object optionValue)
        {
            if (udpClientXIpv4 != null)
            {
                udpClientXIpv4.Client.SetSocketOption(level, optionName, optionValue);
            }
            if (udpClientXIpv6 != null)
            {
                udpClientXIpv6.Client.SetSocketOption(level, optionName, optionValue);
            }
        }
        /// <summary>
        /// 设置 Socket实例 的指定 System.Net.Sockets.Sock.IOControl方法 操作模式
        /// </summary>
        /// <param name="ioControlCode">定义控制代码的 System.Net.Sockets.Sock.IOControlCode 对象</param>
        /// <param name="optionInValue">包含作为输入的类型数据的字节数组</param>
        /// <param name="optionOutValue">包含为输出类型数据的字节数组。</param>
        /// <returns>返回一个 System.Int32 值</returns>
        public int IOControl(System.Net.Sockets.IOControlCode ioControlCode, byte[] optionInValue, byte[] optionOutValue)
        {
            // When both sockets exist, the IPv4 result is overwritten and only the IPv6 result
            // comes back.
            int result = 0;
            if (udpClientXIpv4 != null)
            {
                result = udpClientXIpv4.Client.IOControl(ioControlCode, optionInValue, optionOutValue);
            }
            if (udpClientXIpv6 != null)
            {
                result = udpClientXIpv6.Client.IOControl(ioControlCode, optionInValue, optionOutValue);
            }
            return result;
        }
        /// <summary>
        /// 设置 Socket实例 的指定 System.Net.Sockets.Sock.IOControl方法 操作模式
        /// </summary>
        /// <param name="ioControlCode">控制代码值</param>
        /// <param name="optionInValue">包含作为输入的类型数据的字节数组</param>
        /// <param name="optionOutValue">包含为输出类型数据的字节数组</param>
        /// <returns>返回一个 System.Int32 值</returns>
        public int IOControl(int ioControlCode, byte[] optionInValue, byte[] optionOutValue)
        {
            int result = 0;
            if (udpClientXIpv4 != null)
            {
                result = udpClientXIpv4.Client.IOControl(ioControlCode, optionInValue, optionOutValue);
            }
            if (udpClientXIpv6 != null)
            {
                result = udpClientXIpv6.Client.IOControl(ioControlCode, optionInValue, optionOutValue);
            }
            return result;
        }
        #endregion UdpTransport IO控制

        #region UdpTransport 接收数据
        /// <summary>
        /// 开始对远程主机异步接收数据报
        /// </summary>
        public void BeginReceiveAll()
        {
            //指定从 UdpClient开始对远程主机异步接收数据报 的引用
            if (udpClientXIpv4 != null)
            {
                // Each socket runs its own receive loop; the client travels as state so the shared
                // callback knows which one completed.
                udpClientXIpv4.BeginReceive(new AsyncCallback(ReceiverBack), this.udpClientXIpv4);
            }
            if (udpClientXIpv6 != null)
            {
                udpClientXIpv6.BeginReceive(new AsyncCallback(ReceiverBack), this.udpClientXIpv6);
            }
        }
        /// <summary>
        /// 结束挂起的异步接收的回调函数
        /// </summary>
        private void ReceiverBack(IAsyncResult ar)
        {
            UdpClient udp = (UdpClient)ar.AsyncState;     //当前对象
            byte[] data = null;                     //接收的数据
            IPEndPoint remoteEP = null;             //数据来源的IP地址
            //结束本次接收
            try
            {
                //返回所收到的数据
                data = udp.EndReceive(ar, ref remoteEP);
                //开始下一次异步接收
                udp.BeginReceive(new AsyncCallback(ReceiverBack), udp);
            }
            catch (Exception ex)
            {
                // Close disposes the client and completes the pending receive with this exception;
                // returning here ends the loop quietly.
                if (ex is ObjectDisposedException)
                {
                    return;
                }
                if (ErrorReceived != null)
                {
                    //socket错误
                    ErrorReceived(ex);
                }
                // A failed receive (such as a reset after a send to a closed port) ends only that
                // receive: the next one is posted.
                if (data == null)
                {
                    try
                    {
                        udp.BeginReceive(new AsyncCallback(ReceiverBack), udp);
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }
            //判断是否收到数据,不接收空
            if (data != null)
            {
                if (DataReceived != null)
                {
                    DataReceived(remoteEP, data);
                }
            }
        }
        #endregion UdpTransport 接收数据

        #region UdpTransport 发送数据
        /// <summary>
        /// 发送数据, 到目标指定的远程主机
        /// </summary>
        /// <param name="dgram">要发送的数据报(以字节数组的形式)</param>
        /// <param name="remoteEP">发送数据的远程主机的IP终结点</param>
        public void Send(byte[] dgram, IPEndPoint remoteEP)
        {
            // The target's address family picks the socket; anything not InterNetwork goes to the
            // IPv6 socket.
            if (remoteEP.AddressFamily == AddressFamily.InterNetwork)
            {
                //udpClientXIpv4 对象系统支持性判断, 如果系统功能不支持, 则自动抛出异常, 说明当前方法不能使用
                if (udpClientXIpv4 == null)
                {
                    throw new NotSupportedException(TextHelper.DecodeBase64Text("VABoAGUAIAB0AGEAcgBnAGUAdAAgAEkAUABFAG4AZABQAG8AaQBuAHQAIABpAHMAIABJAFAAdgA0ACAALABiAHUAdAAgAGMAdQByAHIAZQBuAHQAIABpAG4AcwB0AGEAbgBjAGUAIABkAG8AZQBzAG4AJwB0ACAAUwB1AHAAcABvAHIAdAAgAEkAUAB2ADQAIAAhAA=="));
                }
                //IPv4 来源数据, 使用 udpClientXIpv4 对象, 阻塞发送
                udpClientXIpv4.Send(dgram, dgram.Length, remoteEP);
            }
            else
            {
                //udpClientXIpv6 对象系统支持性判断, 如果系统功能不支持, 则自动抛出异常, 说明当前方法不能使用
                if (udpClientXIpv6 == null)
                {
                    throw new NotSupportedException(TextHelper.DecodeBase64Text("VABoAGUAIAB0AGEAcgBnAGUAdAAgAEkAUABFAG4AZABQAG8AaQBuAHQAIABpAHMAIABJAFAAdgA2ACAALABiAHUAdAAgAGMAdQByAHIAZQBuAHQAIABpAG4AcwB0AGEAbgBjAGUAIABkAG8AZQBzAG4AJwB0ACAAUwB1AHAAcABvAHIAdAAgAEkAUAB2ADYAIAAhAA=="));
                }
                //IPv6 来源数据, 使用 udpClientXIpv6 对象, 阻塞发送
                udpClientXIpv6.Send(dgram, dgram.Length, remoteEP);
            }            
        }
        /// <summary>
        /// 开启异步发送数据, 到目标指定的远程主机
        /// </summary>
        /// <param name="dgram">要发送的数据报(以字节数组的形式)</param>
        /// <param name="remoteEP">发送数据的远程主机的IP终结点</param>
        public void Post(byte[] dgram, IPEndPoint remoteEP)
        {
            if (remoteEP.AddressFamily == AddressFamily.InterNetwork)
            {
                //udpClientXIpv4 对象系统支持性判断, 如果系统功能不支持, 则自动抛出异常, 说明当前方法不能使用
                if (udpClientXIpv4 == null)
                {
                    throw new NotSupportedException(TextHelper.DecodeBase64Text("VABoAGUAIAB0AGEAcgBnAGUAdAAgAEkAUABFAG4AZABQAG8AaQBuAHQAIABpAHMAIABJAFAAdgA0ACAALABiAHUAdAAgAGMAdQByAHIAZQBuAHQAIABpAG4AcwB0AGEAbgBjAGUAIABkAG8AZQBzAG4AJwB0ACAAUwB1AHAAcABvAHIAdAAgAEkAUAB2ADQAIAAhAA=="));
                }
                //IPv4 来源数据, 使用 udpClientXIpv4 对象, 非阻塞发送
                udpClientXIpv4.BeginSend(dgram, dgram.Length, remoteEP, null, null);
            }
            else
            {
                //udpClientXIpv6 对象系统支持性判断, 如果系统功能不支持, 则自动抛出异常, 说明当前方法不能使用
                if (udpClientXIpv6 == null)
                {
                    throw new NotSupportedException(TextHelper.DecodeBase64Text("VABoAGUAIAB0AGEAcgBnAGUAdAAgAEkAUABFAG4AZABQAG8AaQBuAHQAIABpAHMAIABJAFAAdgA2ACAALABiAHUAdAAgAGMAdQByAHIAZQBuAHQAIABpAG4AcwB0AGEAbgBjAGUAIABkAG8AZQBzAG4AJwB0ACAAUwB1AHAAcABvAHIAdAAgAEkAUAB2ADYAIAAhAA=="));
                }
                //IPv6 来源数据, 使用 udpClientXIpv6 对象, 非阻塞发送
                udpClientXIpv6.BeginSend(dgram, dgram.Length, remoteEP, null, null);
            }            
        }
        #endregion UdpTransport 发送数据

        #region UdpTransport 关闭 清理
        /// <summary>
        /// 关闭此实例所使用的所有 UdpClient。
        /// </summary>
        public void Close()
        {
            if (udpClientXIpv4 != null)
            {
                udpClientXIpv4.Close();
            }
            if (udpClientXIpv6 != null)
            {
                udpClientXIpv6.Close();
            }
        }
        #endregion
    }
}
