// Stand-in for BASS's encoding add-on (BASSenc, namespace Un4seen.Bass.AddOn.Enc): only the members
// that WpfLibrary's BassEngine calls. An encoder writes a WAV file itself, or starts the command line
// it is given and writes WAV data to its standard input.
using System;
using System.Diagnostics;
using System.IO;

namespace Un4seen.Bass.AddOn.Enc
{
    [Flags]
    public enum BASSEncode
    {
        /// <summary>Samples as they come: 32-bit float.</summary>
        BASS_ENCODE_DEFAULT = 0,
        BASS_ENCODE_FP_8BIT = 0x1,
        BASS_ENCODE_FP_16BIT = 0x2,
        BASS_ENCODE_FP_24BIT = 0x3,
        /// <summary>cmdline is the name of a WAV file to write.</summary>
        BASS_ENCODE_PCM = 0x40,
    }

    public delegate void ENCODEPROC(int handle, int channel, IntPtr buffer, int length, IntPtr user);

    public static class BassEnc
    {
        sealed class Encoder
        {
            public Stream Output;
            public Process Process;
            public int Bits;
            public long DataBytes;
        }

        static readonly System.Collections.Generic.Dictionary<int, Encoder> _encoders = new System.Collections.Generic.Dictionary<int, Encoder>();

        /// <summary>Returns the encoder handle (the channel's), or 0 when the output cannot be opened.</summary>
        public static int BASS_Encode_Start(int handle, string cmdline, BASSEncode flags, ENCODEPROC proc, IntPtr user)
        {
            BASS_CHANNELINFO info = Bass.BASS_ChannelGetInfo(handle);
            if (info == null)
                return 0;
            int[] bits = { 32, 8, 16, 24 };
            // proc and user are ignored, so a program's standard output is never passed back, as
            // BASSenc does when a proc is given.
            var encoder = new Encoder { Bits = bits[(int)flags & 0x3] };
            try
            {
                if ((flags & BASSEncode.BASS_ENCODE_PCM) != 0)
                {
                    encoder.Output = new FileStream(cmdline, FileMode.Create, FileAccess.Write);
                }
                else
                {
                    // The program is the first word of the command line, or its first quoted part.
                    int split = cmdline.StartsWith("\"") ? cmdline.IndexOf('"', 1) + 1 : cmdline.IndexOf(' ');
                    var start = new ProcessStartInfo(cmdline.Substring(0, split).Trim('"'), cmdline.Substring(split + 1))
                    {
                        UseShellExecute = false,
                        RedirectStandardInput = true,
                        CreateNoWindow = true,
                    };
                    encoder.Process = Process.Start(start);
                    encoder.Output = encoder.Process.StandardInput.BaseStream;
                }
            }
            catch (Exception)
            {
                return 0;
            }
            WriteHeader(encoder, info, uint.MaxValue);

            var writer = new BinaryWriter(encoder.Output);
            Bass.Channel channel = Bass.Get(handle);
            // Samples reach the encoder only through BASS_ChannelGetData on a decoding stream.
            // BASSenc also feeds encoders from channels that are playing.
            channel.Encoder = (samples, count) =>
            {
                for (int i = 0; i < count; i++)
                {
                    float sample = Math.Max(-1f, Math.Min(1f, samples[i]));
                    switch (encoder.Bits)
                    {
                        case 8: writer.Write((byte)Math.Round(sample * 127 + 128)); break;
                        case 16: writer.Write((short)Math.Round(sample * 32767)); break;
                        case 24:
                            int value = (int)Math.Round(sample * 8388607);
                            writer.Write((byte)value);
                            writer.Write((short)(value >> 8));
                            break;
                        default: writer.Write(samples[i]); break;
                    }
                }
                encoder.DataBytes += (long)count * encoder.Bits / 8;
            };
            lock (_encoders)
                _encoders[handle] = encoder;
            // The channel handle serves as the encoder handle, so a second start on the same
            // channel replaces the first encoder. BASSenc allows several encoders on one channel.
            return handle;
        }

        /// <summary>Finishes the output: a WAV file gets its sizes, a program its end of input and is waited for.</summary>
        public static bool BASS_Encode_Stop(int handle)
        {
            Encoder encoder;
            lock (_encoders)
            {
                if (!_encoders.TryGetValue(handle, out encoder))
                    return false;
                _encoders.Remove(handle);
            }
            Bass.Channel channel = Bass.Get(handle);
            if (channel != null)
                channel.Encoder = null;
            try
            {
                if (encoder.Process == null)
                {
                    encoder.Output.Position = 0;
                    WriteHeader(encoder, channel.Info, (uint)encoder.DataBytes);
                }
                encoder.Output.Close();
                if (encoder.Process != null)
                {
                    encoder.Process.WaitForExit();
                    return encoder.Process.ExitCode == 0;
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        static void WriteHeader(Encoder encoder, BASS_CHANNELINFO info, uint dataBytes)
        {
            var writer = new BinaryWriter(encoder.Output);
            int blockAlign = info.chans * encoder.Bits / 8;
            writer.Write(new[] { 'R', 'I', 'F', 'F' });
            writer.Write(dataBytes == uint.MaxValue ? uint.MaxValue : dataBytes + 36);
            writer.Write(new[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' });
            writer.Write(16);
            writer.Write((short)(encoder.Bits == 32 ? 3 : 1));
            writer.Write((short)info.chans);
            writer.Write(info.freq);
            writer.Write(info.freq * blockAlign);
            writer.Write((short)blockAlign);
            writer.Write((short)encoder.Bits);
            writer.Write(new[] { 'd', 'a', 't', 'a' });
            writer.Write(dataBytes);
            writer.Flush();
        }
    }
}
