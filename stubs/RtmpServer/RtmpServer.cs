// Stand-in for an RTMP server (ingest host), which these machines lack. It listens on 127.0.0.1
// at the port it is given (0 = a free port), does the RTMP handshake, answers connect,
// createStream and publish as a server does, and records the commands, data (metadata) and media
// messages that clients send, so that a test or a run can read them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RtmpStandIn
{
    /// <summary>
    /// One message a client sent.
    /// </summary>
    public sealed class RtmpMessage
    {
        /// <summary>
        /// The RTMP message type: 8 audio, 9 video, 18 data (AMF0), 20 command (AMF0) ...
        /// </summary>
        public byte Type { get; set; }

        public uint StreamId { get; set; }

        public uint Timestamp { get; set; }

        public byte[] Payload { get; set; }

        /// <summary>
        /// The AMF0 values of a command or data message (objects and ECMA arrays as dictionaries),
        /// else null.
        /// </summary>
        public List<object> Values { get; set; }

        public string Name
        {
            get { return Values != null && Values.Count > 0 ? Values[0] as string : null; }
        }
    }

    public sealed class RtmpServer : IDisposable
    {
        private const int HandshakeSize = 1536, ServerChunkSize = 4096;
        private readonly TcpListener listener;
        private readonly string application;
        private readonly List<RtmpMessage> received = new List<RtmpMessage>();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly ManualResetEvent disconnected = new ManualResetEvent(false);
        private int nextStreamId;

        /// <summary>
        /// Starts listening on 127.0.0.1:port. With an application name, connect requests for
        /// any other application are rejected.
        /// </summary>
        public RtmpServer(int port, string application = null)
        {
            this.application = application;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            EndPoint = (IPEndPoint)listener.LocalEndpoint;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public IPEndPoint EndPoint { get; }

        /// <summary>
        /// What ended the last connection other than the client closing it, if anything.
        /// </summary>
        public Exception Error { get; private set; }

        public List<RtmpMessage> Received
        {
            get { lock (received) return received.ToList(); }
        }

        public List<RtmpMessage> Commands
        {
            get { return Received.Where(m => m.Type == 20).ToList(); }
        }

        public List<RtmpMessage> Media
        {
            get { return Received.Where(m => m.Type == 8 || m.Type == 9).ToList(); }
        }

        /// <summary>
        /// The values of the last @setDataFrame onMetaData, or null.
        /// </summary>
        public Dictionary<string, object> MetaData
        {
            get
            {
                RtmpMessage data = Received.LastOrDefault(m => m.Type == 18 && m.Name == "@setDataFrame");
                return data == null ? null : data.Values.OfType<Dictionary<string, object>>().FirstOrDefault();
            }
        }

        /// <summary>
        /// Waits until a client connection has ended, so that all it sent is recorded.
        /// </summary>
        public bool WaitForDisconnect(int milliseconds)
        {
            return disconnected.WaitOne(milliseconds);
        }

        public void Dispose()
        {
            listener.Stop();
            lock (clients)
            {
                foreach (TcpClient client in clients)
                    client.Close();
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (clients)
                        clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                    new Session(this, client.GetStream()).Run();
            }
            catch (EndOfStreamException)
            {
            }
            catch (Exception e)
            {
                Error = e;
            }
            finally
            {
                disconnected.Set();
            }
        }

        private sealed class ChunkStream
        {
            public uint Timestamp, Delta, StreamId;
            public int Length;
            public byte Type;
            public bool Extended;
            public byte[] Payload;
            public int Filled;
        }

        private sealed class Session
        {
            private readonly RtmpServer server;
            private readonly Stream stream;
            private readonly Dictionary<int, ChunkStream> inbound = new Dictionary<int, ChunkStream>();
            private int inChunkSize = 128, outChunkSize = 128;

            public Session(RtmpServer server, Stream stream)
            {
                this.server = server;
                this.stream = stream;
            }

            public void Run()
            {
                if (!Handshake())
                    return;
                while (true)
                {
                    RtmpMessage message = ReadMessage();
                    if (message.Type == 1)
                        inChunkSize = ReadInt(message.Payload, 0) & 0x7FFFFFFF;
                    // Acknowledgement, user control and abort messages are read and then dropped.
                    // An abort therefore does not discard a partly read message here, as the RTMP
                    // specification requires.
                    if (message.Type != 18 && message.Type != 20 && message.Type != 8 && message.Type != 9)
                        continue;
                    if (message.Type == 18 || message.Type == 20)
                        message.Values = Amf.Read(message.Payload);
                    lock (server.received)
                        server.received.Add(message);
                    // Only connect, createStream and publish get a reply; other commands are
                    // recorded and left unanswered. There is no play support, so media a client
                    // publishes is never sent on to other clients, unlike a real RTMP server.
                    if (message.Type == 20 && !Answer(message))
                        return;
                }
            }

            /// <summary>
            /// C0 and C1 in; S0, S1 and S2 (echoing C1) out; C2 in, which must echo S1.
            /// </summary>
            private bool Handshake()
            {
                byte[] c0c1 = ReadExactly(1 + HandshakeSize);
                if (c0c1[0] != 3)
                    return false;
                byte[] s0s1s2 = new byte[1 + 2 * HandshakeSize];
                new Random().NextBytes(s0s1s2);
                s0s1s2[0] = 3;
                Array.Clear(s0s1s2, 1, 8);
                Array.Copy(c0c1, 1, s0s1s2, 1 + HandshakeSize, HandshakeSize);
                stream.Write(s0s1s2, 0, s0s1s2.Length);
                byte[] c2 = ReadExactly(HandshakeSize);
                for (int i = 8; i < HandshakeSize; i++)
                {
                    if (c2[i] != s0s1s2[1 + i])
                        return false;
                }

                return true;
            }

            /// <summary>
            /// Answers a command; false ends the connection.
            /// </summary>
            private bool Answer(RtmpMessage command)
            {
                List<object> values = command.Values;
                object transaction = values.Count > 1 ? values[1] : 0.0;
                switch (command.Name)
                {
                    case "connect":
                        var parameters = values.Count > 2 ? values[2] as Dictionary<string, object> : null;
                        object app = null;
                        // With no application given, every connect is accepted whatever app it
                        // names.
                        if (server.application != null && (parameters == null || !parameters.TryGetValue("app", out app) || !server.application.Equals(app)))
                        {
                            Send(3, 20, 0, Amf.Write("_error", transaction, null, Status("error", "NetConnection.Connect.Rejected", "Application " + app + " is not served here.")));
                            return false;
                        }

                        // The acknowledgement window is announced, but this session never sends
                        // Acknowledgement messages as its read bytes pass that window, which a
                        // peer does under the RTMP specification.
                        Send(2, 5, 0, Int(2500000));
                        Send(2, 6, 0, Int(2500000).Concat(new byte[] { 2 }).ToArray());
                        Send(2, 1, 0, Int(ServerChunkSize));
                        outChunkSize = ServerChunkSize;
                        var properties = new Dictionary<string, object> { { "fmsVer", "StandIn/1,0" }, { "capabilities", 31.0 } };
                        Send(3, 20, 0, Amf.Write("_result", transaction, properties, Status("status", "NetConnection.Connect.Success", "Connection succeeded.")));
                        break;
                    case "createStream":
                        // One counter is shared by all connections, so a second client's first
                        // createStream gets 2, where a real server numbers streams per connection.
                        Send(3, 20, 0, Amf.Write("_result", transaction, null, (double)Interlocked.Increment(ref server.nextStreamId)));
                        break;
                    case "publish":
                        string name = values.Count > 3 ? values[3] as string : null;
                        // Publish is accepted at once for any name and publishing type, and Stream
                        // Begin and Publish.Start are sent without any check of that name.
                        Send(2, 4, 0, new byte[] { 0, 0 }.Concat(Int((int)command.StreamId)).ToArray());
                        Send(5, 20, command.StreamId, Amf.Write("onStatus", 0.0, null, Status("status", "NetStream.Publish.Start", name + " is now published.")));
                        break;
                }

                return true;
            }

            private static Dictionary<string, object> Status(string level, string code, string description)
            {
                return new Dictionary<string, object> { { "level", level }, { "code", code }, { "description", description } };
            }

            private static byte[] Int(int value)
            {
                return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
            }

            private static int ReadInt(byte[] data, int offset)
            {
                return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
            }

            private void Send(int chunkStream, byte type, uint messageStream, byte[] payload)
            {
                var chunks = new MemoryStream();
                chunks.WriteByte((byte)chunkStream);
                chunks.Write(new byte[] { 0, 0, 0, (byte)(payload.Length >> 16), (byte)(payload.Length >> 8), (byte)payload.Length, type }, 0, 7);
                chunks.Write(BitConverter.GetBytes(messageStream), 0, 4);
                for (int offset = 0; offset < payload.Length; offset += outChunkSize)
                {
                    if (offset > 0)
                        chunks.WriteByte((byte)(0xC0 | chunkStream));
                    chunks.Write(payload, offset, Math.Min(outChunkSize, payload.Length - offset));
                }

                stream.Write(chunks.ToArray(), 0, (int)chunks.Length);
            }

            private RtmpMessage ReadMessage()
            {
                while (true)
                {
                    int first = ReadExactly(1)[0], format = first >> 6, id = first & 0x3F;
                    if (id < 2)
                    {
                        byte[] extra = ReadExactly(id + 1);
                        id = 64 + extra[0] + (id == 1 ? extra[1] * 256 : 0);
                    }

                    ChunkStream cs;
                    if (!inbound.TryGetValue(id, out cs))
                        inbound[id] = cs = new ChunkStream();
                    bool starts = cs.Payload == null;
                    if (format < 3)
                    {
                        byte[] header = ReadExactly(format == 0 ? 11 : format == 1 ? 7 : 3);
                        uint time = (uint)((header[0] << 16) | (header[1] << 8) | header[2]);
                        cs.Extended = time == 0xFFFFFF;
                        if (cs.Extended)
                            time = (uint)ReadInt(ReadExactly(4), 0);
                        if (format < 2)
                        {
                            cs.Length = (header[3] << 16) | (header[4] << 8) | header[5];
                            cs.Type = header[6];
                        }

                        if (format == 0)
                        {
                            cs.StreamId = BitConverter.ToUInt32(header, 7);
                            cs.Timestamp = time;
                            cs.Delta = 0;
                        }
                        else
                        {
                            cs.Delta = time;
                            cs.Timestamp += time;
                        }
                    }
                    else
                    {
                        if (cs.Extended)
                            ReadExactly(4);
                        if (starts)
                            cs.Timestamp += cs.Delta;
                    }

                    if (starts)
                    {
                        cs.Payload = new byte[cs.Length];
                        cs.Filled = 0;
                    }

                    int count = Math.Min(inChunkSize, cs.Length - cs.Filled);
                    Array.Copy(ReadExactly(count), 0, cs.Payload, cs.Filled, count);
                    cs.Filled += count;
                    if (cs.Filled < cs.Length)
                        continue;
                    var message = new RtmpMessage { Type = cs.Type, StreamId = cs.StreamId, Timestamp = cs.Timestamp, Payload = cs.Payload };
                    cs.Payload = null;
                    return message;
                }
            }

            private byte[] ReadExactly(int count)
            {
                byte[] data = new byte[count];
                for (int read = 0; read < count;)
                {
                    int n = stream.Read(data, read, count - read);
                    if (n <= 0)
                        throw new EndOfStreamException();
                    read += n;
                }

                return data;
            }
        }

        /// <summary>
        /// AMF0 values: numbers (double), booleans, strings, null, objects and ECMA arrays
        /// (dictionaries), strict arrays (lists).
        /// </summary>
        private static class Amf
        {
            public static byte[] Write(params object[] values)
            {
                var output = new MemoryStream();
                foreach (object value in values)
                    WriteValue(output, value);
                return output.ToArray();
            }

            private static void WriteValue(MemoryStream output, object value)
            {
                if (value == null)
                {
                    output.WriteByte(5);
                }
                else if (value is string)
                {
                    output.WriteByte(2);
                    WriteString(output, (string)value);
                }
                else if (value is Dictionary<string, object>)
                {
                    output.WriteByte(3);
                    foreach (KeyValuePair<string, object> property in (Dictionary<string, object>)value)
                    {
                        WriteString(output, property.Key);
                        WriteValue(output, property.Value);
                    }

                    output.Write(new byte[] { 0, 0, 9 }, 0, 3);
                }
                else
                {
                    output.WriteByte(0);
                    byte[] number = BitConverter.GetBytes(Convert.ToDouble(value));
                    Array.Reverse(number);
                    output.Write(number, 0, 8);
                }
            }

            private static void WriteString(MemoryStream output, string text)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                output.WriteByte((byte)(bytes.Length >> 8));
                output.WriteByte((byte)bytes.Length);
                output.Write(bytes, 0, bytes.Length);
            }

            public static List<object> Read(byte[] data)
            {
                var values = new List<object>();
                int position = 0;
                while (position < data.Length)
                    values.Add(ReadValue(data, ref position));
                return values;
            }

            private static object ReadValue(byte[] data, ref int position)
            {
                byte marker = data[position++];
                switch (marker)
                {
                    case 0:
                        byte[] number = new byte[8];
                        Array.Copy(data, position, number, 0, 8);
                        Array.Reverse(number);
                        position += 8;
                        return BitConverter.ToDouble(number, 0);
                    case 1:
                        return data[position++] != 0;
                    case 2:
                        return ReadString(data, ref position);
                    case 3:
                    case 8:
                        if (marker == 8)
                            position += 4;
                        var properties = new Dictionary<string, object>();
                        while (true)
                        {
                            string key = ReadString(data, ref position);
                            if (key.Length == 0 && data[position] == 9)
                            {
                                position++;
                                return properties;
                            }

                            properties[key] = ReadValue(data, ref position);
                        }
                    case 5:
                    case 6:
                        return null;
                    case 10:
                        int count = ReadInt(data, position);
                        position += 4;
                        var items = new List<object>();
                        for (int i = 0; i < count; i++)
                            items.Add(ReadValue(data, ref position));
                        return items;
                    default:
                        throw new InvalidDataException("AMF0 type " + marker + " is not supported.");
                }
            }

            private static string ReadString(byte[] data, ref int position)
            {
                int length = (data[position] << 8) | data[position + 1];
                string text = Encoding.UTF8.GetString(data, position + 2, length);
                position += 2 + length;
                return text;
            }

            private static int ReadInt(byte[] data, int offset)
            {
                return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
            }
        }
    }
}
