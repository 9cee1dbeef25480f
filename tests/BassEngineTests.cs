/*
 * Tests the audio engine's playback, range looping and file encoding against WAV files written
 * into a per-test temporary folder. The constructor frees and reinitializes the static engine and
 * Dispose turns looping off and frees it again, so no stream, loop or device state carries into
 * the next test. ReadModel loads one file through a fresh view model and waits for its open event.
 * Encode turns the engine's background encode into a blocking call that returns the success flag
 * from DecodeComplete. Handlers added to the static engine events are removed in finally blocks,
 * so a failing test leaves no subscriber behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using WpfLibrary.Components;
using WpfLibrary.Models;
using WpfLibrary.ViewModels;
using Xunit;

namespace Volt.Tests
{
    public class BassEngineTests : IDisposable
    {
        readonly TestFolder _folder = new TestFolder();

        public BassEngineTests()
        {
            // Freeing first means Initialize always starts from an uninitialized engine, whatever
            // an earlier test left behind.
            BassEngine.Free();
            Assert.True(BassEngine.Initialize(-1, 44100));
        }

        public void Dispose()
        {
            // The loop test switches looping on and never off, so it is reset here before the
            // engine is freed.
            BassEngine.SetLoop(false, 0);
            BassEngine.Free();
            _folder.Dispose();
        }

        /// <summary>
        /// Adds one file and blocks until FileOpenComplete has fired once, then returns Models[0],
        /// so the view model must be empty on entry. Interlocked keeps the count atomic in case the
        /// event is raised from a worker thread.
        /// </summary>
        SourceDataModel ReadModel(SourceDataViewModel viewModel, string file)
        {
            int read = 0;
            viewModel.FileOpenComplete += sender => Interlocked.Increment(ref read);
            viewModel.AddSource(new[] { file });
            TestFolder.WaitFor(() => read == 1);
            return viewModel.Models[0];
        }

        [Fact]
        public void PlayAdvancesAndEndsAtRangeEnd()
        {
            var viewModel = new SourceDataViewModel();
            // Level(2, 10000, 0, 0.5f) gives 20000 interleaved samples, which is 10000 stereo
            // frames, so one second at 10000 Hz; the range 1000 to 3000 is therefore 200 ms of it.
            SourceDataModel model = ReadModel(viewModel, _folder.Wav("a.wav", 10000, 2, TestFolder.Level(2, 10000, 0, 0.5f)));
            viewModel.ChangeRange(model, 1000, 3000);
            int ended = 0;
            EventHandler onEnd = (s, e) => ended++;
            BassEngine.PlayEnd += onEnd;
            try
            {
                viewModel.Play(model);
                Assert.Same(model, viewModel.PlayingModel);
                Assert.True(model.IsPlaying);
                Thread.Sleep(100);
                long position = BassEngine.GetCurrentSamplePosition(model.StreamHandle, 2);
                // After about 100 ms at 10000 Hz playback from frame 1000 should be near 2000; the
                // bounds only require that it has moved past the range start and not past the
                // range end.
                Assert.InRange(position, 1100, 3000);
                // Seeking to 2800 leaves 200 frames, about 20 ms, before the range end, so PlayEnd
                // should fire well within the 2000 ms wait.
                BassEngine.SetCurrentSamplePosition(model.StreamHandle, 2800, 2);
                Assert.InRange(BassEngine.GetCurrentSamplePosition(model.StreamHandle, 2), 2800, 3000);
                TestFolder.WaitFor(() => ended == 1, 2000);
                Assert.True(BassEngine.IsStopped(model.StreamHandle));
            }
            finally
            {
                BassEngine.PlayEnd -= onEnd;
            }
        }

        [Fact]
        public void LoopWrapsToRangeStartAndStopRaisesPlayStop()
        {
            var viewModel = new SourceDataViewModel();
            // Mono this time, and the range 2000 to 3000 is 100 ms, so the 250 ms sleep outlasts
            // it and the stream would have ended without the loop.
            SourceDataModel model = ReadModel(viewModel, _folder.Wav("a.wav", 10000, 1, TestFolder.Level(1, 10000, 0, 0.5f)));
            viewModel.ChangeRange(model, 2000, 3000);
            viewModel.Play(model);
            BassEngine.SetLoop(true, model.StreamHandle);
            Thread.Sleep(250);
            Assert.False(BassEngine.IsStopped(model.StreamHandle));
            // The upper bound of 3500 allows for the position running a little past the range end
            // before it wraps back to 2000.
            Assert.InRange(BassEngine.GetCurrentSamplePosition(model.StreamHandle, 1), 2000, 3500);

            int handle = model.StreamHandle;
            bool stopped = false;
            EventHandler onStop = (s, e) => stopped = true;
            BassEngine.PlayStop += onStop;
            // The handler is removed right after Stop and only then is the flag checked, so
            // PlayStop must be raised before Stop returns.
            BassEngine.Stop();
            BassEngine.PlayStop -= onStop;
            Assert.True(stopped);
            Assert.True(BassEngine.IsStopped(handle));
        }

        /// <summary>
        /// Subscribes to DecodeComplete, starts the encode into the folder's "out" subfolder and
        /// polls for up to 30 s until the handler has set the result. The handler also asserts that
        /// IsEncodeing is already false by the time completion is reported.
        /// </summary>
        bool Encode(BassEngine.EncodeFormat format, string source, float gain, float[] envelope, double compressRate, bool overwrite)
        {
            bool? result = null;
            BassEngine.DecodeCompleteHandler onComplete = success =>
            {
                Assert.False(BassEngine.IsEncodeing);
                result = success;
            };
            BassEngine.DecodeComplete += onComplete;
            try
            {
                BassEngine.Encode(format, 128, source, _folder.Path + Path.DirectorySeparatorChar + "out", gain, envelope, compressRate, overwrite);
                TestFolder.WaitFor(() => result != null, 30000);
                return result.Value;
            }
            finally
            {
                BassEngine.DecodeComplete -= onComplete;
            }
        }

        [Fact]
        public void EncodeWavAppliesGainEnvelopeClipAndOverwriteRule()
        {
            Directory.CreateDirectory(_folder.File("out"));
            // A 24-bit mono source of 1000 samples at 0.5; with compressRate 500 each envelope
            // point covers 500 samples.
            string source = _folder.Wav("src.wav", 8000, 1, Enumerable.Repeat(0.5f, 1000).ToArray(), 24);
            var envelope = new[] { 1.0f, 0.25f };

            Assert.True(Encode(BassEngine.EncodeFormat.Wav, source, 2.5f, envelope, 500, true));
            int rate, channels, bit;
            float[] samples = BassEngine.GetSampleData(Path.Combine(_folder.File("out"), "src.wav"), out rate, out channels, out bit);
            Assert.Equal(new[] { 8000, 1, 24 }, new[] { rate, channels, bit });
            Assert.Equal(1000, samples.Length);
            // First half: 0.5 × 2.5 = 1.25, clipped to 1.0. Second half: 0.5 × 2.5 × 0.25 =
            // 0.3125. The header keeps the source's 8000 Hz, one channel and 24 bits.
            Assert.Equal(1.0f, samples[0], 3);
            Assert.Equal(1.0f, samples[499], 3);
            Assert.Equal(0.3125f, samples[500], 3);
            Assert.Equal(0.3125f, samples[999], 3);

            // With overwrite false and src.wav already present, the next two encodes get the
            // suffixes _1 and _2 instead of replacing it.
            Assert.True(Encode(BassEngine.EncodeFormat.Wav, source, 1.0f, envelope, 500, false));
            Assert.True(Encode(BassEngine.EncodeFormat.Wav, source, 1.0f, envelope, 500, false));
            Assert.Equal(new[] { "src.wav", "src_1.wav", "src_2.wav" }, Directory.GetFiles(_folder.File("out")).Select(Path.GetFileName).OrderBy(x => x));
        }

        [Fact]
        public void EncodeOggThroughFFmpegKeepsLength()
        {
            Directory.CreateDirectory(_folder.File("out"));
            string source = _folder.Wav("src.wav", 44100, 2, TestFolder.Level(2, 44100, 0, 0.3f));
            // One second of stereo 44100 Hz with a single envelope point of gain 1 spanning 44100
            // samples; after decoding the output must still hold exactly 44100 frames of two
            // interleaved samples.
            Assert.True(Encode(BassEngine.EncodeFormat.Ogg, source, 1.0f, new[] { 1.0f }, 44100, true));
            int rate, channels, bit;
            float[] samples = BassEngine.GetSampleData(Path.Combine(_folder.File("out"), "src.ogg"), out rate, out channels, out bit);
            // The bit depth is expected as 0 for the compressed output, unlike the WAV case.
            Assert.Equal(new[] { 44100, 2, 0 }, new[] { rate, channels, bit });
            Assert.Equal(44100 * 2, samples.Length);
        }

        [Fact]
        public void EncodeOfUnreadableSourceFailsWithoutOutput()
        {
            Directory.CreateDirectory(_folder.File("out"));
            File.WriteAllText(_folder.File("bad.wav"), "not a wav file");
            // A text file under a .wav name cannot be decoded; the encode must report false and
            // leave the output folder empty.
            Assert.False(Encode(BassEngine.EncodeFormat.Mp3, _folder.File("bad.wav"), 1.0f, new[] { 1.0f }, 1, true));
            Assert.Empty(Directory.GetFiles(_folder.File("out")));
        }

        [Fact]
        public void CancelEncodeLeavesNoFileAndNoComplete()
        {
            Directory.CreateDirectory(_folder.File("out"));
            // A 60-second stereo source makes the encode last long enough to cancel it partway
            // through.
            string source = _folder.Wav("long.wav", 44100, 2, TestFolder.Level(2, 44100 * 60, 0, 0.3f));
            bool completed = false;
            BassEngine.DecodeCompleteHandler onComplete = success => completed = true;
            BassEngine.DecodeComplete += onComplete;
            try
            {
                BassEngine.Encode(BassEngine.EncodeFormat.Mp3, 128, source, _folder.File("out"), 1.0f, new[] { 1.0f }, 1, true);
                // Encode returns while the work continues in the background, so IsEncodeing is
                // already true here.
                Assert.True(BassEngine.IsEncodeing);
                TestFolder.WaitFor(() => File.Exists(_folder.File("out/long.mp3")));
                BassEngine.CancelEncode();
                Assert.False(BassEngine.IsEncodeing);
                // Cancelling must delete the partly written file; the later sleep gives a late
                // DecodeComplete time to show up before the test checks that none was raised.
                TestFolder.WaitFor(() => !File.Exists(_folder.File("out/long.mp3")));
                Thread.Sleep(300);
                Assert.False(completed);
            }
            finally
            {
                BassEngine.DecodeComplete -= onComplete;
            }
        }
    }
}
