using System;
using System.Text;
using StriveEngine.Core;

namespace Networking.Tests
{
    /// <summary>
    /// Text contract: each message ends with a newline.
    /// </summary>
    internal class NewlineContract : ITextContractHelper
    {
        public byte[] EndToken
        {
            get { return new byte[] { (byte)'\n' }; }
        }
    }

    /// <summary>
    /// Stream contract: a 4-byte header holding the body length, then the body.
    /// </summary>
    internal class LengthHeaderContract : IStreamContractHelper
    {
        public int MessageHeaderLength
        {
            get { return 4; }
        }

        public int ParseMessageBodyLength(byte[] head)
        {
            return BitConverter.ToInt32(head, 0);
        }

        public static byte[] Frame(string body)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(body);
            byte[] message = new byte[4 + bytes.Length];
            BitConverter.GetBytes(bytes.Length).CopyTo(message, 0);
            bytes.CopyTo(message, 4);
            return message;
        }
    }

    /// <summary>
    /// Stream contract whose header parser rejects every header.
    /// </summary>
    internal class FailingHeaderContract : IStreamContractHelper
    {
        public int MessageHeaderLength
        {
            get { return 4; }
        }

        public int ParseMessageBodyLength(byte[] head)
        {
            throw new FormatException("unreadable header");
        }
    }
}
