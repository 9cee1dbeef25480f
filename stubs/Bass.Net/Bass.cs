// Stand-in for the BASS audio library (un4seen's Bass.Net wrapper, namespace Un4seen.Bass): only
// the members that WpfLibrary's BassEngine calls. Decoding is real (WAV through NAudio.Core, MP3
// through NLayer, OGG Vorbis through NVorbis, as float samples). The output device is silent:
// device 0 "No sound" and one silent output; a playing stream's position follows the clock.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.Wave;

namespace Un4seen.Bass
{
    [Flags]
    public enum BASSFlag
    {
        BASS_DEFAULT = 0,
        BASS_SAMPLE_LOOP = 0x4,
        BASS_SAMPLE_FLOAT = 0x100,
        BASS_STREAM_DECODE = 0x200000,
    }

    public enum BASSActive
    {
        BASS_ACTIVE_STOPPED = 0,
        BASS_ACTIVE_PLAYING = 1,
    }

    public enum BASSSync
    {
        BASS_SYNC_POS = 0,
    }

    public enum BASSInit
    {
        BASS_DEVICE_DEFAULT = 0,
    }

    public enum BASSConfig
    {
        BASS_CONFIG_GVOL_STREAM = 5,
    }

    public delegate void SYNCPROC(int handle, int channel, int data, IntPtr user);

    public delegate void DSPPROC(int handle, int channel, IntPtr buffer, int length, IntPtr user);

    public sealed class BASS_CHANNELINFO
    {
        public int freq;
        public int chans;
        public BASSFlag flags;
        /// <summary>The source's own sample size in bits; 0 for compressed formats.</summary>
        public int origres;
        public string filename;
    }

    public sealed class BASS_DEVICEINFO
    {
        public string name = string.Empty;
    }

    /// <summary>
    /// Stand-in for BASS: streams decode whole files into memory. Data read from a decoding stream
    /// goes through its DSPs, then to its encoder; a playing stream only keeps time.
    /// </summary>
    public static class Bass
    {
        static readonly string[] _devices = { "No sound", "Silent output" };
        static readonly object _lock = new object();
        static readonly Dictionary<int, Channel> _channels = new Dictionary<int, Channel>();
        static int _nextHandle = 1;
        static Timer _timer;

        internal static int GlobalStreamVolume = 10000;

        internal sealed class Channel
        {
            public int Handle;
            public float[] Samples;
            public BASS_CHANNELINFO Info;
            public long Position;
            public long LastTickPosition;
            public bool Playing;
            public Stopwatch Clock = new Stopwatch();
            public List<KeyValuePair<long, SYNCPROC>> Syncs = new List<KeyValuePair<long, SYNCPROC>>();
            public List<DSPPROC> Dsps = new List<DSPPROC>();
            public Action<float[], int> Encoder;

            public long Length { get { return Samples.LongLength * 4; } }

            /// <summary>Bytes; while playing, the clock at the stream's rate, up to the end.</summary>
            public long CurrentPosition
            {
                get
                {
                    if (!Playing)
                        return Position;
                    long frames = (long)(Clock.Elapsed.TotalSeconds * Info.freq);
                    return Math.Min(Position + frames * Info.chans * 4, Length);
                }
            }

            public void Seek(long position)
            {
                Position = Math.Max(0, Math.Min(position - position % (Info.chans * 4), Length));
                Clock.Restart();
            }

            /// <summary>Fires the syncs that the position passed, then stops or wraps at the end.</summary>
            public void Tick()
            {
                long position = CurrentPosition;
                foreach (var sync in Syncs.ToArray())
                {
                    if (LastTickPosition < sync.Key && sync.Key <= position)
                        sync.Value(Handle, Handle, 0, IntPtr.Zero);
                }
                if (Playing && CurrentPosition >= Length)
                {
                    if ((Info.flags & BASSFlag.BASS_SAMPLE_LOOP) != 0)
                    {
                        Seek(0);
                    }
                    else
                    {
                        Position = Length;
                        Playing = false;
                    }
                }
                LastTickPosition = CurrentPosition;
            }
        }

        internal static Channel Get(int handle)
        {
            Channel channel;
            _channels.TryGetValue(handle, out channel);
            return channel;
        }

        /// <summary>
        /// Unlike BASS, which opens the given device at the given rate, this stub ignores freq and
        /// win and plays nothing.
        /// </summary>
        public static bool BASS_Init(int device, int freq, BASSInit flags, IntPtr win)
        {
            lock (_lock)
            {
                if (device >= _devices.Length || _timer != null)
                    return false;
                _timer = new Timer(delegate
                {
                    lock (_lock)
                    {
                        foreach (Channel channel in new List<Channel>(_channels.Values))
                        {
                            if (channel.Playing)
                                channel.Tick();
                        }
                    }
                }, null, 10, 10);
                return true;
            }
        }

