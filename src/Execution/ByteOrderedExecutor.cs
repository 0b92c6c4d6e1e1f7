/*
 * Sets up an AsynOrderedExecutor over byte arrays, passing 10 and the callback to Initialize.
 */
namespace Execution
{
    using StriveEngine;
    
    internal class ByteOrderedExecutor : AsynOrderedExecutor<byte[]>
    {
        public ByteOrderedExecutor(CbDelegate<byte[]> pointer)
        {
            this.Initialize(10, pointer);
        }
    }
}
