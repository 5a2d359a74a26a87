// Stand-in for WCF's duplex named-pipe service model: the binding and address this suite sets up.
using System;
using System.Text;

namespace System.ServiceModel
{
    /// <summary>
    /// Transport security of the pipe; the stand-in has none.
    /// </summary>
    public enum NetNamedPipeSecurityMode
    {
        None
    }

    /// <summary>
    /// Messages are always buffered whole in the stand-in.
    /// </summary>
    public enum TransferMode
    {
        Buffered
    }

    /// <summary>
    /// Named-pipe binding; the pipe has no security, whatever the mode. MaxReceivedMessageSize caps
    /// each incoming message; a session that receives nothing for ReceiveTimeout is dropped.
    /// </summary>
    public class NetNamedPipeBinding
    {
        public NetNamedPipeBinding(NetNamedPipeSecurityMode securityMode)
        {
            TransferMode = TransferMode.Buffered;
            MaxReceivedMessageSize = 65536;
            MaxBufferSize = 65536;
            MaxBufferPoolSize = 524288;
            ReceiveTimeout = TimeSpan.FromMinutes(10);
        }

        public TransferMode TransferMode { get; set; }
        public long MaxReceivedMessageSize { get; set; }
        public int MaxBufferSize { get; set; }
        public long MaxBufferPoolSize { get; set; }
        public TimeSpan ReceiveTimeout { get; set; }
    }

    /// <summary>
    /// A net.pipe:// address.
    /// </summary>
    public class EndpointAddress
    {
        public EndpointAddress(string uri)
        {
            Uri = new Uri(uri);
        }

        public Uri Uri { get; private set; }

        /// <summary>
        /// The System.IO.Pipes name for a net.pipe address: host and path, lower case, with every
        /// character other than a letter or digit turned into '_'.
        /// </summary>
        internal static string PipeNameOf(Uri uri)
        {
            StringBuilder sb = new StringBuilder("wcf_");
            foreach (char ch in (uri.Host + uri.AbsolutePath).TrimEnd('/').ToLowerInvariant())
            {
                sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
            }
            return sb.ToString();
        }
    }
}
