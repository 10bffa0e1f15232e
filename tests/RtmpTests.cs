/*
 * Drives RtmpPublish against an in-process RtmpServer and checks the RTMP messages that the server
 * records. Each test builds a configuration with Configuration and points it at the server through
 * Url. Publish then runs Init, StartPublish, any frames and StopPublish, and waits for the server
 * to see the disconnect before any recorded message is read. The checks cover the command sequence
 * and its AMF values, the onMetaData fields derived from the configuration, and the FLV video and
 * audio tags. Further tests cover calls made out of order and a server that refuses the connection
 * or is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GarriTor.Rtmp;
using RtmpStandIn;
using Xunit;

namespace GarriTor.Tests
{
    public class RtmpTests
    {
        // An SPS behind a 4-byte start code and a PPS behind a 3-byte one.
        private static readonly byte[] ParameterSets = { 0, 0, 0, 1, 0x67, 0x42, 0x00, 0x1E, 0xAB, 0, 0, 1, 0x68, 0xCE, 0x38, 0x80 };

        private static string Url(RtmpServer server, string app)
        {
            // EndPoint supplies the server's host and port. The last path segment, key1, is what
            // the publish command sends as the stream name.
            return "rtmp://" + server.EndPoint + "/" + app + "/key1";
        }

        private static RtmpPublisherConfiguration Configuration(string url, bool audio)
        {
            return new RtmpPublisherConfiguration
            {
                ServerUrl = url,
                VideoConfiguration = new RtmpVideoConfiguration { Width = 640, Height = 360, FrameRate = 25, BitRate = 800000, DecoderSpecificData = new DecoderSpecificData(ParameterSets) },
                AudioConfiguration = audio ? new RtmpAudioConfiguration { SampleRate = 44100, Channels = 2, AudioSpecificConfig = new byte[] { 0x12, 0x10 } } : null,
            };
        }

        /// <summary>
        /// frames runs between StartPublish and StopPublish on the started publisher; leaving it
        /// null publishes only the stream set-up.
        /// </summary>
        private static void Publish(RtmpServer server, RtmpPublisherConfiguration configuration, Action<RtmpPublish> frames = null)
        {
            using (var publish = new RtmpPublish())
            {
                publish.Init(configuration);
                publish.StartPublish();
                frames?.Invoke(publish);
                publish.StopPublish();
            }

            // The server's records are read only after this wait, so the tests see the whole
            // session. A server-side error fails the test here.
            Assert.True(server.WaitForDisconnect(5000));
            Assert.Null(server.Error);
        }

        [Fact]
        public void PublishSendsTheStreamSetUpThenDeleteStream()
        {
            // Port 0 lets the system choose a free port. Only the app named here is accepted, as
            // RefusingOrAbsentServerFailsStartPublish shows with another app.
            using (var server = new RtmpServer(0, "live"))
            {
                Publish(server, Configuration(Url(server, "live"), true));

                // RTMP message types: 20 is an AMF0 command, 18 the data message, 9 video and 8
                // audio. The two media messages are the sequence headers, sent before any frame.
                Assert.Equal(new byte[] { 20, 20, 20, 18, 9, 8, 20 }, server.Received.Select(m => m.Type));
                List<RtmpMessage> commands = server.Commands;
                Assert.Equal(new[] { "connect", "createStream", "publish", "deleteStream" }, commands.Select(c => c.Name));
                // Values[0] is the command name, so Values[2] is the command object of connect.
                var connect = (Dictionary<string, object>)commands[0].Values[2];
                Assert.Equal("live", connect["app"]);
                // tcUrl is the server URL without the stream key.
                Assert.Equal("rtmp://" + server.EndPoint + "/live", connect["tcUrl"]);
                // The publish command carries the stream name and the publish type after its first
                // three values.
                Assert.Equal(new object[] { "key1", "live" }, commands[2].Values.Skip(3));
                uint stream = commands[2].StreamId;
                Assert.NotEqual(0u, stream);
                // deleteStream names the same stream as an AMF number, so it compares as a double.
                Assert.Equal((double)stream, commands[3].Values[3]);

                RtmpMessage data = server.Received.Single(m => m.Type == 18);
                Assert.Equal(new object[] { "@setDataFrame", "onMetaData" }, data.Values.Take(2));
                var expected = new Dictionary<string, object>
                {
                    { "width", 640.0 }, { "height", 360.0 }, { "framerate", 25.0 }, { "videodatarate", 800.0 }, { "videocodecid", 7.0 },
                    { "audiosamplerate", 44100.0 }, { "audiochannels", 2.0 }, { "stereo", true }, { "audiocodecid", 10.0 },
                };
                foreach (var pair in expected)
                    Assert.Equal(pair.Value, server.MetaData[pair.Key]);

                List<RtmpMessage> media = server.Media;
                byte[] avcSequenceHeader = { 0x17, 0, 0, 0, 0, 1, 0x42, 0x00, 0x1E, 0xFF, 0xE1, 0, 5, 0x67, 0x42, 0x00, 0x1E, 0xAB, 1, 0, 4, 0x68, 0xCE, 0x38, 0x80 };
                Assert.Equal(avcSequenceHeader, media[0].Payload);
                Assert.Equal(new byte[] { 0xAF, 0, 0x12, 0x10 }, media[1].Payload);
                // connect, createStream and deleteStream are left out; the publish command, the
                // metadata and every media message go on the created stream.
                Assert.All(server.Received.Where(m => m.Type != 20 || m.Name == "publish"), m => Assert.Equal(stream, m.StreamId));
            }
        }

        // A key frame of two NAL units, an AAC frame, then an inter frame of 300 bytes (three
        // chunks) past 0xFFFFFF ms, where the timestamp is extended.
        [Fact]
        public void FramesArriveAsFlvTagsAtTheirTimes()
        {
            // 300 bytes: a NAL header byte, then 299 filler bytes from 1 to 7. None of them is
            // zero, so no start code can appear inside the slice.
            byte[] slice = new byte[] { 0x41 }.Concat(Enumerable.Range(1, 299).Select(i => (byte)(i % 7 + 1))).ToArray();
            using (var server = new RtmpServer(0))
            {
                Publish(server, Configuration(Url(server, "live"), true), publish =>
                {
                    // Two NAL units behind a 4-byte and a 3-byte start code. The key frame has no
                    // StartTime set, so it goes out at 0.
                    publish.PublishVideoFrame(new MediaBuffer<byte>(new byte[] { 0, 0, 0, 1, 0x65, 0x88, 0x84, 0, 0, 1, 0x06, 0x05 }) { IsKeyFrame = true });
                    // 23.2 ms arrives as 23, because timestamps are whole milliseconds.
                    publish.PublishAudioFrame(new MediaBuffer<byte>(new byte[] { 0x21, 0x10, 0x04 }) { StartTime = TimeSpan.FromMilliseconds(23.2) });
                    // Five hours is 18000000 ms, above 0xFFFFFF (16777215), so the chunk headers
                    // carry it as an extended timestamp.
                    publish.PublishVideoFrame(new MediaBuffer<byte>(new byte[] { 0, 0, 1 }.Concat(slice).ToArray()) { StartTime = TimeSpan.FromHours(5) });
                });

                // Skipping the two sequence headers leaves the three frames.
                List<RtmpMessage> frames = server.Media.Skip(2).ToList();
                Assert.Equal(new byte[] { 9, 8, 9 }, frames.Select(m => m.Type));
                Assert.Equal(new uint[] { 0, 23, 18000000 }, frames.Select(m => m.Timestamp));
                // Each NAL unit is re-framed with a 4-byte big-endian length in place of its start
                // code: 3 for the first, then 2.
                Assert.Equal(new byte[] { 0x17, 1, 0, 0, 0, 0, 0, 0, 3, 0x65, 0x88, 0x84, 0, 0, 0, 2, 0x06, 0x05 }, frames[0].Payload);
                Assert.Equal(new byte[] { 0xAF, 1, 0x21, 0x10, 0x04 }, frames[1].Payload);
                // Length 0x012C is 300, the slice with its header byte. 0x27 marks an inter frame,
                // where 0x17 marked the key frame.
                Assert.Equal(new byte[] { 0x27, 1, 0, 0, 0, 0, 0, 1, 44 }.Concat(slice), frames[2].Payload);
            }
        }

        [Fact]
        public void StartPublishBeforeInitAndFramesBeforeStartPublishThrow()
        {
            using (var publish = new RtmpPublish())
            {
                // Init has not run yet, so there is no configuration to connect with.
                Assert.Throws<RtmpException>(() => publish.StartPublish());
                publish.Init(Configuration("rtmp://localhost/live/key1", true));
                // After Init but before StartPublish, both kinds of frame are refused. No server
                // is needed, because nothing connects.
                Assert.Throws<RtmpException>(() => publish.PublishVideoFrame(new MediaBuffer<byte>(new byte[] { 0, 0, 1, 0x65 })));
                Assert.Throws<RtmpException>(() => publish.PublishAudioFrame(new MediaBuffer<byte>(new byte[] { 0x21 })));
            }
        }

        [Fact]
        public void NoAudioConfigurationSendsNoAudioHeader()
        {
            using (var server = new RtmpServer(0))
            {
                Publish(server, Configuration(Url(server, "live"), false));

                // Only the video sequence header goes out, since no frames are published and audio
                // is off.
                Assert.Equal(new byte[] { 9 }, server.Media.Select(m => m.Type));
                Assert.Contains("videocodecid", server.MetaData.Keys);
                Assert.DoesNotContain("audiocodecid", server.MetaData.Keys);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RefusingOrAbsentServerFailsStartPublish(bool listening)
        {
            using (var server = new RtmpServer(0, "live"))
            {
                // The URL asks for the app "other", which this server refuses.
                string url = Url(server, "other");
                // Disposing the server before publishing leaves nothing listening at the URL's
                // address.
                if (!listening)
                    server.Dispose();

                using (var publish = new RtmpPublish())
                {
                    publish.Init(Configuration(url, true));
                    Assert.Throws<RtmpException>(() => publish.StartPublish());
                    // The private flag is read through reflection to check that a failed
                    // StartPublish leaves the publisher not started.
                    FieldInfo started = typeof(RtmpPublish).GetField("startPublishCalled", BindingFlags.NonPublic | BindingFlags.Instance);
                    Assert.False((bool)started.GetValue(publish));
                }

                if (listening)
                    Assert.Equal("connect", Assert.Single(server.Commands).Name);
            }
        }
    }
}
