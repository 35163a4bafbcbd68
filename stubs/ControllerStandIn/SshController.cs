// Plain stand-in for a controller, the device that the program reaches over SSH, for the tests:
// an SSH server on 127.0.0.N, port 22, that takes user root with the one password it is given,
// records each command it is sent and answers exit status 0 without running anything, and keeps
// each file uploaded over SFTP. It runs no command on this machine.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Algorithms;
using Microsoft.DevTunnels.Ssh.Events;
using Microsoft.DevTunnels.Ssh.Messages;
using Microsoft.DevTunnels.Ssh.Tcp;

namespace ControllerStandIn
{
    public class SshController : IDisposable
    {
        private const string RootUser = "root";
        private const byte FxpInit = 1, FxpVersion = 2, FxpOpen = 3, FxpClose = 4, FxpWrite = 6, FxpRealPath = 16;
        private const byte FxpStatus = 101, FxpHandle = 102, FxpName = 104;
        private const uint FxOk = 0, FxOpUnsupported = 8;

        private readonly SshServer server;
        private readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
        private readonly ConcurrentDictionary<string, byte[]> files = new ConcurrentDictionary<string, byte[]>();

        public SshController(string ipAddress, string password)
        {
            server = new SshServer(SshSessionConfiguration.Default, new TraceSource(nameof(SshController)));
            server.Credentials = new SshServerCredentials(SshAlgorithms.PublicKey.ECDsaSha2Nistp384.GenerateKeyPair());
            server.SessionAuthenticating += (sender, e) =>
            {
                if (e.AuthenticationType == SshAuthenticationType.ClientPassword && e.Username == RootUser && e.Password == password)
                    e.AuthenticationTask = Task.FromResult(new ClaimsPrincipal(new ClaimsIdentity("password")));
            };
            server.SessionOpened += (sender, session) => session.ChannelOpening += (s, e) => e.Channel.Request += (c, r) => OnRequest(e.Channel, r);
            _ = server.AcceptSessionsAsync(22, IPAddress.Parse(ipAddress));
            WaitUntilListening(ipAddress);
        }

        /// <summary>
        /// The commands sent so far, in order.
        /// </summary>
        public IReadOnlyList<string> Commands
        {
            get { return commands.ToList(); }
        }

        /// <summary>
        /// The files uploaded so far, by their path.
        /// </summary>
        public IReadOnlyDictionary<string, byte[]> Files
        {
            get { return files; }
        }

        private static void WaitUntilListening(string ipAddress)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (var client = new TcpClient())
                    {
                        client.Connect(IPAddress.Parse(ipAddress), 22);
                        return;
                    }
                }
                catch (SocketException) when (attempt < 50)
                {
                    Task.Delay(100).Wait();
                }
            }
        }

        private void OnRequest(SshChannel channel, SshRequestEventArgs<ChannelRequestMessage> e)
        {
            if (e.RequestType == "exec")
            {
                commands.Enqueue(e.Request.ConvertTo<CommandRequestMessage>().Command);
                e.IsAuthorized = true;
                e.ResponseContinuation = response => channel.CloseAsync(0u);
            }
            else if (e.RequestType == "subsystem")
            {
                e.IsAuthorized = true;
                new SftpSession(this, channel);
            }
        }

        /// <summary>
        /// The SFTP requests that an upload sends: INIT, REALPATH, OPEN, WRITE and CLOSE; any other
        /// is answered with an error status.
        /// </summary>
        private class SftpSession
        {
            private readonly SshController controller;
            private readonly SshChannel channel;
            private readonly List<byte> received = new List<byte>();
            private readonly Dictionary<string, (string Path, MemoryStream Content)> handles = new Dictionary<string, (string, MemoryStream)>();
            private int nextHandle;

            public SftpSession(SshController controller, SshChannel channel)
            {
                this.controller = controller;
                this.channel = channel;
                channel.DataReceived += (sender, data) =>
                {
                    lock (received)
                    {
                        received.AddRange(data.ToArray());
                        channel.AdjustWindow((uint)data.Count);
                        while (received.Count >= 4)
                        {
                            int length = BinaryPrimitives.ReadInt32BigEndian(received.GetRange(0, 4).ToArray());
                            if (received.Count < 4 + length)
                                break;
                            byte[] packet = received.GetRange(4, length).ToArray();
                            received.RemoveRange(0, 4 + length);
                            Answer(packet);
                        }
                    }
                };
            }

            private void Answer(byte[] packet)
            {
                var reader = new Reader(packet, 1);
                if (packet[0] == FxpInit)
                {
                    Send(FxpVersion, w => w.UInt32(3));
                    return;
                }
                uint id = reader.UInt32();
                switch (packet[0])
                {
                    case FxpRealPath:
                        string path = reader.String();
                        string full = path == "." ? "/" : path.StartsWith("/") ? path : "/" + path;
                        Send(FxpName, w => w.UInt32(id).UInt32(1).String(full).String(full).UInt32(0));
                        break;
                    case FxpOpen:
                        string handle = (nextHandle++).ToString();
                        handles[handle] = (reader.String(), new MemoryStream());
                        Send(FxpHandle, w => w.UInt32(id).String(handle));
                        break;
                    case FxpWrite:
                        MemoryStream content = handles[reader.String()].Content;
                        content.Position = (long)reader.UInt64();
                        content.Write(reader.Bytes());
                        Status(id, FxOk);
                        break;
                    case FxpClose:
                        var file = handles[reader.String()];
                        controller.files[file.Path] = file.Content.ToArray();
                        Status(id, FxOk);
                        break;
                    default:
                        Status(id, FxOpUnsupported);
                        break;
                }
            }

            private void Status(uint id, uint code)
            {
                Send(FxpStatus, w => w.UInt32(id).UInt32(code).String(code == FxOk ? "OK" : "Unsupported").String(""));
            }

            private void Send(byte type, Action<Writer> body)
            {
                var writer = new Writer();
                body(writer.Byte(type));
                byte[] payload = writer.ToArray();
                byte[] packet = new byte[4 + payload.Length];
                BinaryPrimitives.WriteInt32BigEndian(packet, payload.Length);
                payload.CopyTo(packet, 4);
                channel.SendAsync(Microsoft.DevTunnels.Ssh.Buffer.From(packet), default).Wait();
            }
        }

        private class Reader
        {
            private readonly byte[] data;
            private int position;

            public Reader(byte[] data, int position)
            {
                this.data = data;
                this.position = position;
            }

            public uint UInt32()
            {
                position += 4;
                return BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(position - 4));
            }

            public ulong UInt64()
            {
                position += 8;
                return BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(position - 8));
            }

            public byte[] Bytes()
            {
                int length = (int)UInt32();
                position += length;
                return data.AsSpan(position - length, length).ToArray();
            }

            public string String()
            {
                return Encoding.UTF8.GetString(Bytes());
            }
        }

        private class Writer
        {
            private readonly MemoryStream stream = new MemoryStream();

            public Writer Byte(byte value)
            {
                stream.WriteByte(value);
                return this;
            }

            public Writer UInt32(uint value)
            {
                Span<byte> bytes = stackalloc byte[4];
                BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
                stream.Write(bytes);
                return this;
            }

            public Writer String(string value)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(value);
                UInt32((uint)bytes.Length);
                stream.Write(bytes);
                return this;
            }

            public byte[] ToArray()
            {
                return stream.ToArray();
            }
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }
}
