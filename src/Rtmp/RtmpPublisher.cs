/*
 * Publishes a live H.264 and AAC stream to an RTMP server. The RtmpPublisher struct keeps only a
 * GCHandle to a managed Connection. Each public method builds an FLV-style audio or video tag, or
 * an AMF0 data message, and hands it to the connection inside Guard. Guard closes the connection
 * on any failure and reports it as RtmpException. SetServerUrl must come first and StartPublish
 * before any send, because SendOnStream refuses to send until the socket is open. Connection
 * writes messages in 128-byte chunks and reassembles incoming chunks per chunk stream id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using GarriTor;
using GarriTor.Rtmp;

/// <summary>
/// The native RTMP client behind RtmpPublish: it connects to the server, does the handshake,
/// sends connect, createStream and publish, then the metadata and the sequence headers, the
/// frames at their times, and deleteStream when the publication stops. The connection lives in a managed object that the
/// struct holds through a GCHandle.
/// </summary>
public unsafe struct RtmpPublisher
{
    /// <summary>
    /// The Connection is reachable only through this handle, which keeps it alive until Dispose
    /// frees it. It is IntPtr.Zero after Dispose.
    /// </summary>
    private IntPtr connection;

    public static RtmpPublisher* New()
    {
        RtmpPublisher* publisher = Module1.@new<RtmpPublisher>();
        // Each publisher gets its own Connection; no socket is opened until StartPublish.
        publisher->connection = GCHandle.ToIntPtr(GCHandle.Alloc(new Connection()));
        return publisher;
    }

    private Connection Session
    {
        // After Dispose the handle is zero and this lookup throws.
        get { return (Connection)GCHandle.FromIntPtr(connection).Target; }
    }

    public void SetServerUrl(string url)
    {
        // The URL is only stored here; Start parses and checks it.
        Session.Url = url;
    }

    public void StartPublish()
    {
        Connection session = Session;
        // On failure Guard has already closed the connection, so another StartPublish starts from
        // a fresh socket.
        session.Guard(session.Start);
    }

    public void PublishMetaData(bool video, int width, int height, double frameRate, int bitRate, bool audio, int sampleRate, int channels)
    {
        // An EcmaArray, so it is written as an AMF0 ECMA array. duration is 0 because the stream
        // is live.
        var metaData = new Connection.EcmaArray { { "duration", 0 } };
        if (video)
        {
            metaData.Add("width", width);
            metaData.Add("height", height);
            metaData.Add("framerate", frameRate);
            // Kilobits per second: a bitRate of 2500000 becomes 2500.
            metaData.Add("videodatarate", bitRate / 1000.0);
            // 7 is the FLV codec id of AVC.
            metaData.Add("videocodecid", 7);
        }

        if (audio)
        {
            metaData.Add("audiosamplerate", sampleRate);
            metaData.Add("audiosamplesize", 16);
            metaData.Add("audiochannels", channels);
            // True only for exactly two channels.
            metaData.Add("stereo", channels == 2);
            // 10 is the FLV codec id of AAC.
            metaData.Add("audiocodecid", 10);
        }

        Connection session = Session;
        // Sent as a data message at timestamp 0, carrying the strings @setDataFrame and onMetaData
        // followed by the array.
        session.Guard(() => session.SendOnStream(Connection.DataMessage, Connection.Amf("@setDataFrame", "onMetaData", metaData)));
    }

    /// <summary>
    /// Sends the AVC sequence header: a key-frame video tag holding the
    /// AVCDecoderConfigurationRecord made from the SPS and PPS in the Annex B parameter sets.
    /// </summary>
    public void PublishVideoParameters(byte[] parameterSets)
    {
        Connection session = Session;
        session.Guard(() =>
        {
            List<OffsetBuffer<byte>> sps = new List<OffsetBuffer<byte>>(), pps = new List<OffsetBuffer<byte>>();
            // A null argument becomes an empty array, which yields no units and ends in the
            // exception below.
            foreach (OffsetBuffer<byte> unit in DecoderSpecificData.SplitAnnexB(parameterSets ?? new byte[0]))
            {
                // The low five bits of the NAL header are the unit type: 7 is SPS, 8 is PPS, and
                // every other type is ignored.
                int type = unit[0] & 0x1F;
                if (type == 7)
                    sps.Add(unit);
                else if (type == 8)
                    pps.Add(unit);
            }

            // The record copies profile, compatibility and level from bytes 1 to 3 of the first
            // SPS, so it needs at least 4 bytes.
            if (sps.Count == 0 || sps[0].Count < 4)
                throw new RtmpException("The H.264 decoder configuration holds no sequence parameter set.");

            var tag = new MemoryStream();
            // 0x17 marks a key frame coded as AVC, and the next byte 0 marks a sequence header,
            // followed by three zero composition-time bytes. The record then starts with version
            // 1, profile, compatibility and level. 0xFF sets lengthSizeMinusOne to 3, matching the
            // 4-byte lengths in PublishVideoFrame. 0xE0 | count puts the SPS count in the low five
            // bits: one SPS gives 0xE1.
            tag.Write(new byte[] { 0x17, 0, 0, 0, 0, 1, sps[0][1], sps[0][2], sps[0][3], 0xFF, (byte)(0xE0 | sps.Count) }, 0, 11);
            WriteUnits(tag, sps);
            // The PPS count is a whole byte.
            tag.WriteByte((byte)pps.Count);
            WriteUnits(tag, pps);
            session.SendOnStream(Connection.VideoMessage, tag.ToArray());
        });
    }

    /// <summary>
    /// Sends the AAC sequence header: an audio tag (AAC, 44 kHz, 16 bits, stereo, as FLV writes
    /// every AAC tag) holding the AudioSpecificConfig.
    /// </summary>
    public void PublishAudioParameters(byte[] audioSpecificConfig)
    {
        // tag[1] stays 0, the AAC sequence header packet type. A null config sends just the 2-byte
        // header.
        byte[] tag = new byte[2 + (audioSpecificConfig?.Length ?? 0)];
        tag[0] = 0xAF;
        if (audioSpecificConfig != null)
            Buffer.BlockCopy(audioSpecificConfig, 0, tag, 2, audioSpecificConfig.Length);
        Connection session = Session;
        session.Guard(() => session.SendOnStream(Connection.AudioMessage, tag));
    }

    /// <summary>
    /// Sends an H.264 access unit (Annex B) as an AVC NALU video tag, key frame or inter frame,
    /// its NAL units with the 4-byte lengths the sequence header announces.
    /// </summary>
    public void PublishVideoFrame(byte[] accessUnit, bool keyFrame, uint timestamp)
    {
        Connection session = Session;
        session.Guard(() =>
        {
            var tag = new MemoryStream();
            // 0x27 marks an inter frame and 0x17 a key frame. Packet type 1 means NAL units, and
            // the three zero bytes set the composition time offset to 0.
            tag.Write(new byte[] { (byte)(keyFrame ? 0x17 : 0x27), 1, 0, 0, 0 }, 0, 5);
            foreach (OffsetBuffer<byte> unit in DecoderSpecificData.SplitAnnexB(accessUnit))
            {
                // Each start code is replaced by a 4-byte big-endian length: a 300-byte unit gets
                // 00 00 01 2C.
                tag.Write(new[] { (byte)(unit.Count >> 24), (byte)(unit.Count >> 16), (byte)(unit.Count >> 8), (byte)unit.Count }, 0, 4);
                tag.Write(unit.Array, unit.Offset, unit.Count);
            }

            // The timestamp in milliseconds goes into the chunk header unchanged.
            session.SendOnStream(Connection.VideoMessage, tag.ToArray(), timestamp);
        });
    }

    /// <summary>
    /// Sends a raw AAC frame as an audio tag.
    /// </summary>
    public void PublishAudioFrame(byte[] frame, uint timestamp)
    {
        byte[] tag = new byte[2 + frame.Length];
        tag[0] = 0xAF;
        // Packet type 1 marks raw AAC data, as opposed to the sequence header's 0.
        tag[1] = 1;
        Buffer.BlockCopy(frame, 0, tag, 2, frame.Length);
        Connection session = Session;
        session.Guard(() => session.SendOnStream(Connection.AudioMessage, tag, timestamp));
    }

    public void StopPublish()
    {
        Connection session = Session;
        // Sends deleteStream and closes. Before StartPublish, or after a failure closed the
        // connection, it does nothing.
        session.Guard(session.Stop);
    }

    public void Dispose()
    {
        // The zero check makes a second Dispose do nothing. The socket is closed before the handle
        // that reaches it is freed.
        if (connection != IntPtr.Zero)
        {
            Session.Close();
            GCHandle.FromIntPtr(connection).Free();
            connection = IntPtr.Zero;
        }
    }

    private static void WriteUnits(MemoryStream tag, List<OffsetBuffer<byte>> units)
    {
        foreach (OffsetBuffer<byte> unit in units)
        {
            // The decoder configuration record stores each parameter set behind a 2-byte
            // big-endian length.
            tag.WriteByte((byte)(unit.Count >> 8));
            tag.WriteByte((byte)unit.Count);
            tag.Write(unit.Array, unit.Offset, unit.Count);
        }
    }

    /// <summary>
    /// One connection to an RTMP server: the socket, the chunk streams and the AMF0 commands.
    /// </summary>
    private sealed class Connection
    {
        /// <summary>
        /// RTMP message type ids: 8 audio, 9 video, 18 AMF0 data, 20 AMF0 command. 1 is Set Chunk
        /// Size.
        /// </summary>
        public const byte AudioMessage = 8, VideoMessage = 9, DataMessage = 18, CommandMessage = 20;
        private const byte SetChunkSize = 1;
        /// <summary>
        /// 1536 is the size of C1, C2, S1 and S2, 1935 the RTMP port used when the URL names none,
        /// and 10000 the socket send and receive timeout in milliseconds.
        /// </summary>
        private const int HandshakeSize = 1536, DefaultPort = 1935, Timeout = 10000;

        /// <summary>
        /// The protocol's default chunk size: the client keeps it for what it sends, and the
        /// server's chunks start at it.
        /// </summary>
        private const int DefaultChunkSize = 128;

        public string Url;
        private TcpClient client;
        private NetworkStream stream;
        /// <summary>
        /// The message stream id that createStream returned; every media and data message is sent
        /// on it.
        /// </summary>
        private uint streamId;
        /// <summary>
        /// Incremented before each command, so the first command carries transaction id 1; replies
        /// are matched against it.
        /// </summary>
        private double transaction;
        /// <summary>
        /// Size of incoming chunks, changed by the server's Set Chunk Size and reset by Close.
        /// </summary>
        private int inChunkSize = DefaultChunkSize;
        /// <summary>
        /// State per incoming chunk stream id, because format 1 to 3 headers omit fields that an
        /// earlier header on the same id supplied.
        /// </summary>
        private readonly Dictionary<int, ChunkStream> inbound = new Dictionary<int, ChunkStream>();

        /// <summary>
        /// An AMF0 ECMA array (the onMetaData values); a plain dictionary is written as an object.
        /// </summary>
        public sealed class EcmaArray : Dictionary<string, object>
        {
        }

        private sealed class ChunkStream
        {
            /// <summary>
            /// Length and Type come from the last format 0 or 1 header; Payload is null between
            /// messages and Filled counts the bytes received so far.
            /// </summary>
            public int Length;
            public byte Type;
            public bool Extended;
            public byte[] Payload;
            public int Filled;
        }

        /// <summary>
        /// Runs one step; a failure closes the connection and is reported as an RtmpException.
        /// </summary>
        public void Guard(Action step)
        {
            try
            {
                step();
            }
            catch (Exception e)
            {
                // Closing before rethrowing leaves no half-open socket behind. RtmpException
                // passes unchanged, and any other exception is wrapped with the URL.
                Close();
                if (e is RtmpException)
                    throw;
                throw new RtmpException("RTMP publishing to " + Url + " failed: " + e.Message, e);
            }
        }

        public void Start()
        {
            Uri uri = new Uri(Url);
            // For the path /live/sub/name, app is live/sub and the key is name plus any query
            // string. A path without a slash inside it is rejected.
            string path = uri.AbsolutePath.Trim('/');
            int slash = path.LastIndexOf('/');
            if (uri.Scheme != "rtmp" || slash <= 0 || slash == path.Length - 1)
                throw new RtmpException("The server URL " + Url + " is not of the form rtmp://host:port/app/stream-key.");
            string app = path.Substring(0, slash), key = path.Substring(slash + 1) + uri.Query;
            // Uri reports -1 when the URL names no port for this scheme, and 1935 is used then.
            int port = uri.Port > 0 ? uri.Port : DefaultPort;

            client = new TcpClient { ReceiveTimeout = Timeout, SendTimeout = Timeout };
            client.Connect(uri.Host, port);
            stream = client.GetStream();
            // The handshake must finish before any chunk is sent.
            Handshake();

            var parameters = new Dictionary<string, object>
            {
                { "app", app },
                { "type", "nonprivate" },
                { "flashVer", "GarriTor/1.0" },
                { "tcUrl", "rtmp://" + uri.Host + ":" + port + "/" + app },
            };
            // Only an _error reply matters here, and Call throws on it; the _result itself is
            // ignored.
            Call(0, "connect", parameters);
            // createStream passes a null command object. The _result holds the name, the
            // transaction id, a null and then the new stream id at index 3.
            streamId = (uint)Convert.ToDouble(Call(0, "createStream", (object)null)[3]);

            // publish takes a null command object, the stream key and the publishing type live.
            // The reply is the first onStatus.
            List<object> status = Call(streamId, "publish", null, key, "live");
            var info = status[status.Count - 1] as Dictionary<string, object>;
            // The last value must be an object whose code is NetStream.Publish.Start. A missing
            // code key throws, and Guard reports that too.
            if (info == null || !"NetStream.Publish.Start".Equals(info["code"]))
                throw new RtmpException("The server refused to publish " + key + ": " + Describe(status));
        }

        public void SendOnStream(byte type, byte[] payload, uint timestamp = 0)
        {
            if (stream == null)
                throw new RtmpException("The publication has not started.");
            // Chunk stream ids: 4 for data, 6 for video and 7 for everything else, which here is
            // audio.
            Send(type, type == DataMessage ? 4 : type == VideoMessage ? 6 : 7, streamId, payload, timestamp);
        }

        /// <summary>
        /// Sends deleteStream and closes the connection; nothing happens when none is open.
        /// </summary>
        public void Stop()
        {
            if (stream == null)
                return;
            // Transaction id 0 and a null command object; no reply is awaited before the socket
            // closes.
            Send(CommandMessage, 3, 0, Amf("deleteStream", 0, null, streamId));
            Close();
        }

        public void Close()
        {
            client?.Close();
            client = null;
            stream = null;
            // Reading state is reset so that a later Start begins with new chunk streams and the
            // default chunk size.
            inbound.Clear();
            inChunkSize = DefaultChunkSize;
        }

        /// <summary>
        /// C0 and C1 out, S0, S1 and S2 in (S2 must echo C1), then C2 echoing S1.
        /// </summary>
        private void Handshake()
        {
            byte[] c0c1 = new byte[1 + HandshakeSize];
            new Random().NextBytes(c0c1);
            // C0 is version 3. C1 follows with random bytes, except its time and zero fields,
            // which are cleared next.
            c0c1[0] = 3;
            Array.Clear(c0c1, 1, 8);
            stream.Write(c0c1, 0, c0c1.Length);

            byte[] s0s1 = ReadExactly(1 + HandshakeSize);
            if (s0s1[0] != 3)
                throw new RtmpException("The server answered the handshake with RTMP version " + s0s1[0] + ".");
            byte[] s2 = ReadExactly(HandshakeSize);
            // S2 starts with time fields that the server sets, so only bytes 8 onward must equal
            // C1.
            for (int i = 8; i < HandshakeSize; i++)
            {
                if (s2[i] != c0c1[1 + i])
                    throw new RtmpException("The server's handshake does not echo the client's.");
            }

            // C2 is S1 sent back unchanged.
            stream.Write(s0s1, 1, HandshakeSize);
        }

        /// <summary>
        /// Sends a command and returns the server's answer to it (_result or onStatus); an
        /// _error answer throws.
        /// </summary>
        private List<object> Call(uint messageStream, string name, params object[] arguments)
        {
            double id = ++transaction;
            var values = new List<object> { name, id };
            values.AddRange(arguments);
            // Commands on stream 0 use chunk stream 3, commands on the published stream use 5.
            Send(CommandMessage, messageStream == 0 ? 3 : 5, messageStream, Amf(values.ToArray()));
            while (true)
            {
                byte type;
                byte[] payload = ReadMessage(out type);
                // Other messages, such as Set Chunk Size, which ReadMessage has already applied,
                // are dropped.
                if (type != CommandMessage)
                    continue;
                List<object> reply = ReadAmf(payload);
                string replyName = reply[0] as string;
                // publish is answered by onStatus, which carries no matching transaction id, so
                // any onStatus is taken as its answer.
                if (replyName == "onStatus" && name == "publish")
                    return reply;
                // The loop ends only with a matching reply or with a read failure, such as a
                // timeout or the server closing.
                if ((replyName == "_result" || replyName == "_error") && Convert.ToDouble(reply[1]) == id)
                {
                    if (replyName == "_error")
                        throw new RtmpException("The server refused " + name + ": " + Describe(reply));
                    return reply;
                }
            }
        }

        private static string Describe(List<object> reply)
        {
            var info = reply[reply.Count - 1] as Dictionary<string, object>;
            object code, description;
            if (info == null || !info.TryGetValue("code", out code))
                return "no status";
            // For example NetStream.Publish.BadName (and its description in brackets), or just the
            // code when there is no description.
            return info.TryGetValue("description", out description) ? code + " (" + description + ")" : code.ToString();
        }

        /// <summary>
        /// Writes a message as chunks: a type 0 header with the timestamp in milliseconds, then
        /// type 3 headers between the pieces. From 0xFFFFFF on, the timestamp follows each header
        /// as an extended timestamp.
        /// </summary>
        private void Send(byte type, int chunkStream, uint messageStream, byte[] payload, uint timestamp = 0)
        {
            // Timestamps below 0xFFFFFF fit the 3-byte field. From 0xFFFFFF on, the field holds
            // 0xFFFFFF and the full value follows as 4 extra bytes: 16777216 ms gives FF FF FF,
            // then 01 00 00 00.
            uint time = Math.Min(timestamp, 0xFFFFFF);
            byte[] extended = timestamp < 0xFFFFFF ? new byte[0] : new[] { (byte)(timestamp >> 24), (byte)(timestamp >> 16), (byte)(timestamp >> 8), (byte)timestamp };
            var chunks = new MemoryStream();
            // A format 0 basic header, which holds chunk stream ids 2 to 63 in one byte.
            chunks.WriteByte((byte)chunkStream);
            // The timestamp and message length are 3 bytes big-endian, followed by the type id.
            chunks.Write(new byte[] { (byte)(time >> 16), (byte)(time >> 8), (byte)time, (byte)(payload.Length >> 16), (byte)(payload.Length >> 8), (byte)payload.Length, type }, 0, 7);
            // RTMP stores the message stream id little-endian, unlike the other header fields.
            chunks.Write(BitConverter.GetBytes(messageStream), 0, 4);
            // A 300-byte payload goes out as 128, 128 and 44 bytes, with two format 3 headers
            // between them: 0xC3 on chunk stream 3. An empty payload sends the header alone.
            for (int offset = 0; offset < payload.Length; offset += DefaultChunkSize)
            {
                if (offset > 0)
                    chunks.WriteByte((byte)(0xC0 | chunkStream));
                // The extended timestamp is repeated after every chunk header, including the
                // format 3 ones.
                chunks.Write(extended, 0, extended.Length);
                chunks.Write(payload, offset, Math.Min(DefaultChunkSize, payload.Length - offset));
            }

            // The whole message goes out in one write, so its chunks are not interleaved with
            // other messages from this connection.
            stream.Write(chunks.ToArray(), 0, (int)chunks.Length);
        }

        /// <summary>
        /// Reads chunks until one message is whole; Set Chunk Size messages are applied here.
        /// </summary>
        private byte[] ReadMessage(out byte type)
        {
            while (true)
            {
                // The top two bits are the header format, the low six the chunk stream id. Ids 0
                // and 1 mean one or two more bytes follow: 0x01 followed by 0x10 0x02 gives 64 +
                // 16 + 512 = 592.
                int first = ReadExactly(1)[0], format = first >> 6, id = first & 0x3F;
                if (id < 2)
                {
                    byte[] extra = ReadExactly(id + 1);
                    id = 64 + extra[0] + (id == 1 ? extra[1] * 256 : 0);
                }

                ChunkStream chunkStream;
                // A chunk stream seen for the first time gets a fresh state.
                if (!inbound.TryGetValue(id, out chunkStream))
                    inbound[id] = chunkStream = new ChunkStream();

                if (format < 3)
                {
                    // Formats 0, 1 and 2 carry 11, 7 and 3 header bytes. Format 3 carries none and
                    // reuses everything from before.
                    byte[] header = ReadExactly(format == 0 ? 11 : format == 1 ? 7 : 3);
                    // A timestamp field of FF FF FF announces an extended timestamp, and the flag
                    // carries over to later format 3 chunks.
                    chunkStream.Extended = header[0] == 0xFF && header[1] == 0xFF && header[2] == 0xFF;
                    if (format < 2)
                    {
                        // Only formats 0 and 1 carry the message length and type.
                        chunkStream.Length = (header[3] << 16) | (header[4] << 8) | header[5];
                        chunkStream.Type = header[6];
                    }
                }

                if (chunkStream.Extended)
                    ReadExactly(4);
                // No pending payload means this chunk starts a new message.
                if (chunkStream.Payload == null)
                {
                    chunkStream.Payload = new byte[chunkStream.Length];
                    chunkStream.Filled = 0;
                }

                // A 300-byte message with a chunk size of 128 arrives as 128, 128 and 44 bytes,
                // possibly interleaved with chunks of other chunk stream ids.
                int count = Math.Min(inChunkSize, chunkStream.Length - chunkStream.Filled);
                Array.Copy(ReadExactly(count), 0, chunkStream.Payload, chunkStream.Filled, count);
                chunkStream.Filled += count;
                if (chunkStream.Filled < chunkStream.Length)
                    continue;

                byte[] payload = chunkStream.Payload;
                chunkStream.Payload = null;
                if (chunkStream.Type == SetChunkSize && payload.Length >= 4)
                    inChunkSize = ((payload[0] & 0x7F) << 24) | (payload[1] << 16) | (payload[2] << 8) | payload[3];
                type = chunkStream.Type;
                return payload;
            }
        }

        private byte[] ReadExactly(int count)
        {
            byte[] data = new byte[count];
            for (int read = 0; read < count;)
            {
                // Read may return fewer bytes than asked for, hence the loop. Zero means the
                // server closed, and a timeout surfaces as an exception from Read.
                int n = stream.Read(data, read, count - read);
                if (n <= 0)
                    throw new EndOfStreamException("The server closed the connection.");
                read += n;
            }

            return data;
        }

        /// <summary>
        /// AMF0: numbers, booleans, strings, null, objects (dictionaries) and ECMA arrays.
        /// </summary>
        public static byte[] Amf(params object[] values)
        {
            var output = new MemoryStream();
            // A command is the concatenation of its name, the transaction id, the command object
            // and the arguments.
            foreach (object value in values)
                WriteAmf(output, value);
            return output.ToArray();
        }

        private static void WriteAmf(MemoryStream output, object value)
        {
            if (value == null)
            {
                // AMF0 markers: 5 null, 1 boolean, 2 string, 3 object, 8 ECMA array and 0 number.
                output.WriteByte(5);
            }
            else if (value is bool)
            {
                output.WriteByte(1);
                output.WriteByte((bool)value ? (byte)1 : (byte)0);
            }
            else if (value is string)
            {
                output.WriteByte(2);
                WriteAmfString(output, (string)value);
            }
            else if (value is Dictionary<string, object>)
            {
                var properties = (Dictionary<string, object>)value;
                if (value is EcmaArray)
                {
                    output.WriteByte(8);
                    // The ECMA array's entry count is 4 bytes big-endian.
                    WriteBigEndian(output, BitConverter.GetBytes(properties.Count));
                }
                else
                {
                    output.WriteByte(3);
                }

                foreach (KeyValuePair<string, object> property in properties)
                {
                    WriteAmfString(output, property.Key);
                    WriteAmf(output, property.Value);
                }

                // The object end marker: an empty key (00 00) followed by type 9.
                output.Write(new byte[] { 0, 0, 9 }, 0, 3);
            }
            else
            {
                output.WriteByte(0);
                WriteBigEndian(output, BitConverter.GetBytes(Convert.ToDouble(value)));
            }
        }

        private static void WriteAmfString(MemoryStream output, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            // The length is the UTF-8 byte count, 2 bytes big-endian.
            output.WriteByte((byte)(bytes.Length >> 8));
            output.WriteByte((byte)bytes.Length);
            output.Write(bytes, 0, bytes.Length);
        }

        private static void WriteBigEndian(MemoryStream output, byte[] littleEndian)
        {
            // Reverses the caller's array in place.
            Array.Reverse(littleEndian);
            output.Write(littleEndian, 0, littleEndian.Length);
        }

        private static List<object> ReadAmf(byte[] data)
        {
            var values = new List<object>();
            int position = 0;
            // Values are read back to back until the payload ends, so a command reply becomes its
            // name, id and values in order.
            while (position < data.Length)
                values.Add(ReadAmfValue(data, ref position));
            return values;
        }

        private static object ReadAmfValue(byte[] data, ref int position)
        {
            byte marker = data[position++];
            switch (marker)
            {
                case 0:
                    byte[] number = new byte[8];
                    // 8 bytes big-endian, reversed before BitConverter reads them.
                    Array.Copy(data, position, number, 0, 8);
                    Array.Reverse(number);
                    position += 8;
                    return BitConverter.ToDouble(number, 0);
                case 1:
                    return data[position++] != 0;
                case 2:
                    return ReadAmfString(data, ref position);
                case 3:
                case 8:
                    // An ECMA array's 4-byte count is skipped and its entries are read like an
                    // object's, up to the end marker.
                    if (marker == 8)
                        position += 4;
                    var properties = new Dictionary<string, object>();
                    while (true)
                    {
                        string key = ReadAmfString(data, ref position);
                        // An empty key followed by 9 ends the object; the 9 is consumed.
                        if (key.Length == 0 && data[position] == 9)
                        {
                            position++;
                            return properties;
                        }

                        properties[key] = ReadAmfValue(data, ref position);
                    }
                case 5:
                // Null and undefined both become null.
                case 6:
                    return null;
                default:
                    // Other markers throw. From within Call this reaches Guard, which reports it
                    // as an RtmpException.
                    throw new InvalidDataException("AMF0 type " + marker + " is not supported.");
            }
        }

        private static string ReadAmfString(byte[] data, ref int position)
        {
            // The length is 2 bytes big-endian and counts the UTF-8 bytes after it.
            int length = (data[position] << 8) | data[position + 1];
            string text = Encoding.UTF8.GetString(data, position + 2, length);
            position += 2 + length;
            return text;
        }
    }
}
