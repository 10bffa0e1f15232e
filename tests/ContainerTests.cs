/*
 * Writes a small two-track AVI (video track 0, audio track 1) to a temporary file with AVIWriter,
 * then checks its bytes and reads it back with AVIReader. Every test starts with WriteSample,
 * which always writes the same six interleaved frames. Frame and Key give each frame a fixed
 * payload and key flag, so the read-back tests can compare against them exactly. Chunks walks a
 * byte range as a run of RIFF chunks and is applied again inside each LIST to descend through
 * hdrl, strl and movi. xUnit makes a new instance for each test and calls Dispose afterwards,
 * which deletes that test's file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GarriTor;
using GarriTor.Container;
using Xunit;

namespace GarriTor.Tests
{
    public class ContainerTests : IDisposable
    {
        /// <summary>
        /// A fresh name for each test instance, so tests never share a file.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".avi");
        /// <summary>
        /// 25 fps makes each video frame 40 ms long, which is the timing the reader tests expect.
        /// </summary>
        private static readonly TrackInfo Video = new TrackInfo { TrackNumber = 0, Codec = Codec.H264, Width = 16, Height = 8, FrameRate = 25 };
        /// <summary>
        /// 8000 samples a second of 16-bit mono is 16000 bytes a second, so each 640-byte block
        /// lasts 40 ms, the same as one video frame.
        /// </summary>
        private static readonly TrackInfo Audio = new TrackInfo { TrackNumber = 1, Codec = Codec.PCM, SampleRate = 8000, Channels = 1, BitsPerSample = 16 };

        public void Dispose() => File.Delete(path);

        // Three video frames of odd sizes (key, delta, key) and three 40 ms audio blocks, interleaved.
        private static byte[] Frame(int track, int i) => Enumerable.Range(0, track == 0 ? 5 + i : 640).Select(b => (byte)(b * 7 + i + track)).ToArray();

        /// <summary>
        /// Audio blocks are always key frames; only video frame 1 is a delta frame, which gives the
        /// K, -, K pattern for video in the index.
        /// </summary>
        private static bool Key(int track, int i) => track == 1 || i != 1;

        // Also checks the writer's error paths: a track never added or ended, and Init(Stream).
        private void WriteSample(TrackInfo audio = null)
        {
            // The theory passes its own audio track; every other caller gets the default 16-bit
            // PCM one.
            audio = audio ?? Audio;
            using (var writer = new AVIWriter())
            {
                writer.AddTrack(Video);
                writer.AddTrack(audio);
                // Both tracks are added before Init opens the file.
                Assert.True(writer.Init(path));
                // Each round writes video and then audio, so the stored order is 00dc, 01wb
                // repeated three times, as the index check expects.
                for (int i = 0; i < 3; i++)
                    foreach (TrackInfo track in new[] { Video, audio })
                        Assert.True(writer.WriteTrack(track, new MediaBuffer<byte>(Frame(track.TrackNumber, i)) { IsKeyFrame = Key(track.TrackNumber, i) }));
                // Track number 5 was never added, so the write is refused.
                Assert.False(writer.WriteTrack(new TrackInfo { TrackNumber = 5 }, new MediaBuffer<byte>(new byte[4])));
                writer.EndTrack(Video);
                writer.EndTrack(audio);
                // Once a track has been ended, writing to it returns false.
                Assert.False(writer.WriteTrack(Video, new MediaBuffer<byte>(new byte[4])));
                // Init(path) has already run at this point, and a second Init on a stream is
                // expected to throw.
                Assert.Throws<InvalidOperationException>(() => writer.Init(new MemoryStream()));
            }
        }

        // The chunks from start to end as (id, or list type, data offset, size); they must fill it exactly.
        private static List<Tuple<string, int, int>> Chunks(byte[] data, int start, int end)
        {
            // Item1 is the chunk id, or the list type for a LIST; Item2 is the offset just past
            // the 8-byte header; Item3 is the declared size. A LIST's children therefore begin at
            // Item2 + 4.
            var chunks = new List<Tuple<string, int, int>>();
            int at = start;
            while (at < end)
            {
                string id = Encoding.ASCII.GetString(data, at, 4);
                // BitConverter uses the machine's byte order, which matches RIFF's little-endian
                // sizes on little-endian hosts.
                int size = BitConverter.ToInt32(data, at + 4);
                chunks.Add(Tuple.Create(id == "LIST" ? Encoding.ASCII.GetString(data, at + 8, 4) : id, at + 8, size));
                // Chunk data is padded to an even length: a 5-byte video frame takes 8 + 6 = 14
                // bytes.
                at += 8 + ((size + 1) & ~1);
            }
            // A last chunk that runs past the end, or missing padding, leaves at different from
            // end, and the assert fails.
            Assert.Equal(end, at);
            return chunks;
        }

        // The audio stream's layout: tag, scale, rate, length, sample size, bytes a second and block
        // align; blocks of samples for PCM and mu-law, one whole MP3 frame (576 samples at 8 kHz) a chunk.
        [Theory]
        [InlineData(Codec.PCM, 16, 1, 2, 16000, 960, 2, 16000)]
        [InlineData(Codec.PCMU, 8, 7, 1, 8000, 1920, 1, 8000)]
        [InlineData(Codec.MP3, 16, 0x55, 576, 8000, 3, 0, 8888)]
        public void WriterMakesRiffAviWithHeadersMoviAndKeyFlaggedIndex(Codec codec, int bits, int tag, int scale, int rate, int length, int sampleSize, int byteRate)
        {
            WriteSample(new TrackInfo { TrackNumber = 1, Codec = codec, SampleRate = 8000, Channels = 1, BitsPerSample = bits });
            byte[] data = File.ReadAllBytes(path);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(data, 0, 4));
            // The RIFF size counts every byte after the 8-byte "RIFF" + size header.
            Assert.Equal(data.Length - 8, BitConverter.ToInt32(data, 4));
            Assert.Equal("AVI ", Encoding.ASCII.GetString(data, 8, 4));
            // Top-level chunks start at 12, after "RIFF", the size and the "AVI " form type.
            var top = Chunks(data, 12, data.Length);
            Assert.Equal(new[] { "hdrl", "movi", "idx1" }, top.Select(c => c.Item1));
            var hdrl = Chunks(data, top[0].Item2 + 4, top[0].Item2 + top[0].Item3);
            Assert.Equal(new[] { "avih", "strl", "strl" }, hdrl.Select(c => c.Item1));
            // Offset 24 in avih is the stream count, which must be 2.
            Assert.Equal(2, BitConverter.ToInt32(data, hdrl[0].Item2 + 24));
            foreach (var strl in hdrl.Skip(1))
                Assert.Equal(new[] { "strh", "strf" }, Chunks(data, strl.Item2 + 4, strl.Item2 + strl.Item3).Select(c => c.Item1));
            // The second strl is the audio stream, because video was added first.
            var audio = Chunks(data, hdrl[2].Item2 + 4, hdrl[2].Item2 + hdrl[2].Item3);
            Assert.Equal("auds", Encoding.ASCII.GetString(data, audio[0].Item2, 4));
            // strh offsets 20, 24, 32 and 44 hold scale, rate, length and sample size. For 16-bit
            // PCM, rate / scale = 16000 / 2 = 8000 samples a second, and three 640-byte blocks
            // make 1920 bytes, which is 960 two-byte samples. For MP3 the length counts 3 chunks
            // and the sample size is 0.
            Assert.Equal(new[] { scale, rate, length, sampleSize }, new[] { 20, 24, 32, 44 }.Select(o => BitConverter.ToInt32(data, audio[0].Item2 + o)));
            int strf = audio[1].Item2;
            // strf is read as a WAVEFORMATEX: format tag, channels, sample rate, bytes a second,
            // block align. When the sample size is 0, block align equals the scale, so MP3 has
            // 576. Its byte rate is 640 bytes for each 576 samples at 8000 Hz, so 640 * 8000 / 576
            // = 8888.
            Assert.Equal(new[] { tag, 1, 8000, byteRate, sampleSize == 0 ? scale : sampleSize },
                new[] { BitConverter.ToUInt16(data, strf), BitConverter.ToUInt16(data, strf + 2), BitConverter.ToInt32(data, strf + 4), BitConverter.ToInt32(data, strf + 8), BitConverter.ToUInt16(data, strf + 12) });
            // movi holds the six frame chunks directly, with no nested lists.
            Assert.Equal(6, Chunks(data, top[1].Item2 + 4, top[1].Item2 + top[1].Item3).Count);
            int idx1 = top[2].Item2;
            // Six entries of 16 bytes each make 96.
            Assert.Equal(96, top[2].Item3);
            // Each entry has its chunk id at +0 and its flags at +4; 0x10 is the key-frame flag,
            // and any other value is shown as "-".
            var entries = Enumerable.Range(0, 6).Select(e => Encoding.ASCII.GetString(data, idx1 + e * 16, 4) + (BitConverter.ToInt32(data, idx1 + e * 16 + 4) == 0x10 ? "K" : "-"));
            Assert.Equal(new[] { "00dcK", "01wbK", "00dc-", "01wbK", "00dcK", "01wbK" }, entries);
        }

        [Fact]
        public void ReaderGivesTracksTimedFramesEndAndPosition()
        {
            WriteSample();
            using (var reader = new AVIReader())
            {
                Assert.True(reader.Init(path));
                // The video track is reported as Codec.VIDEO, not the H264 it was written with.
                Assert.Equal(new[] { Codec.VIDEO, Codec.PCM }, reader.Tracks.Select(t => t.Codec).ToArray());
                Assert.Equal(new[] { 0, 1 }, reader.Tracks.Select(t => t.TrackNumber));
                foreach (TrackInfo track in reader.Tracks)
                {
                    // Frame i of either track spans 40i to 40i + 40 ms.
                    for (int i = 0; i < 3; i++)
                    {
                        Assert.Equal(TrackStatus.Ok, reader.GetTrackStatus(track));
                        MediaBuffer<byte> frame = reader.GetNextFrame(track);
                        Assert.Equal(TimeSpan.FromMilliseconds(40 * i), frame.StartTime);
                        Assert.Equal(TimeSpan.FromMilliseconds(40 * i + 40), frame.EndTime);
                    }
                    // After three frames a track returns null and reports EndOfTrack.
                    Assert.Null(reader.GetNextFrame(track));
                    Assert.Equal(TrackStatus.EndOfTrack, reader.GetTrackStatus(track));
                }
                // 90 ms falls inside frame 2 (80 to 120 ms), so the position snaps back to 80.
                // Both tracks were already read to the end here, so the next frames show that
                // setting Position rewinds them.
                reader.Position = TimeSpan.FromMilliseconds(90);
                Assert.Equal(TimeSpan.FromMilliseconds(80), reader.Position);
                foreach (TrackInfo track in reader.Tracks)
                    Assert.Equal(Frame(track.TrackNumber, 2), reader.GetNextFrame(track).Buffer.ToArray());
            }
        }

        [Fact]
        public void WrittenFileReadsBackWithSameFramesFlagsAndFormats()
        {
            WriteSample();
            using (var reader = new AVIReader())
            {
                Assert.True(reader.Init(path));
                TrackInfo video = reader.Tracks[0], audio = reader.Tracks[1];
                // Size and frame rate come back from the headers exactly as written.
                Assert.Equal(new object[] { 16, 8, 25.0 }, new object[] { video.Width, video.Height, video.FrameRate });
                Assert.Equal(new[] { 8000, 1, 16 }, new[] { audio.SampleRate, audio.Channels, audio.BitsPerSample });
                foreach (TrackInfo track in reader.Tracks)
                    for (int i = 0; i < 3; i++)
                    {
                        MediaBuffer<byte> frame = reader.GetNextFrame(track);
                        Assert.Equal(Frame(track.TrackNumber, i), frame.Buffer.ToArray());
                        // The key flags read back match what the index stored.
                        Assert.Equal(Key(track.TrackNumber, i), frame.IsKeyFrame);
                    }
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NonAviOrTruncatedFileDoesNotOpen(bool truncated)
        {
            WriteSample();
            byte[] data = File.ReadAllBytes(path);
            // The input is either the first half of a valid file, or a 12-byte RIFF header whose
            // form type is WAVE, followed by a bare "fmt " tag.
            File.WriteAllBytes(path, truncated ? data.Take(data.Length / 2).ToArray() : Encoding.ASCII.GetBytes("RIFF\x04\0\0\0WAVEfmt "));
            using (var reader = new AVIReader())
                Assert.False(reader.Init(path));
        }

        [Fact]
        public void UnknownTrackAndSeekPastTheEndGiveNoFrames()
        {
            WriteSample();
            using (var reader = new AVIReader())
            {
                Assert.True(reader.Init(path));
                var unknown = new TrackInfo { TrackNumber = 2 };
                // Track number 2 does not exist in the file.
                Assert.Null(reader.GetNextFrame(unknown));
                Assert.Equal(TrackStatus.Unknown, reader.GetTrackStatus(unknown));
                reader.Position = TimeSpan.FromSeconds(5);
                // Seeking past the end clamps to 120 ms, the end of the last frames, and every
                // track is then at its end.
                Assert.Equal(TimeSpan.FromMilliseconds(120), reader.Position);
                foreach (TrackInfo track in reader.Tracks)
                {
                    Assert.Equal(TrackStatus.EndOfTrack, reader.GetTrackStatus(track));
                    Assert.Null(reader.GetNextFrame(track));
                }
            }
        }
    }
}