        public static bool BASS_Free()
        {
            lock (_lock)
            {
                if (_timer == null)
                    return false;
                _timer.Dispose();
                _timer = null;
                foreach (int handle in new List<int>(_channels.Keys))
                {
                    if ((_channels[handle].Info.flags & BASSFlag.BASS_STREAM_DECODE) == 0)
                        _channels.Remove(handle);
                }
                return true;
            }
        }

        public static bool BASS_GetDeviceInfo(int device, BASS_DEVICEINFO info)
        {
            if (device < 0 || device >= _devices.Length)
                return false;
            // The list is fixed in this stub; BASS reports the system's real output devices.
            info.name = _devices[device];
            return true;
        }

        /// <summary>
        /// Any option sets the stream volume here, while BASS applies newvalue only to the option
        /// named.
        /// </summary>
        public static bool BASS_SetConfig(BASSConfig option, int newvalue)
        {
            GlobalStreamVolume = newvalue;
            return true;
        }

        /// <summary>0 when the file cannot be decoded, or a playing stream is asked for before BASS_Init.</summary>
        public static int BASS_StreamCreateFile(string file, long offset, long length, BASSFlag flags)
        {
            // This stub ignores offset and length and reads the whole file, while BASS starts at
            // offset and reads length bytes. Samples here are always 32-bit float, whereas BASS
            // gives 16-bit samples unless BASS_SAMPLE_FLOAT is set, so byte lengths and positions
            // differ from those of BASS.
            if ((flags & BASSFlag.BASS_STREAM_DECODE) == 0 && _timer == null)
                return 0;

            var info = new BASS_CHANNELINFO { flags = flags, filename = file };
            var samples = new List<float>();
            try
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                var buffer = new float[16384];
                int read;
                if (ext == ".mp3")
                {
                    using (var reader = new NLayer.MpegFile(file))
                    {
                        info.freq = reader.SampleRate;
                        info.chans = reader.Channels;
                        while ((read = reader.ReadSamples(buffer, 0, buffer.Length)) > 0)
                            samples.AddRange(new ArraySegment<float>(buffer, 0, read));
                    }
                }
                else if (ext == ".ogg")
                {
                    using (var reader = new NVorbis.VorbisReader(file))
                    {
                        info.freq = reader.SampleRate;
                        info.chans = reader.Channels;
                        while ((read = reader.ReadSamples(buffer, 0, buffer.Length)) > 0)
                            samples.AddRange(new ArraySegment<float>(buffer, 0, read));
                    }
                }
                else
                {
                    using (var reader = new WaveFileReader(file))
                    {
                        info.freq = reader.WaveFormat.SampleRate;
                        info.chans = reader.WaveFormat.Channels;
                        info.origres = reader.WaveFormat.BitsPerSample;
                        // WAVE_FORMAT_EXTENSIBLE: decoded by its sub-format, whose tag leads the GUID in the extra data.
                        WaveFormat format = reader.WaveFormat;
                        if (format.Encoding == WaveFormatEncoding.Extensible)
                            format = WaveFormat.CreateCustomFormat((WaveFormatEncoding)BitConverter.ToUInt16(((WaveFormatExtraData)format).ExtraData, 6),
                                format.SampleRate, format.Channels, format.AverageBytesPerSecond, format.BlockAlign, format.BitsPerSample);
                        ISampleProvider provider = new RawSourceWaveStream(reader, format).ToSampleProvider();
                        // The reader takes whole frames only.
                        while ((read = provider.Read(buffer, 0, buffer.Length - buffer.Length % info.chans)) > 0)
                            samples.AddRange(new ArraySegment<float>(buffer, 0, read));
                    }
                }
            }
            catch (Exception)
            {
                return 0;
            }
            if (info.chans <= 0 || info.freq <= 0)
                return 0;

            lock (_lock)
            {
                var channel = new Channel { Handle = _nextHandle++, Samples = samples.ToArray(), Info = info };
                _channels.Add(channel.Handle, channel);
                return channel.Handle;
            }
        }

        public static bool BASS_StreamFree(int handle)
        {
            lock (_lock)
            {
                return _channels.Remove(handle);
            }
        }

        public static BASS_CHANNELINFO BASS_ChannelGetInfo(int handle)
        {
            lock (_lock)
            {
                Channel channel = Get(handle);
                return channel == null ? null : channel.Info;
            }
        }

