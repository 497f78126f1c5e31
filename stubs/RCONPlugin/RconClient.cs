// Stand-in for AMP's RCONPlugin: the client and packet interfaces its callers use, and what the clients share.
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RCONPlugin
{
    public interface IRconPacket
    {
        string Body { get; }
        byte[] GetBytes();
    }

    public interface IRconClient
    {
        bool StartupCheck { get; }
        bool Connected { get; }
        event EventHandler<IRconPacket> RConDataReceived;
        Task Connect(IPAddress Address, int Port, string Password, CancellationToken Cancel, string Username = "");
        Task SendMessage(string Message);
        void Disconnect();
    }

    public class RconPacket : IRconPacket
    {
        private readonly byte[] bytes;

        public RconPacket(string Body, byte[] Bytes)
        {
            this.Body = Body;
            bytes = Bytes;
        }

        public string Body { get; }
        public byte[] GetBytes() => bytes;
    }

    // Connect returns once the login is answered (StartupCheck), Connected says whether it was accepted.
    // SendMessage has written the message when it returns.
    public abstract class RconClient : IRconClient
    {
        protected static readonly TimeSpan LoginTimeout = TimeSpan.FromSeconds(10);

        public bool StartupCheck { get; protected set; }
        public bool Connected { get; protected set; }
        public event EventHandler<IRconPacket> RConDataReceived;

        public abstract Task Connect(IPAddress Address, int Port, string Password, CancellationToken Cancel, string Username = "");
        public abstract Task SendMessage(string Message);
        public abstract void Disconnect();

        protected void OnReceived(IRconPacket Packet)
        {
            RConDataReceived?.Invoke(this, Packet);
        }
    }
}
