/*
 * Provides test fixtures: a unique temporary folder per instance, WAV files written byte by byte
 * into it, constant-level sample buffers and a polling wait. Wav builds the RIFF header, an
 * optional extensible fmt extension, the PCM data and an optional smpl loop chunk in one pass,
 * with the sizes worked out up front. The assembly attribute runs all tests one after another,
 * which the other test classes rely on because BassEngine and SourceDataModel.Config are static.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Volt.Tests
{
    /// <summary>
    /// Writes the WAV files that the tests read, and a temporary folder for them.
    /// </summary>
    public sealed class TestFolder : IDisposable
    {
        /// <summary>
        /// The Guid in "N" form gives each instance its own folder, so files from different tests
        /// never collide.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "volt-tests-" + Guid.NewGuid().ToString("N"));

        public TestFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public string File(string name)
        {
            return System.IO.Path.Combine(Path, name);
        }

        /// <summary>
        /// Interleaved samples as 8, 16 or 24-bit PCM; loop, if given, as a smpl chunk (start, last);
        /// extensible: a WAVE_FORMAT_EXTENSIBLE header with the PCM sub-format.
        /// </summary>
        public string Wav(string name, int rate, int channels, float[] samples, int bits = 16, uint[] loop = null, bool extensible = false)
        {
            // The RIFF size adds 4 for "WAVE", 24 for the fmt chunk header and body, the
            // extension, 8 for the data header, the data and 68 for a smpl chunk. Example: 100
            // mono 8-bit samples with a loop give 4 + 24 + 0 + 8 + 100 + 68 = 204.
            string path = File(name);
            using (var writer = new BinaryWriter(System.IO.File.Create(path)))
            {
                int dataBytes = samples.Length * bits / 8;
                int smplBytes = loop == null ? 0 : 8 + 60;
                int extraBytes = extensible ? 24 : 0;
                writer.Write("RIFF".ToCharArray());
                writer.Write(4 + 24 + extraBytes + 8 + dataBytes + smplBytes);
                writer.Write("WAVEfmt ".ToCharArray());
                writer.Write(16 + extraBytes);
                // Format tag 1 is plain PCM and 0xFFFE is WAVE_FORMAT_EXTENSIBLE; the unchecked
                // cast is needed because 0xFFFE does not fit in a signed short.
                writer.Write(extensible ? unchecked((short)0xFFFE) : (short)1);
                writer.Write((short)channels);
                writer.Write(rate);
                // Byte rate and block align; 48000 Hz mono 24-bit gives 144000 bytes per second
                // and 3 bytes per frame.
                writer.Write(rate * channels * bits / 8);
                writer.Write((short)(channels * bits / 8));
                writer.Write((short)bits);
                if (extensible)
                {
                    // Extension size 22, valid bits equal to the container size, channel mask 0,
                    // then the PCM sub-format GUID.
                    writer.Write((short)22);
                    writer.Write((short)bits);
                    writer.Write(0);
                    writer.Write(new Guid("00000001-0000-0010-8000-00aa00389b71").ToByteArray());
                }
                writer.Write("data".ToCharArray());
                writer.Write(dataBytes);
                foreach (float sample in samples)
                {
                    // Scales by 2^(bits-1) - 1 with banker's rounding, so 0.5 in 16-bit becomes
                    // round(16383.5) = 16384. 8-bit WAV is unsigned and is offset by 128; 24-bit
                    // is written as the low byte followed by the upper two bytes, little-endian.
                    int value = (int)Math.Round(sample * ((1 << (bits - 1)) - 1));
                    if (bits == 8)
                        writer.Write((byte)(value + 128));
                    else if (bits == 16)
                        writer.Write((short)value);
                    else
                    {
                        writer.Write((byte)value);
                        writer.Write((short)(value >> 8));
                    }
                }
                if (loop != null)
                {
                    // Standard smpl layout: seven zero header fields (28 bytes), loop count 1,
                    // sampler data 0, then one loop of cue id and type (zero), start, end,
                    // fraction and play count (zero).
                    writer.Write("smpl".ToCharArray());
                    writer.Write(60);
                    writer.Write(new byte[28]);
                    writer.Write(1);
                    writer.Write(0);
                    writer.Write(new byte[8]);
                    writer.Write(loop[0]);
                    writer.Write(loop[1]);
                    writer.Write(new byte[8]);
                }
            }
            return path;
        }

        /// <summary>A constant level for the first frames, then silence.</summary>
        public static float[] Level(int channels, int loudFrames, int silentFrames, float level)
        {
            // The sign alternates by sample index, so peak and RMS both equal level; in stereo
            // every frame is +level left and -level right. The trailing silent frames stay zero.
            var samples = new float[(loudFrames + silentFrames) * channels];
            for (int i = 0; i < loudFrames * channels; i++)
                samples[i] = i % 2 == 0 ? level : -level;
            return samples;
        }

        /// <summary>
        /// Polls every 10 ms and fails the test through Assert once the deadline passes; the
        /// default limit is 10 s.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            var limit = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < limit, "timed out");
                Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            try
            {
                // An IOException during deletion is ignored, so the folder may be left behind
                // rather than failing the test.
                Directory.Delete(Path, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
