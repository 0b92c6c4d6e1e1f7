/*
 * Wraps one client connection: its network stream, the peer's endpoint, a callback and two usage
 * counters. Incoming data is handed to a ByteOrderedExecutor, whose handler calls the supplied
 * callback with this session as the first argument. IncrementOperations/DecrementOperations and
 * IncrementBusy/DecrementBusy change the two counters atomically. Callers read the counters to
 * decide whether the session is in use. The stream-disposed flag is only changed through its
 * public setter, so other code must set it when the stream is closed.
 */
using System;
using System.Net.Sockets;
using System.Net;
using StriveEngine;
using Execution;
using Sessions;

namespace App.Transport.Sessions
{
    /// <summary>
    /// 客户端会话上下文, 内部完成网络句柄管理, 网络消息管理, 包含操作计数机制
    /// </summary>
    abstract class ClientSession : ClientChannel
    {
        /// <summary>
        /// Called only from EventBody, which supplies this session as the first argument.
        /// </summary>
        private CbDelegate<ClientChannel, byte[]> evBody;        //回调委托指针
        private ByteOrderedExecutor asynMessageExecutor;              //异步请求事件管理
        private IPEndPoint endPoint = null;                       //用户的网络地址
        /// <summary>
        /// Set once by the field initializer, in local time, when the instance is created.
        /// </summary>
        private DateTime time = DateTime.Now;       //上下文创建时间

        /// <summary>
        /// Nothing in this class sets this to true; only the NetStreamDisposed setter changes it.
        /// </summary>
        private bool isDisposed = false;                          //网络数据流是否已释放
        private NetworkStream stream = null;                      //Net数据流

        private int operationCount = 0;         //正在进行的操作数
        private int busyCount = 0;              //正在处理的忙碌数

        /// <summary>
        /// 构造函数
        /// </summary>
        public ClientSession(NetworkStream stream, IPEndPoint addr, CbDelegate<ClientChannel, byte[]> pointer)
        {
            this.stream = stream;                       //网络"读写流"对象
            this.endPoint = addr;                       //对端的网络地址
            this.evBody = pointer;                      //"上下文"环境中的回调函数指针
            // The executor receives EventBody rather than evBody, because its handler takes only
            // the bytes. EventBody adds this session as the sender.
            this.asynMessageExecutor = new ByteOrderedExecutor(EventBody);
        }
        private void EventBody(byte[] data) { evBody(this, data); }

        /// <summary>
        /// 异步请求事件管理
        /// </summary>
        public ByteOrderedExecutor AsynMessageExecutor { get { return asynMessageExecutor; } }
        /// <summary>
        /// 上下文创建的时间
        /// </summary>
        public DateTime CreateTime { get { return time; } }

        /// <summary>
        /// 用于指示当前流是否已释放
        /// </summary>
        public bool NetStreamDisposed { get { return isDisposed; } set { isDisposed = value; } }
        /// <summary>
        /// 获得 Net流
        /// </summary>
        public NetworkStream NetStream { get { return stream; } }
        /// <summary>
        /// 获得 当前上下文环境中的用户网络地址
        /// </summary>
        public IPEndPoint UserAddress { get { return endPoint; } }

        /// <summary>
        /// 获得当前正在进行的操作数
        /// </summary>
        public int GetOperationCount()
        {
            return operationCount;
        }
        /// <summary>
        /// 增加操作数量
        /// </summary>
        public void IncrementOperations()
        {
            System.Threading.Interlocked.Increment(ref operationCount);
        }
        /// <summary>
        /// 减少操作数量
        /// </summary>
        public void DecrementOperations()
        {
            System.Threading.Interlocked.Decrement(ref operationCount);
            // A decrement with no matching increment would leave the count at -1. It is reset to 0
            // so a stray call cannot hide the next real operation: 0 → -1 → 0, then one increment
            // gives 1.
            if (operationCount < 0)
            {
                operationCount = 0;
            }
        }
        /// <summary>
        /// 获得当前的忙碌数
        /// </summary>
        public int GetBusyCount()
        {
            return busyCount;
        }
        /// <summary>
        /// 增加忙碌数量
        /// </summary>
        public void IncrementBusy()
        {
            System.Threading.Interlocked.Increment(ref busyCount);
        }
        /// <summary>
        /// 减少忙碌数量
        /// </summary>
        public void DecrementBusy()
        {
            System.Threading.Interlocked.Decrement(ref busyCount);
            if (busyCount < 0)
            {
                busyCount = 0;
            }
        }
        /// <summary>
        /// 用于同时返回忙碌数和操作数
        /// </summary>
        public void GetCounts(out int busy, out int operations)
        {
            // The two values come from two separate plain reads, not from one combined snapshot.
            busy = GetBusyCount();
            operations = GetOperationCount();
        }
        /// <summary>
        /// 获得操作数与忙碌数之和
        /// </summary>
        public int GetTotalCount()
        {
            // For example, 2 operations and 1 busy give 3.
            return operationCount + busyCount;
        }

        /// <summary>
        /// 获得上下文环境中是否有正在进行的操作
        /// </summary>
        public bool ChannelIsBusy
        {
            // True as soon as either counter is positive, for example 0 operations and 1 busy.
            get { return operationCount > 0 || busyCount > 0; }
        }
    }
}
