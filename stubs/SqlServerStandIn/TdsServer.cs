/*
 * Stand-in for SQL Server: a TDS 7.4 listener on 127.0.0.1 that Microsoft.Data.SqlClient connects
 * to with Encrypt=False and any user and password. It answers pre-login and login, and hands SQL
 * batches and RPC calls to the SqlEngine, whose one in-memory SQLite database lives as long as
 * this object. Port 0 picks a free port; Port tells which one.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SqlServerStandIn
{
    public sealed class TdsServer : IDisposable
    {
        // Announced at login; every reply after it is cut into packets of this size.
        const int PacketSize = 8000;

        readonly TcpListener listener;
        readonly SqlEngine engine = new SqlEngine();

        public TdsServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _ = AcceptAsync();
        }

        public int Port { get; }

        public void Dispose()
        {
            listener.Stop();
            engine.Dispose();
        }

        async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }
                _ = ServeAsync(client);
            }
        }

        async Task ServeAsync(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        var (type, payload) = await ReadMessageAsync(stream);
                        byte[]? reply = type switch
                        {
                            0x12 => PreloginReply(),
                            0x10 => LoginReply(),
                            0x01 => engine.RunBatch(payload, SkipAllHeaders(payload)),
                            0x03 => engine.RunRpc(payload, SkipAllHeaders(payload)),
                            _ => null
                        };
                        if (reply != null)
                            await WriteMessageAsync(stream, reply);
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    // The client has gone or the server is stopping.
                }
            }
        }

        static int SkipAllHeaders(byte[] payload)
        {
            return BitConverter.ToInt32(payload, 0);
        }

        /// <summary>
        /// Joins the packets of one message; a reused pooled connection sets the reset bit 0x08
        /// beside the last-packet bit, which needs nothing here.
        /// </summary>
        static async Task<(byte, byte[])> ReadMessageAsync(Stream stream)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            do
            {
                await stream.ReadExactlyAsync(header);
                var part = new byte[(header[2] << 8 | header[3]) - 8];
                await stream.ReadExactlyAsync(part);
                body.Write(part);
            }
            while ((header[1] & 0x01) == 0);
            return (header[0], body.ToArray());
        }

        static async Task WriteMessageAsync(Stream stream, byte[] payload)
        {
            int chunk = PacketSize - 8;
            byte packetId = 1;
            for (int start = 0; start == 0 || start < payload.Length; start += chunk)
            {
                int length = Math.Min(chunk, payload.Length - start);
                bool last = start + length >= payload.Length;
                var packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[5] = 0x33;
                packet[6] = packetId++;
                Array.Copy(payload, start, packet, 8, length);
                await stream.WriteAsync(packet);
            }
            await stream.FlushAsync();
        }

        /// <summary>
        /// VERSION, ENCRYPTION not supported (so the client starts no TLS), INSTOPT, THREADID and
        /// MARS off: five option headers of token, offset and length, the terminator, then data.
        /// </summary>
        static byte[] PreloginReply()
        {
            byte[][] options = { new byte[] { 0x10, 0x00, 0x07, 0xD0, 0x00, 0x00 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[0], new byte[] { 0x00 } };
            var headers = new MemoryStream();
            var data = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                headers.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                data.Write(options[i]);
                offset += options[i].Length;
            }
            headers.WriteByte(0xFF);
            data.WriteTo(headers);
            return headers.ToArray();
        }

        /// <summary>
        /// Any login is accepted: the collation and the packet size go first, as the client needs
        /// both, then LOGINACK for TDS 7.4 and DONE.
        /// </summary>
        static byte[] LoginReply()
        {
            var collation = new TdsWriter();
            collation.Byte(7);
            collation.Byte((byte)TdsWriter.Collation.Length);
            collation.Bytes(TdsWriter.Collation);
            collation.Byte(0);

            var packetSize = new TdsWriter();
            packetSize.Byte(4);
            packetSize.BVarChar(PacketSize.ToString());
            packetSize.BVarChar("4096");

            var loginAck = new TdsWriter();
            loginAck.Byte(1);
            loginAck.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            loginAck.BVarChar("SQL Server stand-in");
            loginAck.Bytes(new byte[] { 16, 0, 0, 0 });

            var w = new TdsWriter();
            w.Token(0xE3, collation);
            w.Token(0xE3, packetSize);
            w.Token(0xAD, loginAck);
            w.Done(0, 0, 0);
            return w.ToArray();
        }
    }
}
