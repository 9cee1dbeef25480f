/*
 * Drives SourceDataViewModel through adding and reading files, list save and load, undo and redo,
 * gain tools, reloading, the analysis cache, sorting, playback and envelope editing. Each test
 * gets a new view model and temporary folder; every model raised by FileOpenComplete is appended
 * to _opened, and WaitOpened blocks until that running total reaches a count. Because the total
 * never resets, later waits in a test include the earlier opens. Dispose clears the static cache
 * directory and frees the engine so that neither affects the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using WpfLibrary.Components;
using WpfLibrary.Models;
using WpfLibrary.ViewModels;
using Xunit;

namespace Volt.Tests
{
    public class ViewModelTests : IDisposable
    {
        readonly TestFolder _folder = new TestFolder();
        readonly SourceDataViewModel _viewModel = new SourceDataViewModel();
        /// <summary>
        /// Running total of opened models across the whole test, locked because reads may finish on
        /// other threads.
        /// </summary>
        readonly List<SourceDataModel> _opened = new List<SourceDataModel>();

        public ViewModelTests()
        {
            _viewModel.FileOpenComplete += sender =>
            {
                lock (_opened)
                    _opened.Add(sender);
            };
        }

        public void Dispose()
        {
            SourceDataModel.Config.CacheDirectory = string.Empty;
            BassEngine.Free();
            _folder.Dispose();
        }

        void WaitOpened(int count)
        {
            TestFolder.WaitFor(() => { lock (_opened) return _opened.Count >= count; });
        }

        /// <summary>Three files: loud (-6 dB peak), quiet (-20 dB), and loud with a silent half.</summary>
        List<SourceDataModel> AddThree()
        {
            // The files are added in the order b, a, c and Models keeps that order. Each lasts one
            // second: 8000 stereo frames at 8000 Hz, 16000 mono frames at 16000 Hz, and 4000 loud
            // plus 4000 silent frames at 8000 Hz.
            _viewModel.AddSource(new[]
            {
                _folder.Wav("b.wav", 8000, 2, TestFolder.Level(2, 8000, 0, 0.5f)),
                _folder.Wav("a.wav", 16000, 1, TestFolder.Level(1, 16000, 0, 0.1f)),
                _folder.Wav("c.wav", 8000, 1, TestFolder.Level(1, 4000, 4000, 0.5f)),
            });
            WaitOpened(3);
            return _viewModel.Models.ToList();
        }

        [Fact]
        public void AddSourceReadsEachFileAndLeavesSilenceOutOfRms()
        {
            var counts = new List<int>();
            _viewModel.DecodingCountChanged += count => counts.Add(count);
            List<SourceDataModel> models = AddThree();

            // DecodingCountChanged must be raised exactly once, with 3; the sleep leaves time for
            // any further event to arrive before the list is compared.
            TestFolder.WaitFor(() => counts.Count > 0);
            Thread.Sleep(100);
            Assert.Equal(3, _opened.Count);
            Assert.Equal(new[] { 3 }, counts);
            Assert.Equal(new[] { 8000, 16000, 8000 }, models.Select(x => x.Rate));
            Assert.Equal(new[] { "Stereo", "Mono", "Mono" }, models.Select(x => x.ChannelText));
            Assert.Equal(new[] { "0:01.000", "0:01.000", "0:01.000" }, models.Select(x => x.LengthText));
            Assert.Equal(16, models[0].Bit);
            Assert.Equal(0.5f, models[0].Peak, 3);
            // A 0.5 level gives 20 × log10(0.5) = -6.02 dB. File c matches it although half of it
            // is silent, so its silent blocks are left out of the RMS.
            Assert.Equal("-6.02 dB", models[0].RMSText);
            Assert.Equal("-6.02 dB", models[2].RMSText);
            // With no range set, PlayEndSample defaults to the full length of 8000 frames.
            Assert.Equal(8000, models[2].PlayEndSample);
            Assert.True(_viewModel.IsEdited);

            // A quiet file below the silence level keeps all of its blocks.
            Assert.Equal(-20.0, models[1].RMS, 1);
        }

        [Fact]
        public void ExtensibleWavIsReadBySubFormat()
        {
            _viewModel.AddSource(new[] { _folder.Wav("x.wav", 48000, 1, TestFolder.Level(1, 4800, 0, 0.25f), 24, extensible: true) });
            WaitOpened(1);
            SourceDataModel model = _viewModel.Models[0];
            Assert.False(model.IsError);
            Assert.Equal(48000, model.Rate);
            Assert.Equal("Mono", model.ChannelText);
            Assert.Equal(24, model.Bit);
            Assert.Equal(0.25f, model.Peak, 4);
        }

        [Fact]
        public void UnreadableFileIsAnErrorRowAndDoesNotPlay()
        {
            File.WriteAllText(_folder.File("bad.wav"), "no sound");
            _viewModel.AddSource(new[] { _folder.File("bad.wav") });
            WaitOpened(1);
            SourceDataModel model = _viewModel.Models[0];
            Assert.True(model.IsRead);
            Assert.True(model.IsError);
            _viewModel.Play(model);
            Assert.Null(_viewModel.PlayingModel);
        }

        [Fact]
        public void SavedListLoadsBackWithOrderGainRangeAndEnvelope()
        {
            // SetGain sets an absolute gain, ChangeRange a sample range and ChangeEnvelope lowers
            // points around index 0; all three must survive a save and reload.
            List<SourceDataModel> models = AddThree();
            _viewModel.SetGain(new[] { models[1] }, -3.5f);
            _viewModel.ChangeRange(models[2], 100, 2000);
            models[0].ChangeEnvelope(0, 2, -0.25f);
            int editedChanges = 0;
            _viewModel.IsEditedChanged += (s, e) => editedChanges++;

            Assert.True(_viewModel.SaveList(_folder.File("list.vlist")));
            Assert.False(_viewModel.IsEdited);
            Assert.All(models, x => Assert.False(x.IsEdited));
            // Saving clears the edited flags on the view model and every model, and raises
            // IsEditedChanged exactly once.
            Assert.Equal(1, editedChanges);

            _viewModel.ClearModels();
            Assert.True(_viewModel.LoadList(_folder.File("list.vlist")));
            // Six, not three, because _opened still holds the three opens from AddThree.
            WaitOpened(6);
            List<SourceDataModel> loaded = _viewModel.Models.ToList();
            Assert.Equal(models.Select(x => x.Filename), loaded.Select(x => x.Filename));
            Assert.Equal(-3.5f, loaded[1].Gain);
            Assert.Equal(new long[] { 100, 2000 }, new[] { loaded[2].PlayStartSample, loaded[2].PlayEndSample });
            Assert.Equal(8000, loaded[0].PlayEndSample);
            Assert.Equal(models[0].EnvelopeData, loaded[0].EnvelopeData);
            Assert.False(_viewModel.IsEdited);
            Assert.All(loaded, x => Assert.False(x.IsEdited));

            // A list file that does not exist makes LoadList return false.
            Assert.False(_viewModel.LoadList(_folder.File("missing.vlist")));
        }

        [Fact]
        public void MissingSourceInListStaysAsUnreadableRow()
        {
            // A hand-written list naming a file that does not exist, using the element names
            // LoadList reads.
            File.WriteAllText(_folder.File("list.vlist"),
                "<VoltList><Source><Filename>" + _folder.File("gone.wav") + "</Filename><Gain>1.5</Gain><PlayStart>0</PlayStart><PlayEnd>0</PlayEnd><Envelope></Envelope></Source></VoltList>");
            Assert.True(_viewModel.LoadList(_folder.File("list.vlist")));
            WaitOpened(1);
            Assert.True(_viewModel.Models[0].IsError);
            Assert.Equal(1.5f, _viewModel.Models[0].Gain);
        }

        [Fact]
        public void UndoAndRedoGainChangeAndDelete()
        {
            List<SourceDataModel> models = AddThree();
            // Saving first sets a clean baseline, so undoing every edit must bring IsEdited back
            // to false.
            _viewModel.SaveList(_folder.File("list.vlist"));

            _viewModel.ChangeGain(new[] { models[0], models[1] }, 1.5f);
            Assert.Equal("+1.50 dB", models[0].GainText);
            Assert.True(models[0].IsEdited);
            _viewModel.DeleteModels(new[] { models[1] });
            Assert.Equal(2, _viewModel.Models.Count);

            // The first undo restores the deleted row and the second the gain, including the
            // models' edited flags; the two redos then replay them in the same order.
            _viewModel.Undo();
            Assert.Equal(models, _viewModel.Models);
            _viewModel.Undo();
            Assert.Equal("0.00 dB", models[0].GainText);
            Assert.False(models[0].IsEdited);
            Assert.False(_viewModel.IsEdited);

            _viewModel.Redo();
            Assert.Equal(1.5f, models[1].Gain);
            Assert.True(_viewModel.IsEdited);
            _viewModel.Redo();
            Assert.Equal(new[] { models[0], models[2] }, _viewModel.Models);

            _viewModel.Undo();
            // A new edit after an undo discards the redo history, so the following Redo does not
            // delete again and three rows remain.
            _viewModel.ResetGain(new[] { models[0] });
            _viewModel.Redo();
            Assert.Equal(3, _viewModel.Models.Count);
        }

        [Fact]
        public void MaxGainAndFlatRms()
        {
            List<SourceDataModel> models = AddThree();
            // Max gain raises each peak to 0 dB: a 0.5 peak needs +6.02 dB and 0.1 needs +20 dB.
            _viewModel.SetMaxGainAll();
            Assert.Equal(6.02f, models[0].Gain, 2);
            Assert.Equal(20.0f, models[1].Gain, 2);

            _viewModel.ResetGainAll();
            // With no reference model, FlatRMS sets each gain so that RMS + Gain equals the mean
            // RMS of all rows.
            _viewModel.FlatRMS();
            double mean = (models[0].RMS + models[1].RMS + models[2].RMS) / 3;
            Assert.All(models, x => Assert.Equal(mean, x.RMS + x.Gain, 3));

            _viewModel.ReferenceModel = models[1];
            // With a reference, every row matches the reference's RMS + Gain; the reference's own
            // gain is left at the value it got from the first flattening, mean - RMS.
            _viewModel.FlatRMS();
            Assert.All(models, x => Assert.Equal(models[1].RMS + models[1].Gain, x.RMS + x.Gain, 3));
            Assert.Equal(mean - models[1].RMS, models[1].Gain, 3);
        }

        [Fact]
        public void OutputListWritesNameTabGain()
        {
            List<SourceDataModel> models = AddThree();
            _viewModel.SetGain(new[] { models[2] }, -0.3f);
            _viewModel.OutputList(_folder.File("gain.txt"));
            // One line per row in list order: the name without its folder, a tab, and the gain
            // with a sign and two decimals.
            Assert.Equal(new[] { "b.wav\t0.00 dB", "a.wav\t0.00 dB", "c.wav\t-0.30 dB" }, File.ReadAllLines(_folder.File("gain.txt")));
        }

        [Fact]
        public void ReloadChangedOnlyRereadsTheChangedFile()
        {
            List<SourceDataModel> models = AddThree();
            // a.wav is rewritten with twice as many frames and its write time moved a minute
            // ahead, so only that file counts as changed.
            _folder.Wav("a.wav", 16000, 1, TestFolder.Level(1, 32000, 0, 0.1f));
            File.SetLastWriteTimeUtc(models[1].Filename, DateTime.UtcNow.AddMinutes(1));
            _viewModel.Reload(true);
            WaitOpened(4);
            Thread.Sleep(100);
            Assert.Equal(4, _opened.Count);
            // Only one more open, and it is the same model instance; SampleCount grows to 32000
            // while the play range keeps its old end of 16000.
            Assert.Same(models[1], _opened[3]);
            Assert.Equal(32000, models[1].SampleCount);
            Assert.Equal(16000, models[1].PlayEndSample);

            _viewModel.Reload(false);
            // Reload(false) rereads all three rows, taking the total from 4 to 7.
            WaitOpened(7);
        }

        [Fact]
        public void CacheIsUsedWhileLengthAndWriteTimeMatch()
        {
            // Read is called directly and synchronously here; the cache directory is reset in
            // Dispose.
            SourceDataModel.Config.CacheDirectory = _folder.Path;
            string file = _folder.Wav("a.wav", 8000, 1, TestFolder.Level(1, 8000, 0, 0.5f));
            // A fixed write time lets the rewritten file be given exactly the same timestamp as
            // the cached one.
            var time = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(file, time);
            var first = new SourceDataModel(file);
            first.Read();
            Assert.Single(Directory.GetFiles(_folder.Path, "*.vch"));

            // Same length and write time, other samples: the cache answers.
            _folder.Wav("a.wav", 8000, 1, TestFolder.Level(1, 8000, 0, 0.25f));
            File.SetLastWriteTimeUtc(file, time);
            var cached = new SourceDataModel(file);
            cached.Read();
            Assert.Equal(0.5f, cached.Peak, 3);

            // A different write time makes the cache entry stale, so the file is decoded again and
            // the new 0.25 peak is seen.
            File.SetLastWriteTimeUtc(file, time.AddSeconds(5));
            var decoded = new SourceDataModel(file);
            decoded.Read();
            Assert.Equal(0.25f, decoded.Peak, 3);
        }

        [Fact]
        public void SortingOneKeyTwiceReverses()
        {
            List<SourceDataModel> models = AddThree();
            // The first sort on a key is ascending; sorting again on the same key reverses it; a
            // new key starts ascending again.
            _viewModel.SortModels(SourceDataModelCollection.SortKey.Filename);
            Assert.Equal(new[] { "a.wav", "b.wav", "c.wav" }, _viewModel.Models.Select(x => x.FilenameNoDirectory));
            _viewModel.SortModels(SourceDataModelCollection.SortKey.Filename);
            Assert.Equal(new[] { "c.wav", "b.wav", "a.wav" }, _viewModel.Models.Select(x => x.FilenameNoDirectory));
            _viewModel.SortModels(SourceDataModelCollection.SortKey.Rate);
            Assert.Equal(new[] { 8000, 8000, 16000 }, _viewModel.Models.Select(x => x.Rate));
        }

        [Fact]
        public void PlaySetsPlayingModelAndDeletingItStops()
        {
            // This class's constructor does not initialize the engine, so playback tests must do
            // it themselves.
            BassEngine.Initialize(-1, 44100);
            List<SourceDataModel> models = AddThree();
            _viewModel.ReferenceModel = models[0];
            _viewModel.PlayReference();
            Assert.Same(models[0], _viewModel.PlayingModel);
            int handle = models[0].StreamHandle;
            Assert.False(BassEngine.IsStopped(handle));

            // Deleting the playing row must stop its stream and clear both PlayingModel and
            // ReferenceModel.
            _viewModel.DeleteModels(new[] { models[0] });
            Assert.True(BassEngine.IsStopped(handle));
            Assert.Null(_viewModel.PlayingModel);
            Assert.Null(_viewModel.ReferenceModel);
            Assert.False(models[0].IsPlaying);
        }

        [Fact]
        public void EnvelopeStrokeStaysWithinZeroAndOne()
        {
            // The model is never read; envelope editing works on the file name alone.
            var model = new SourceDataModel(_folder.File("a.wav"));
            // Each stroke lowers the points within 5 of index 10 by 0.01; 150 strokes (1.5 in
            // total) clamp at 0, while indexes 4 and 16, outside the stroke, stay at 1.
            for (int i = 0; i < 150; i++)
                model.ChangeEnvelope(10, 5, -0.01f);
            Assert.Equal(0.0f, model.EnvelopeData[10]);
            Assert.Equal(0.0f, model.EnvelopeData[5]);
            Assert.Equal(1.0f, model.EnvelopeData[4]);
            Assert.Equal(1.0f, model.EnvelopeData[16]);
            // Raising a point that is already at 1.0 leaves it clamped at 1.0, but still marks the
            // model edited.
            model.ChangeEnvelope(199, 5, 0.5f);
            Assert.Equal(1.0f, model.EnvelopeData[199]);
            Assert.True(model.IsEdited);

            _viewModel.ResetEnvelope(new[] { model });
            Assert.All(model.EnvelopeData, x => Assert.Equal(1.0f, x));
        }
    }
}
