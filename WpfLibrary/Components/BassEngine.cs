/*
 * Wraps BASS for three jobs: playing one model's range with a live gain and envelope, decoding a
 * whole file to float samples, and bouncing a file through BassEnc to WAV or, through an ffmpeg
 * command line, to compressed formats. Play, Stop, PlayRangeEnd and SetCurrentSamplePosition all
 * use the one current stream kept in static fields: its handle, channel count, start sample and
 * GainDsp. GainDsp sits on both the playing and the bouncing stream, so what is heard and what is
 * written get the same gain, envelope and clipping. BASS callbacks and the bounce thread reach
 * listeners only through Post on the context that Initialize captured. Until Initialize runs, that
 * context is a plain SynchronizationContext, which runs posts on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Enc;
using WpfLibrary.Models;

namespace WpfLibrary.Components
{
    /// <summary>
    /// Playback, decoding and bouncing through BASS. Events are raised on the SynchronizationContext
    /// that was current when Initialize ran.
    /// </summary>
    public static class BassEngine
    {
        /// <summary>
        /// The order matters because Encode indexes its extension array by this enum's value: Wav
        /// maps to .wav and Mp4 to .m4a. A new member needs an extension at the same position.
        /// </summary>
        public enum EncodeFormat { Wav, Flac, Opus, Ogg, Aac, Mp4, Mp3 }

        public delegate void DecodeProgressHandler(int percent);
        public delegate void DecodeCompleteHandler(bool success);

        public static event EventHandler PlayStart;
        public static event EventHandler PlayEnd;
        public static event EventHandler PlayStop;
        public static event DecodeProgressHandler DecodeProgress;
        public static event DecodeCompleteHandler DecodeComplete;

        /// <summary>
        /// The filter and _validExts name the same three extensions, but IsValidFileExt checks only
        /// the array, so both must change together.
        /// </summary>
        public const string ValidSoundExtFilter = "Sound Files (*.wav;*.mp3;*.ogg)|*.wav;*.mp3;*.ogg";
        static readonly string[] _validExts = { ".wav", ".mp3", ".ogg" };

        static SynchronizationContext _context = new SynchronizationContext();
        static float _masterGain = 1.0f;
        static bool _isLoop = false;
        /// <summary>
        /// Holds the stream that Play created and that is not yet freed, or 0. PlayRangeEnd's
        /// posted delegate compares against it to drop the end of a stream that has already been
        /// replaced.
        /// </summary>
        static int _playingHandle = 0;
        /// <summary>
        /// The frame that looping jumps back to, and the frame that Play gives GainDsp to start
        /// from.
        /// </summary>
        static long _playStartSample = 0;
        static int _playChannels = 0;
        static GainDsp _playDsp;
        /// <summary>
        /// Kept in a static field so the delegate passed to BASS stays referenced for as long as
        /// any stream may fire the sync.
        /// </summary>
        static readonly SYNCPROC _endSync = PlayRangeEnd;
        /// <summary>
        /// Volatile because the bounce thread clears it while other threads read IsEncodeing.
        /// </summary>
        static volatile bool _isEncodeing = false;
        /// <summary>Counts bounces started or cancelled; a bounce whose number is no longer this one is cancelled.</summary>
        static int _encodeJob = 0;

        /// <summary>
        /// Multiplies samples by a gain and by the envelope point of their frame, then clips them to
        /// -1..1. Frame counts the frames it has processed from where the data starts.
        /// </summary>
        sealed class GainDsp
        {
            readonly Func<float> _gain;
            readonly Func<float[]> _envelope;
            /// <summary>
            /// Frames per envelope point; a value of 0 or less turns the envelope off.
            /// </summary>
            readonly double _compressRate;
            readonly int _channels;
            /// <summary>
            /// Public so SetCurrentSamplePosition can move it after a seek; otherwise the envelope
            /// would be indexed from the old position.
            /// </summary>
            public long Frame;
            /// <summary>
            /// Kept as a field so the delegate handed to BASS lives as long as this object does.
            /// </summary>
            public readonly DSPPROC Proc;

            public GainDsp(Func<float> gain, Func<float[]> envelope, double compressRate, int channels, long frame)
            {
                _gain = gain;
                _envelope = envelope;
                _compressRate = compressRate;
                _channels = channels;
                Frame = frame;
                Proc = Process;
            }

            void Process(int handle, int channel, IntPtr buffer, int length, IntPtr user)
            {
                // The streams are created with BASS_SAMPLE_FLOAT, so the byte length divided by 4
                // is the sample count. The data is copied out, scaled and copied back in place.
                var data = new float[length / 4];
                Marshal.Copy(buffer, data, 0, data.Length);
                // Gain and envelope are fetched once per buffer, so a change made during playback
                // is heard from the next buffer on.
                float gain = _gain();
                float[] envelope = _envelope();
                for (int i = 0; i < data.Length; i++)
                {
                    // Samples are interleaved, so i / channels is the frame within this buffer;
                    // with stereo, samples 0 and 1 share frame Frame.
                    long frame = Frame + i / _channels;
                    float point = 1.0f;
                    if (envelope != null && envelope.Length > 0 && _compressRate > 0)
                        point = envelope[(int)Math.Min(frame / _compressRate, envelope.Length - 1)];
                    // Clipping comes after gain and envelope, so a gain that pushes the peak past
                    // 1 flattens the top instead of going beyond full scale.
                    data[i] = Math.Max(-1.0f, Math.Min(1.0f, data[i] * gain * point));
                }
                // Advances by whole frames so the next buffer continues the envelope where this
                // one stopped.
                Frame += data.Length / _channels;
                Marshal.Copy(data, 0, buffer, data.Length);
            }
        }

        /// <summary>
        /// Makes sure the static set-up has run and the master gain is applied to BASS.
        /// </summary>
        public static void Resist()
        {
            // Assigning through the property, not the field, is what sends the value to BASS.
            MasterGain = _masterGain;
        }

        /// <summary>
        /// The global stream volume, 0 to 1.
        /// </summary>
        public static float MasterGain
        {
            get { return _masterGain; }
            set
            {
                _masterGain = value;
                // BASS takes stream volume as 0 to 10000, so 0.5 becomes 5000; the cast truncates.
                Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_GVOL_STREAM, (int)(value * 10000));
            }
        }

        public static bool IsLoop
        {
            get { return _isLoop; }
        }

        public static bool IsEncodeing
        {
            get { return _isEncodeing; }
        }

        public static bool IsValidFileExt(string filename)
        {
            // A name with no extension gives an empty string and so is never valid; the comparison
            // ignores case.
            return Array.IndexOf(_validExts, Path.GetExtension(filename).ToLowerInvariant()) != -1;
        }

        /// <summary>
        /// A non-zero handle is a playing stream, which loops or not from now on.
        /// </summary>
        public static void SetLoop(bool loop, int handle)
        {
            _isLoop = loop;
            if (handle != 0)
                Bass.BASS_ChannelFlags(handle, loop ? BASSFlag.BASS_SAMPLE_LOOP : BASSFlag.BASS_DEFAULT, BASSFlag.BASS_SAMPLE_LOOP);
        }

        /// <summary>
        /// "Default" first, then BASS's devices from device 0, so list index i is device i - 1.
        /// </summary>
        public static List<string> GetDeviceList()
        {
            var list = new List<string> { "Default" };
            var info = new BASS_DEVICEINFO();
            // BASS_GetDeviceInfo returns false past the last device, which ends the loop; the same
            // info object is refilled each time.
            for (int device = 0; Bass.BASS_GetDeviceInfo(device, info); device++)
            {
                list.Add(info.name);
            }
            return list;
        }

        public static bool Initialize(int device, int frequency)
        {
            // Captured before anything else, so every later Post reaches the caller's thread. With
            // no current context, events arrive on the thread pool.
            _context = SynchronizationContext.Current ?? new SynchronizationContext();
            bool result = Bass.BASS_Init(device, frequency, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero);
            MasterGain = _masterGain;
            return result;
        }

        public static void Free()
        {
            // Stop runs first, so the playing stream is freed and PlayStop is raised before BASS
            // itself is freed.
            Stop();
            Bass.BASS_Free();
        }

        /// <summary>
        /// Plays the model's range [PlayStartSample, PlayEndSample) with its gain and envelope, after
        /// stopping what plays. Returns the stream handle, or 0 when the file cannot be played.
        /// </summary>
        public static int Play(SourceDataModel model)
        {
            // Stop raises PlayStop every time, so listeners see PlayStop before each PlayStart.
            Stop();
            // BASS_SAMPLE_FLOAT gives the DSP float data. GainDsp relies on it, and so does every
            // conversion here that counts 4 bytes per sample.
            int handle = Bass.BASS_StreamCreateFile(model.Filename, 0, 0, BASSFlag.BASS_SAMPLE_FLOAT | (_isLoop ? BASSFlag.BASS_SAMPLE_LOOP : BASSFlag.BASS_DEFAULT));
            if (handle == 0)
                return 0;

            _playChannels = Bass.BASS_ChannelGetInfo(handle).chans;
            _playStartSample = model.PlayStartSample;
            // The lambdas read the model at each buffer, so gain and envelope edits are heard
            // live. Compress rate and channel count are fixed at this point.
            _playDsp = new GainDsp(() => model.GainRatio, () => model.EnvelopeData, model.CompressRate, _playChannels, _playStartSample);
            // Set before SetCurrentSamplePosition, which updates Frame only for the playing
            // handle.
            _playingHandle = handle;
            SetCurrentSamplePosition(handle, _playStartSample, _playChannels);
            Bass.BASS_ChannelSetDSP(handle, _playDsp.Proc, IntPtr.Zero, 0);
            // The end sync fires at a byte position: end frame × channels × 4. For example, stereo
            // frame 44100 is byte 352800.
            Bass.BASS_ChannelSetSync(handle, BASSSync.BASS_SYNC_POS, model.PlayEndSample * _playChannels * 4, _endSync, IntPtr.Zero);
            Bass.BASS_ChannelPlay(handle, false);

            // PlayStart is raised directly on the calling thread, unlike PlayEnd, which is posted.
            if (PlayStart != null)
                PlayStart(null, EventArgs.Empty);
            return handle;
        }

        /// <summary>
        /// At the range's end: back to its start when the stream loops, else stop and post PlayEnd.
        /// </summary>
        static void PlayRangeEnd(int sync, int channel, int data, IntPtr user)
        {
            // Runs on a BASS thread. The flags are read live, so a SetLoop during playback decides
            // whether this pass loops.
            if ((Bass.BASS_ChannelFlags(channel, 0, 0) & BASSFlag.BASS_SAMPLE_LOOP) != 0)
            {
                // Jumps back to the range start and resets GainDsp's frame, so the envelope
                // restarts together with the audio.
                SetCurrentSamplePosition(channel, _playStartSample, _playChannels);
                return;
            }

            Bass.BASS_ChannelStop(channel);
            // Freeing the stream and raising PlayEnd happen on the captured context. The handle
            // check skips a stream that Stop or a newer Play has already replaced.
            _context.Post(delegate
            {
                if (channel != _playingHandle)
                    return;
                Bass.BASS_StreamFree(channel);
                _playingHandle = 0;
                if (PlayEnd != null)
                    PlayEnd(null, EventArgs.Empty);
            }, null);
        }

        /// <summary>
        /// Stops and frees the playing stream, and raises PlayStop at once.
        /// </summary>
        public static void Stop()
        {
            if (_playingHandle != 0)
            {
                // Setting the field to 0 makes any PlayRangeEnd delegate already posted for this
                // stream return without raising PlayEnd.
                Bass.BASS_StreamFree(_playingHandle);
                _playingHandle = 0;
            }
            // Raised even when nothing was playing, and on the caller's thread.
            if (PlayStop != null)
                PlayStop(null, EventArgs.Empty);
        }

        public static long GetCurrentSamplePosition(int handle, int channels)
        {
            // Converts a byte position to frames as bytes / (channels × 4); for example, byte
            // 352800 of stereo float is frame 44100.
            return Bass.BASS_ChannelGetPosition(handle) / (channels * 4);
        }

        public static void SetCurrentSamplePosition(int handle, long sample, int channels)
        {
            // GainDsp's frame follows only when the seek succeeds and the handle is the playing
            // one; other handles are just moved.
            if (Bass.BASS_ChannelSetPosition(handle, sample * channels * 4) && handle == _playingHandle)
                _playDsp.Frame = sample;
        }

        public static bool IsStopped(int handle)
        {
            return Bass.BASS_ChannelIsActive(handle) == BASSActive.BASS_ACTIVE_STOPPED;
        }

        /// <summary>
        /// A whole file's interleaved float samples, or null when it cannot be decoded. bit is the
        /// file's own sample size, 0 for compressed formats.
        /// </summary>
        public static float[] GetSampleData(string filename, out int rate, out int channels, out int bit)
        {
            // All outputs start at 0, so a failed open leaves them zero.
            rate = channels = bit = 0;
            int handle = Bass.BASS_StreamCreateFile(filename, 0, 0, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_SAMPLE_FLOAT);
            if (handle == 0)
                return null;

            BASS_CHANNELINFO info = Bass.BASS_ChannelGetInfo(handle);
            rate = info.freq;
            channels = info.chans;
            bit = info.origres;
            // The byte length divided by 4 is the float count; the array is sized once and then
            // filled buffer by buffer.
            var samples = new float[Bass.BASS_ChannelGetLength(handle) / 4];
            var buffer = new float[65536];
            int read, offset = 0;
            // Each call returns at most 65536 floats; a return of 0 or -1 ends the loop.
            while ((read = Bass.BASS_ChannelGetData(handle, buffer, buffer.Length * 4)) > 0)
            {
                Array.Copy(buffer, 0, samples, offset, read / 4);
                offset += read / 4;
            }
            Bass.BASS_StreamFree(handle);
            return samples;
        }

        /// <summary>
        /// Bounces one file to outputDirectory on a background thread, with the gain and envelope
        /// applied. Posts DecodeProgress as it goes and DecodeComplete at the end, unless cancelled.
        /// </summary>
        public static void Encode(EncodeFormat format, int bitrate, string filename, string outputDirectory, float gainRatio, float[] envelopeData, double compressRate, bool overwrite)
        {
            string[] exts = { ".wav", ".flac", ".opus", ".ogg", ".aac", ".m4a", ".mp3" };
            string name = Path.GetFileNameWithoutExtension(filename);
            // Example: song.wav bounced as Mp4 gives song.m4a. If that exists and overwrite is
            // off, it becomes song_1.m4a, then song_2.m4a, up to the first free name.
            string output = Path.Combine(outputDirectory, name + exts[(int)format]);
            for (int i = 1; !overwrite && File.Exists(output); i++)
            {
                output = Path.Combine(outputDirectory, name + "_" + i + exts[(int)format]);
            }

            // Taking a new number also cancels any bounce still running, because that bounce's
            // number no longer matches.
            int job = Interlocked.Increment(ref _encodeJob);
            Func<bool> cancelled = () => job != _encodeJob;
            _isEncodeing = true;
            var thread = new Thread(() =>
            {
                bool success = EncodeFile(format, bitrate, filename, output, gainRatio, envelopeData, compressRate, cancelled);
                // A cancelled or failed bounce removes its partial file. This runs on the bounce
                // thread after the encoder has stopped.
                if ((cancelled() || !success) && File.Exists(output))
                    File.Delete(output);
                // A cancelled job leaves _isEncodeing and DecodeComplete to the newer job or to
                // CancelEncode, so it cannot clear a newer job's flag.
                if (cancelled())
                    return;
                _isEncodeing = false;
                _context.Post(delegate
                {
                    if (DecodeComplete != null)
                        DecodeComplete(success);
                }, null);
            });
            // As a background thread, it does not keep the process alive when the program exits.
            thread.IsBackground = true;
            thread.Start();
        }

        static bool EncodeFile(EncodeFormat format, int bitrate, string filename, string output, float gainRatio, float[] envelopeData, double compressRate, Func<bool> cancelled)
        {
            int handle = Bass.BASS_StreamCreateFile(filename, 0, 0, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_SAMPLE_FLOAT);
            if (handle == 0)
                return false;

            bool success = false;
            try
            {
                BASS_CHANNELINFO info = Bass.BASS_ChannelGetInfo(handle);
                // Frame starts at 0 because the bounce reads the file from its start; gain and
                // envelope are fixed values here.
                var dsp = new GainDsp(() => gainRatio, () => envelopeData, compressRate, info.chans, 0);
                Bass.BASS_ChannelSetDSP(handle, dsp.Proc, IntPtr.Zero, 0);

                int encoder;
                if (format == EncodeFormat.Wav)
                {
                    // Float data is written as PCM at the source's own sample size: 8 or 24 bits
                    // when the source used them, otherwise 16. The 16-bit case includes compressed
                    // sources, whose origres is 0.
                    BASSEncode bits = info.origres == 8 ? BASSEncode.BASS_ENCODE_FP_8BIT : info.origres == 24 ? BASSEncode.BASS_ENCODE_FP_24BIT : BASSEncode.BASS_ENCODE_FP_16BIT;
                    encoder = BassEnc.BASS_Encode_Start(handle, output, BASSEncode.BASS_ENCODE_PCM | bits, null, IntPtr.Zero);
                }
                else
                {
                    // Other formats go through ffmpeg. BassEnc starts the command line and feeds
                    // the stream to it, and "-f wav -i -" makes ffmpeg read WAV from standard
                    // input.
                    encoder = BassEnc.BASS_Encode_Start(handle, GetFFmpegCommandLine(format, bitrate, output), BASSEncode.BASS_ENCODE_DEFAULT, null, IntPtr.Zero);
                }
                // With no encoder there is no output; the finally block still frees the stream.
                if (encoder == 0)
                    return false;

                long length = Bass.BASS_ChannelGetLength(handle);
                long done = 0;
                int percent = -1;
                var buffer = new float[65536];
                int read;
                // Pulling data drives both the DSP and the encoder. Checking cancelled before each
                // read stops the bounce within one buffer.
                while (!cancelled() && (read = Bass.BASS_ChannelGetData(handle, buffer, buffer.Length * 4)) > 0)
                {
                    done += read;
                    // Example: 262144 bytes done of 1000000 gives 26. Only changes are posted, so
                    // there are at most 101 progress posts.
                    int now = (int)(done * 100 / length);
                    if (now != percent)
                    {
                        percent = now;
                        // now is declared inside the loop, so each posted delegate keeps its own
                        // percent.
                        _context.Post(delegate
                        {
                            if (DecodeProgress != null)
                                DecodeProgress(now);
                        }, null);
                    }
                }
                // Stopping the encoder finishes the file. A cancel that arrives during the last
                // read still counts as failure.
                success = BassEnc.BASS_Encode_Stop(handle) && !cancelled();
            }
            catch (IOException)
            {
                // The encoder is stopped so the output is closed before Encode deletes it.
                BassEnc.BASS_Encode_Stop(handle);
            }
            finally
            {
                Bass.BASS_StreamFree(handle);
            }
            return success;
        }

        /// <summary>
        /// ffmpeg from PATH, or on Windows beside the program, reading WAV from standard input.
        /// </summary>
        static string GetFFmpegCommandLine(EncodeFormat format, int bitrate, string output)
        {
            string ffmpeg = "ffmpeg";
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                string beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
                // A path beside the program is quoted in case it has spaces; otherwise the bare
                // name is left for the system to find on PATH.
                ffmpeg = File.Exists(beside) ? "\"" + beside + "\"" : "ffmpeg.exe";
            }
            string codec;
            switch (format)
            {
                // Flac and Opus get no -b:a, so bitrate is ignored for them; any format not listed
                // gets MP3.
                case EncodeFormat.Flac: codec = "-c:a flac"; break;
                case EncodeFormat.Opus: codec = "-c:a libopus"; break;
                case EncodeFormat.Ogg: codec = "-c:a libvorbis -b:a " + bitrate + "k"; break;
                // Aac writes raw ADTS for .aac; Mp4 uses the same codec in an MP4 container for
                // .m4a.
                case EncodeFormat.Aac: codec = "-c:a aac -b:a " + bitrate + "k -f adts"; break;
                case EncodeFormat.Mp4: codec = "-c:a aac -b:a " + bitrate + "k -f mp4"; break;
                default: codec = "-c:a libmp3lame -b:a " + bitrate + "k"; break;
            }
            // -y lets ffmpeg overwrite because Encode has already chosen the name; the output path
            // is quoted in case it has spaces.
            return ffmpeg + " -hide_banner -loglevel error -y -f wav -i - " + codec + " \"" + output + "\"";
        }

        /// <summary>
        /// Stops the running bounce and removes its unfinished output. No DecodeComplete follows.
        /// </summary>
        public static void CancelEncode()
        {
            // The running thread sees its number change, deletes its output and returns without
            // DecodeComplete. The flag is cleared here because that thread will not clear it.
            Interlocked.Increment(ref _encodeJob);
            _isEncodeing = false;
        }
    }
}