        public static long BASS_ChannelGetLength(int handle)
        {
            lock (_lock)
            {
                Channel channel = Get(handle);
                return channel == null ? -1 : channel.Length;
            }
        }

        public static long BASS_ChannelGetPosition(int handle)
        {
            lock (_lock)
            {
                Channel channel = Get(handle);
                return channel == null ? -1 : channel.CurrentPosition;
            }
        }

        public static bool BASS_ChannelSetPosition(int handle, long pos)
        {
            lock (_lock)
            {
                Channel channel = Get(handle);
                if (channel == null || pos < 0 || pos > channel.Length)
                    return false;
                channel.Seek(pos);
                return true;
            }
        }

        public static bool BASS_ChannelPlay(int handle, bool restart)
        {
            lock (_lock)
            {
                Channel channel = Get(handle);
                if (channel == null || (channel.Info.flags & BASSFlag.BASS_STREAM_DECODE) != 0)
                    return false;
                channel.Seek(restart ? 0 : channel.CurrentPosition);
                channel.Playing = true;
                return true;
            }
        }

        public static bool BASS_ChannelStop(int handle)
        {
            lock (_lock)
            {
                Channel channel = Get(handle);
                if (channel == null)
                    return false;
                channel.Position = channel.CurrentPosition;
                channel.Playing = false;
                return true;
            }
        }

        public static BASSActive BASS_ChannelIsActive(int handle)
        {
            lock (_lock)
            {
                Channel channel = Get(handle);
                return channel != null && channel.Playing ? BASSActive.BASS_ACTIVE_PLAYING : BASSActive.BASS_ACTIVE_STOPPED;
            }
        }

        /// <summary>Sets the flags in mask to those in flags, and returns the channel's flags.</summary>
        public static BASSFlag BASS_ChannelFlags(int handle, BASSFlag flags, BASSFlag mask)
        {
            lock (_lock)
            {
                Channel channel = Get(handle);
                if (channel == null)
                    return (BASSFlag)(-1);
                channel.Info.flags = (channel.Info.flags & ~mask) | (flags & mask);
                return channel.Info.flags;
            }
        }

        /// <summary>A position sync, fired from the timer thread when playback passes param (bytes).</summary>
        public static int BASS_ChannelSetSync(int handle, BASSSync type, long param, SYNCPROC proc, IntPtr user)
        {
            lock (_lock)
            {
                Channel channel = Get(handle);
                if (channel == null)
                    return 0;
                // BASS returns a sync handle and passes it, with the user value, to the callback.
                // This stub returns a count, ignores type and user, and calls back with the
                // channel handle and a zero user.
                channel.Syncs.Add(new KeyValuePair<long, SYNCPROC>(param, proc));
                return channel.Syncs.Count;
            }
        }

        public static int BASS_ChannelSetDSP(int handle, DSPPROC proc, IntPtr user, int priority)
        {
            lock (_lock)
            {
                Channel channel = Get(handle);
                if (channel == null)
                    return 0;
                // This stub ignores priority and user: DSPs run in the order added and each gets a
                // zero user. The return value is a count, not a DSP handle as in BASS.
                channel.Dsps.Add(proc);
                return channel.Dsps.Count;
            }
        }

        /// <summary>
        /// Reads up to length bytes of float samples from a decoding stream, through its DSPs and on
        /// to its encoder. Returns the bytes read, or -1 at the end.
        /// </summary>
        public static int BASS_ChannelGetData(int handle, float[] buffer, int length)
        {
            lock (_lock)
            {
                Channel channel = Get(handle);
                // A channel that is not decoding gives -1 here, where BASS returns recent data
                // from its playback buffer. length is taken as a plain byte count, with none of
                // the BASS_DATA flags that BASS reads from it.
                if (channel == null || (channel.Info.flags & BASSFlag.BASS_STREAM_DECODE) == 0)
                    return -1;
                int frameBytes = channel.Info.chans * 4;
                long bytes = Math.Min(Math.Min(length, buffer.Length * 4L), channel.Length - channel.Position);
                int count = (int)(bytes - bytes % frameBytes) / 4;
                if (count <= 0)
                    return -1;
                Array.Copy(channel.Samples, channel.Position / 4, buffer, 0, count);
                channel.Position += count * 4L;

                GCHandle pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                try
                {
                    foreach (DSPPROC dsp in channel.Dsps)
                        dsp(handle, handle, pin.AddrOfPinnedObject(), count * 4, IntPtr.Zero);
                }
                finally
                {
                    pin.Free();
                }
                if (channel.Encoder != null)
                    channel.Encoder(buffer, count);
                return count * 4;
            }
        }
    }
}
