/*
 * Holds one sound file's state for the list: facts read from the file, the drawn wave, and the
 * user's gain, play range and envelope. Each change raises PropertyChanged for every property
 * derived from it. Read takes the facts from a binary cache named after the file's full path, or
 * decodes every sample through BassEngine. It then draws the wave into a pixel buffer of
 * WaveControl's size and fits the play range to the length. Decode computes each column's min and
 * max, the peak and a gated RMS, and writes them to the cache. BassEngine reads GainRatio and
 * EnvelopeData for each buffer it plays, so edits here are heard at once.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using WpfLibrary.Components;
using WpfLibrary.UserControls;

namespace WpfLibrary.Models
{
    /// <summary>
    /// One sound file of the list: what reading it found, and its gain, play range and envelope.
    /// </summary>
    public class SourceDataModel : INotifyPropertyChanged
    {
        public static class Config
        {
            public static bool UseCache = true;
            /// <summary>Linear; RMS blocks quieter than this are left out.</summary>
            public static float SilenceLevel = 0.1f;
            /// <summary>
            /// Reading the cache is off while this is empty; writing needs the directory to exist.
            /// </summary>
            public static string CacheDirectory = string.Empty;
        }

        /// <summary>
        /// Written into every drawn pixel of the wave buffer; pixels left at 0 stay transparent.
        /// </summary>
        const int WaveColor = unchecked((int)0xFF3A6EA5);

        public event PropertyChangedEventHandler PropertyChanged;

        readonly string _filename;
        bool _isRead = false;
        bool _isError = false;
        /// <summary>
        /// Together with _isRead, these start values make IsChangedOnDisk true before any read.
        /// </summary>
        long _readFileLength = -1;
        DateTime _readFileTime = DateTime.MinValue;
        int _rate = 0;
        int _channelCount = 0;
        int _bit = 0;
        long _sampleCount = 0;
        float _peak = 0;
        /// <summary>
        /// Negative infinity until a read, which keeps RMSColorBrush transparent.
        /// </summary>
        double _rms = double.NegativeInfinity;
        int[] _waveColorBuffer = null;
        float[] _envelopeData;
        float _gain = 0;
        long _playStartSample = 0;
        long _playEndSample = 0;
        bool _isPlaying = false;
        int _streamHandle = 0;
        long _currentPositionSample = 0;
        bool _isEdited = false;

        public SourceDataModel(string filename)
        {
            _filename = filename;
            // One point per wave column, all 1.0, so an untouched envelope leaves the sound
            // unchanged.
            _envelopeData = new float[WaveControl.Config.WaveWidth];
            for (int i = 0; i < _envelopeData.Length; i++)
                _envelopeData[i] = 1.0f;
        }

        void OnPropertyChanged(params string[] names)
        {
            // Copied to a local so a listener removed mid-call does not leave a null to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler == null)
                return;
            foreach (string name in names)
                handler(this, new PropertyChangedEventArgs(name));
        }

        public SourceDataModel Model { get { return this; } }
        public string Filename { get { return _filename; } }
        public string FilenameNoDirectory { get { return Path.GetFileName(_filename); } }

        /// <summary>True once reading has finished, whether or not the file could be read.</summary>
        public bool IsRead { get { return _isRead; } }
        public bool IsError { get { return _isError; } }
        public int Rate { get { return _rate; } }
        public int ChannelCount { get { return _channelCount; } }
        public int Bit { get { return _bit; } }
        public long SampleCount { get { return _sampleCount; } }
        /// <summary>
        /// In seconds; 0 before a read, while the rate is still 0.
        /// </summary>
        public double Length { get { return _rate == 0 ? 0 : (double)_sampleCount / _rate; } }
        /// <summary>The largest absolute sample.</summary>
        public float Peak { get { return _peak; } }
        /// <summary>In dB, over the blocks louder than Config.SilenceLevel.</summary>
        public double RMS { get { return _rms; } }
        public int[] WaveColorBuffer { get { return _waveColorBuffer; } }
        /// <summary>Frames per envelope point.</summary>
        public double CompressRate { get { return (double)_sampleCount / WaveControl.Config.WaveWidth; } }

        public float[] EnvelopeData
        {
            get { return _envelopeData; }
            set
            {
                _envelopeData = value;
                OnPropertyChanged("EnvelopeData");
            }
        }

        /// <summary>dB.</summary>
        public float Gain
        {
            get { return _gain; }
            set
            {
                _gain = value;
                // Every property computed from the gain is named, so bound text and brushes
                // refresh together.
                OnPropertyChanged("Gain", "GainRatio", "GainText", "RMSText", "GainTextBrush", "RMSColorBrush");
            }
        }

        /// <summary>
        /// Converts dB to a linear ratio: -6 dB is about 0.501, and +3 dB about 1.413.
        /// </summary>
        public float GainRatio { get { return (float)Utility.GetGain(_gain); } }

        public long PlayStartSample
        {
            get { return _playStartSample; }
            set
            {
                _playStartSample = value;
                OnPropertyChanged("PlayStartSample", "PlayStartText");
            }
        }

        public long PlayEndSample
        {
            get { return _playEndSample; }
            set
            {
                _playEndSample = value;
                OnPropertyChanged("PlayEndSample", "PlayEndText");
            }
        }

        public bool IsPlaying
        {
            get { return _isPlaying; }
            set
            {
                _isPlaying = value;
                OnPropertyChanged("IsPlaying", "Progress");
            }
        }

        public int StreamHandle
        {
            get { return _streamHandle; }
            set { _streamHandle = value; }
        }

        public long CurrentPositionSample
        {
            get { return _currentPositionSample; }
            set
            {
                _currentPositionSample = value;
                OnPropertyChanged("CurrentPositionSample", "Progress");
            }
        }

        /// <summary>0 to 1 while playing, for the play cursor.</summary>
        public double Progress
        {
            // Measured against the whole file, not the play range, and 0 when not playing.
            get { return _isPlaying && _sampleCount > 0 ? (double)_currentPositionSample / _sampleCount : 0; }
        }

        /// <summary>Gain, range or envelope changed since the list was loaded or saved.</summary>
        public bool IsEdited
        {
            get { return _isEdited; }
            set
            {
                _isEdited = value;
                OnPropertyChanged("IsEdited");
            }
        }

        public string LengthText { get { return _rate == 0 ? string.Empty : Utility.GetTimeText(Length); } }
        public string PlayStartText { get { return _rate == 0 ? string.Empty : Utility.GetTimeText((double)_playStartSample / _rate); } }
        public string PlayEndText { get { return _rate == 0 ? string.Empty : Utility.GetTimeText((double)_playEndSample / _rate); } }

        public string ChannelText
        {
            get
            {
                switch (_channelCount)
                {
                    case 0: return string.Empty;
                    case 1: return "Mono";
                    case 2: return "Stereo";
                    default: return _channelCount + " ch";
                }
            }
        }

        public string RMSText
        {
            // Shows loudness after gain: an RMS of -18 with a gain of +3 shows "-15.00 dB".
            get { return _rate == 0 ? string.Empty : (_rms + _gain).ToString("0.00", CultureInfo.InvariantCulture) + " dB"; }
        }

        public string GainText
        {
            // Only positive values get a sign added: 3 shows "+3.00 dB", and 0 shows "0.00 dB".
            get { return (_gain > 0 ? "+" : string.Empty) + _gain.ToString("0.00", CultureInfo.InvariantCulture) + " dB"; }
        }

        public Brush TextBrush
        {
            get { return !_isRead ? Brushes.Gray : _isError ? Brushes.Red : Brushes.Black; }
        }

        /// <summary>Red when the gain makes the peak clip.</summary>
        public Brush GainTextBrush
        {
            // Example: a peak of 0.8 at +3 dB gives 0.8 × 1.413 ≈ 1.13, which is above 1, so the
            // text is red.
            get { return _peak * GainRatio > 1.0f ? Brushes.Red : Brushes.Black; }
        }

        /// <summary>Stronger for louder rows: RMS + Gain from -40 dB (clear) to 0 dB.</summary>
        public Brush RMSColorBrush
        {
            get
            {
                // A silent file has an RMS of negative infinity and gets no colour.
                if (_rate == 0 || double.IsInfinity(_rms))
                    return Brushes.Transparent;
                // Example: an RMS of -20 with gain 0 gives (-20 + 40) / 40 = 0.5, an alpha of 80.
                // At 0 dB or louder the alpha caps at 160.
                double strength = Math.Max(0, Math.Min(1, (_rms + _gain + 40) / 40));
                return new SolidColorBrush(Color.FromArgb((byte)(strength * 160), 255, 140, 0));
            }
        }

        /// <summary>
        /// The envelope stroke: the points within penSize columns of x move by delta, within 0 to 1.
        /// </summary>
        public void ChangeEnvelope(int x, int penSize, float delta)
        {
            // The stroke is applied to a copy that is then swapped in whole. A DSP pass that
            // already fetched the old array never sees a half-done stroke, and the setter raises
            // the change.
            float[] envelope = (float[])_envelopeData.Clone();
            // Example: x 10 with a pen size of 2 moves points 8 to 12; the range is cut at both
            // ends of the array.
            for (int i = Math.Max(0, x - penSize); i <= Math.Min(envelope.Length - 1, x + penSize); i++)
            {
                envelope[i] = Math.Max(0.0f, Math.Min(1.0f, envelope[i] + delta));
            }
            EnvelopeData = envelope;
            IsEdited = true;
        }

        /// <summary>
        /// True when the file was never read, or its length or write time changed since.
        /// </summary>
        public bool IsChangedOnDisk
        {
            get
            {
                var info = new FileInfo(_filename);
                // Read stores the write time in UTC, so the comparison is made in UTC as well.
                return !_isRead || !info.Exists || info.Length != _readFileLength || info.LastWriteTimeUtc != _readFileTime;
            }
        }

        /// <summary>
        /// Reads the file, or its cache while the source's length, write time and the silence level
        /// match. Gain, range and envelope stay; the range is clipped to the new length.
        /// </summary>
        public void Read()
        {
            var info = new FileInfo(_filename);
            float[] columnMin = null, columnMax = null;
            // The cache is tried first and Decode runs only when it misses; a missing file tries
            // neither. A cache of the wrong width fills the fields before returning false, and
            // Decode then overwrites them.
            bool read = info.Exists && (ReadCache(info, out columnMin, out columnMax) || Decode(info, out columnMin, out columnMax));
            // On failure, the facts and wave from an earlier read stay in place, only marked as an
            // error.
            _isError = !read;
            if (read)
            {
                _readFileLength = info.Length;
                _readFileTime = info.LastWriteTimeUtc;
                DrawWave(columnMin, columnMax);
                // An end of 0 or less counts as unset and becomes the whole file, and an end past
                // a now shorter file is cut to its length. A start past the end then moves to the
                // end.
                if (_playEndSample <= 0 || _playEndSample > _sampleCount)
                    _playEndSample = _sampleCount;
                if (_playStartSample > _playEndSample)
                    _playStartSample = _playEndSample;
            }
            _isRead = true;
            // Raised once, after all fields are set, so bindings never read a half-updated model.
            OnPropertyChanged("Rate", "ChannelCount", "Bit", "SampleCount", "Length", "LengthText", "ChannelText", "RMS", "RMSText",
                "WaveColorBuffer", "PlayStartSample", "PlayStartText", "PlayEndSample", "PlayEndText", "TextBrush", "GainTextBrush", "RMSColorBrush");
        }

        bool Decode(FileInfo info, out float[] columnMin, out float[] columnMax)
        {
            int width = WaveControl.Config.WaveWidth;
            columnMin = new float[width];
            columnMax = new float[width];
            int rate, channels, bit;
            float[] samples = BassEngine.GetSampleData(_filename, out rate, out channels, out bit);
            if (samples == null)
                return false;

            _rate = rate;
            _channelCount = channels;
            _bit = bit;
            // Samples are interleaved, so frames = samples / channels.
            _sampleCount = samples.Length / channels;
            _peak = 0;
            for (int x = 0; x < width; x++)
            {
                // Column x covers frames [count·x/width, count·(x+1)/width): 1000 frames over 400
                // columns gives column 0 frames 0–1 and column 1 frames 2–4. Each column takes at
                // least one frame, so with fewer frames than columns, neighbouring columns repeat
                // a frame.
                long first = _sampleCount * x / width;
                long last = Math.Max(first + 1, _sampleCount * (x + 1) / width);
                for (long i = first * channels; i < Math.Min(last * channels, samples.Length); i++)
                {
                    // Min and max start at 0, so every column's span includes the centre line.
                    columnMin[x] = Math.Min(columnMin[x], samples[i]);
                    columnMax[x] = Math.Max(columnMax[x], samples[i]);
                }
                // The peak comes from the column extremes, which together cover every sample.
                _peak = Math.Max(_peak, Math.Max(columnMax[x], -columnMin[x]));
            }

            // Mean square of the blocks whose own RMS reaches the silence level; of all blocks
            // when none does.
            int blockSize = Math.Max(1, rate / 100) * channels;
            // Blocks are rate / 100 frames, or 10 ms: at 44100 Hz stereo that is 882 samples. The
            // last block may be shorter.
            double loudSum = 0, allSum = 0;
            long loudCount = 0;
            for (int start = 0; start < samples.Length; start += blockSize)
            {
                int end = Math.Min(samples.Length, start + blockSize);
                double sum = 0;
                for (int i = start; i < end; i++)
                    sum += (double)samples[i] * samples[i];
                allSum += sum;
                // The gate counts a block when its own RMS reaches the linear silence level; 0.1
                // is about -20 dBFS.
                if (Math.Sqrt(sum / (end - start)) >= Config.SilenceLevel)
                {
                    loudSum += sum;
                    loudCount += end - start;
                }
            }
            // 10·log10 of a mean square equals 20·log10 of the RMS. A file of pure zeros gives
            // log10(0), which is negative infinity.
            _rms = loudCount > 0 ? 10 * Math.Log10(loudSum / loudCount) : 10 * Math.Log10(allSum / Math.Max(1, samples.Length));

            // The cache is written only after a full decode, with the fields that ReadCache
            // checks.
            WriteCache(info, columnMin, columnMax);
            return true;
        }

        /// <summary>Column x shows the min..max of its frames, in one colour on transparent.</summary>
        void DrawWave(float[] columnMin, float[] columnMax)
        {
            int width = WaveControl.Config.WaveWidth, height = WaveControl.Config.WaveHeight;
            var buffer = new int[width * height];
            for (int x = 0; x < width; x++)
            {
                // Sample 1 maps to row 0 and -1 to the last row. At height 101, a max of 0.5 and a
                // min of -0.5 fill rows 25 to 75. Values past ±1 are held at the edge.
                int top = (int)Math.Floor((1 - Math.Min(1, columnMax[x])) * (height - 1) / 2);
                int bottom = (int)Math.Ceiling((1 - Math.Max(-1, columnMin[x])) * (height - 1) / 2);
                for (int y = top; y <= bottom; y++)
                    buffer[y * width + x] = WaveColor;
            }
            _waveColorBuffer = buffer;
        }

        string CachePath
        {
            get
            {
                using (MD5 md5 = MD5.Create())
                {
                    // The file is named by a hash of the full path, so relative and absolute
                    // spellings of one file share a cache. The 32 hex digits make a valid file
                    // name.
                    byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(_filename)));
                    return Path.Combine(Config.CacheDirectory, BitConverter.ToString(hash).Replace("-", string.Empty) + ".vch");
                }
            }
        }

        bool ReadCache(FileInfo info, out float[] columnMin, out float[] columnMax)
        {
            columnMin = columnMax = null;
            if (!Config.UseCache || string.IsNullOrEmpty(Config.CacheDirectory))
                return false;
            string cachePath = CachePath;
            if (!File.Exists(cachePath))
                return false;
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(cachePath)))
                {
                    // The header order must match WriteCache. The silence level is compared
                    // because RMS depends on it, so any change of size, write time or level means
                    // decoding again.
                    if (reader.ReadInt64() != info.Length || reader.ReadInt64() != info.LastWriteTimeUtc.Ticks || reader.ReadSingle() != Config.SilenceLevel)
                        return false;
                    _rate = reader.ReadInt32();
                    _channelCount = reader.ReadInt32();
                    _bit = reader.ReadInt32();
                    _sampleCount = reader.ReadInt64();
                    _peak = reader.ReadSingle();
                    _rms = reader.ReadDouble();
                    int width = reader.ReadInt32();
                    columnMin = new float[width];
                    columnMax = new float[width];
                    for (int x = 0; x < width; x++)
                    {
                        columnMin[x] = reader.ReadSingle();
                        columnMax[x] = reader.ReadSingle();
                    }
                    // A cache from another wave width is rejected after reading, which leaves
                    // Decode to redo the columns.
                    return width == WaveControl.Config.WaveWidth;
                }
            }
            catch (IOException)
            {
                // EndOfStreamException is an IOException, so a truncated cache also counts as a
                // miss.
                return false;
            }
        }

        void WriteCache(FileInfo info, float[] columnMin, float[] columnMax)
        {
            if (!Config.UseCache || !Directory.Exists(Config.CacheDirectory))
                return;
            try
            {
                // File.Create replaces any older cache of the same file.
                using (var writer = new BinaryWriter(File.Create(CachePath)))
                {
                    writer.Write(info.Length);
                    writer.Write(info.LastWriteTimeUtc.Ticks);
                    writer.Write(Config.SilenceLevel);
                    writer.Write(_rate);
                    writer.Write(_channelCount);
                    writer.Write(_bit);
                    writer.Write(_sampleCount);
                    writer.Write(_peak);
                    writer.Write(_rms);
                    writer.Write(columnMin.Length);
                    for (int x = 0; x < columnMin.Length; x++)
                    {
                        writer.Write(columnMin[x]);
                        writer.Write(columnMax[x]);
                    }
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
