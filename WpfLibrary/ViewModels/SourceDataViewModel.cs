/*
 * Keeps the ordered list of file models and runs every change to it: adding, loading and saving
 * list files, gain, range and envelope edits, sorting and playback. Edits go through SaveState or
 * Edit, which push a snapshot of order and edited values onto the undo stack, and Undo and Redo
 * swap such snapshots back. Added models are read on a single background thread fed by a locked
 * queue, and results come back as events posted to the saved SynchronizationContext. A run counter
 * lets CancelDecode drop reads already under way without waiting for them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using WpfLibrary.Components;
using WpfLibrary.Models;

namespace WpfLibrary.ViewModels
{
    /// <summary>
    /// The list of sound files and every edit of it. Events are raised on the SynchronizationContext
    /// that was current when the view model was created.
    /// </summary>
    public class SourceDataViewModel
    {
        public delegate void FileOpenCompleteHander(SourceDataModel sender);
        public delegate void DecodingCountChangedHander(int count);

        public event FileOpenCompleteHander FileOpenComplete;
        public event DecodingCountChangedHander DecodingCountChanged;
        public event EventHandler IsEditedChanged;

        /// <summary>One model's edited values, for undo and redo.</summary>
        sealed class ModelState
        {
            public SourceDataModel Model;
            public float Gain;
            public long PlayStartSample;
            public long PlayEndSample;
            public float[] EnvelopeData;
            public bool IsEdited;
        }

        /// <summary>The list as it was: its order and each model's state.</summary>
        sealed class ListState
        {
            public List<ModelState> Models;
            public bool IsEdited;
        }

        readonly SynchronizationContext _context;
        readonly SourceDataModelCollection _models = new SourceDataModelCollection();
        readonly Stack<ListState> _undo = new Stack<ListState>();
        readonly Stack<ListState> _redo = new Stack<ListState>();
        readonly object _queueLock = new object();
        readonly Queue<SourceDataModel> _queue = new Queue<SourceDataModel>();
        /// <summary>Files queued since the queue was last empty, and of those not yet read.</summary>
        int _runCount = 0;
        int _pendingCount = 0;
        /// <summary>Grows with each CancelDecode; a read of an older run reports nothing.</summary>
        int _decodeRun = 0;
        bool _workerRunning = false;
        bool _isEdited = false;
        SourceDataModelCollection.SortKey? _lastSortKey = null;
        bool _sortDescending = false;

        public SourceDataViewModel()
        {
            // Without a current context, the base SynchronizationContext posts to the thread pool,
            // so events then arrive on pool threads.
            _context = SynchronizationContext.Current ?? new SynchronizationContext();
        }

        public SourceDataModelCollection Models { get { return _models; } }

        public SourceDataModel PlayingModel { get; private set; }

        public SourceDataModel ReferenceModel { get; set; }

        public bool IsEdited
        {
            get { return _isEdited; }
            private set
            {
                // The event fires only on a real change.
                if (_isEdited == value)
                    return;
                _isEdited = value;
                if (IsEditedChanged != null)
                    IsEditedChanged(this, EventArgs.Empty);
            }
        }

        void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The envelope stroke marks its model edited outside the view model's own edits.
            if (e.PropertyName == "IsEdited" && ((SourceDataModel)sender).IsEdited)
                IsEdited = true;
        }

        void Add(SourceDataModel model)
        {
            // Unsubscribing first means a model added again, as SetState does, never gets two
            // handlers.
            model.PropertyChanged -= Model_PropertyChanged;
            model.PropertyChanged += Model_PropertyChanged;
            _models.Add(model);
        }

        #region "decoding"
        /// <summary>
        /// Queues the models for reading on the one background worker.
        /// </summary>
        void Enqueue(IEnumerable<SourceDataModel> models)
        {
            int count;
            lock (_queueLock)
            {
                // Models already waiting are skipped, so a model is never queued twice at once. A
                // model being read is no longer in the queue and can be queued again.
                int before = _runCount;
                foreach (SourceDataModel model in models)
                {
                    if (_queue.Contains(model))
                        continue;
                    _queue.Enqueue(model);
                    _runCount++;
                    _pendingCount++;
                }
                // The reported count is every file queued in this run, not how many remain. When
                // nothing new was queued, no event is raised.
                count = _runCount;
                if (count == before)
                    return;
                // The flag is set and cleared under the same lock as the queue, so a worker that
                // finds the queue empty and quits cannot miss models queued just then: Enqueue
                // either sees it running or starts a new one.
                if (!_workerRunning)
                {
                    _workerRunning = true;
                    var thread = new Thread(DecodeWorker);
                    thread.IsBackground = true;
                    thread.Start();
                }
            }
            // Posted after leaving the lock, so the lock is never held while the context runs
            // handlers.
            _context.Post(delegate
            {
                if (DecodingCountChanged != null)
                    DecodingCountChanged(count);
            }, null);
        }

        void DecodeWorker()
        {
            while (true)
            {
                SourceDataModel model;
                int run;
                lock (_queueLock)
                {
                    if (_queue.Count == 0)
                    {
                        _workerRunning = false;
                        return;
                    }
                    model = _queue.Dequeue();
                    run = _decodeRun;
                }

                // Read runs outside the lock, so Enqueue and CancelDecode never wait for a file to
                // be read.
                model.Read();

                lock (_queueLock)
                {
                    // A cancel during the read made this result part of an old run, so it is
                    // neither counted nor reported.
                    if (run != _decodeRun)
                        continue;
                    // When the last pending file finishes, the run total restarts at zero, so the
                    // next batch counts from one.
                    if (--_pendingCount == 0)
                        _runCount = 0;
                }
                _context.Post(delegate
                {
                    // Checked again on the context's thread, since a cancel may come between
                    // posting and running.
                    if (run == _decodeRun && FileOpenComplete != null)
                        FileOpenComplete(model);
                }, null);
            }
        }

        /// <summary>
        /// Stops the run; models not yet read stay unread.
        /// </summary>
        public void CancelDecode()
        {
            // The model being read when this is called still finishes Read, but the run check
            // drops its report.
            lock (_queueLock)
            {
                _queue.Clear();
                _decodeRun++;
                _runCount = 0;
                _pendingCount = 0;
            }
        }

        /// <summary>
        /// Reads again the models whose file changed on disk (or all), keeping gain, range and envelope.
        /// </summary>
        public void Reload(bool changedOnly)
        {
            // The filter runs here, outside Enqueue's lock, and hands it a fixed list.
            Enqueue(_models.Where(x => !changedOnly || x.IsChangedOnDisk).ToList());
        }
        #endregion

        #region "list files"
        public void AddSource(IEnumerable<string> files)
        {
            // The snapshot is taken before the models are added, so one Undo removes the whole
            // batch.
            SaveState();
            var models = files.Select(x => new SourceDataModel(x)).ToList();
            foreach (SourceDataModel model in models)
                Add(model);
            IsEdited = true;
            Enqueue(models);
        }

        public void ClearModels()
        {
            // Clearing the undo and redo history makes this step itself impossible to undo, and
            // the list counts as unedited.
            _models.Clear();
            ReferenceModel = null;
            _undo.Clear();
            _redo.Clear();
            IsEdited = false;
        }

        /// <summary>
        /// Replaces the list with a .vlist file and queues its models for reading.
        /// </summary>
        public bool LoadList(string filename)
        {
            var models = new List<SourceDataModel>();
            try
            {
                // Everything is parsed before the current list is touched. Any exception, such as
                // a missing element or a number that does not parse, returns false and leaves the
                // list as it was.
                foreach (XElement source in XDocument.Load(filename).Root.Elements("Source"))
                {
                    var model = new SourceDataModel((string)source.Element("Filename"));
                    model.Gain = (float)source.Element("Gain");
                    model.PlayStartSample = (long)source.Element("PlayStart");
                    model.PlayEndSample = (long)source.Element("PlayEnd");
                    float[] envelope = ((string)source.Element("Envelope")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                    // An envelope whose length differs from the new model's own is ignored, and
                    // the default is kept.
                    if (envelope.Length == model.EnvelopeData.Length)
                        model.EnvelopeData = envelope;
                    models.Add(model);
                }
            }
            catch (Exception)
            {
                return false;
            }

            // Stopping the old run first keeps its pending reads from reporting against the new
            // list. ClearModels also drops undo history, so the loaded list starts unedited.
            CancelDecode();
            ClearModels();
            foreach (SourceDataModel model in models)
                Add(model);
            Enqueue(models);
            return true;
        }

        public bool SaveList(string filename)
        {
            var root = new XElement("VoltList");
            foreach (SourceDataModel model in _models)
            {
                // Envelope values use the round-trip R format in the invariant culture, matching
                // the invariant parse in LoadList, so they reload exactly whatever the locale.
                root.Add(new XElement("Source",
                    new XElement("Filename", model.Filename),
                    new XElement("Gain", model.Gain),
                    new XElement("PlayStart", model.PlayStartSample),
                    new XElement("PlayEnd", model.PlayEndSample),
                    new XElement("Envelope", string.Join(" ", model.EnvelopeData.Select(x => x.ToString("R", CultureInfo.InvariantCulture))))));
            }
            try
            {
                new XDocument(root).Save(filename);
            }
            catch (Exception)
            {
                return false;
            }
            // Edited flags are cleared only after the save succeeded; a failed save leaves them
            // set.
            foreach (SourceDataModel model in _models)
                model.IsEdited = false;
            IsEdited = false;
            return true;
        }

        /// <summary>
        /// One line a model: file name, TAB, gain text.
        /// </summary>
        public void OutputList(string filename)
        {
            // UTF8Encoding(false) writes no byte-order mark, and file errors propagate to the
            // caller.
            File.WriteAllLines(filename, _models.Select(x => x.FilenameNoDirectory + "\t" + x.GainText), new UTF8Encoding(false));
        }
        #endregion

        #region "edits"
        ListState GetState()
        {
            // Captures the order as a list of models, together with each one's values and edited
            // flag, plus the list flag.
            return new ListState
            {
                IsEdited = _isEdited,
                Models = _models.Select(x => new ModelState
                {
                    Model = x,
                    Gain = x.Gain,
                    PlayStartSample = x.PlayStartSample,
                    PlayEndSample = x.PlayEndSample,
                    EnvelopeData = x.EnvelopeData,
                    IsEdited = x.IsEdited,
                }).ToList(),
            };
        }

        void SetState(ListState state)
        {
            // Clearing and re-adding restores both order and membership, so deleted models come
            // back and added ones go away.
            _models.Clear();
            foreach (ModelState model in state.Models)
            {
                model.Model.Gain = model.Gain;
                model.Model.PlayStartSample = model.PlayStartSample;
                model.Model.PlayEndSample = model.PlayEndSample;
                model.Model.EnvelopeData = model.EnvelopeData;
                model.Model.IsEdited = model.IsEdited;
                Add(model.Model);
            }
            // Set last, so any edited report a model raises while its values are restored is
            // overridden by the saved list flag.
            IsEdited = state.IsEdited;
        }

        /// <summary>Called before each edit: the state to undo to; a new edit clears redo.</summary>
        void SaveState()
        {
            _undo.Push(GetState());
            _redo.Clear();
        }

        public void Undo()
        {
            if (_undo.Count == 0)
                return;
            // The present state goes onto the other stack first, so Redo can return to it; Redo
            // mirrors this.
            _redo.Push(GetState());
            SetState(_undo.Pop());
        }

        public void Redo()
        {
            if (_redo.Count == 0)
                return;
            _undo.Push(GetState());
            SetState(_redo.Pop());
        }

        /// <summary>
        /// One undoable edit: change returns whether it changed the model, which is then marked edited.
        /// </summary>
        void Edit(IEnumerable<SourceDataModel> models, Func<SourceDataModel, bool> change)
        {
            // The undo step is pushed even if change returns false for every model. The models are
            // enumerated from a list copy taken before any change.
            SaveState();
            foreach (SourceDataModel model in models.ToList())
            {
                if (change(model))
                {
                    model.IsEdited = true;
                    IsEdited = true;
                }
            }
        }

        public void DeleteModels(IList models)
        {
            // Casting first means a non-model item throws before any undo step is pushed.
            List<SourceDataModel> deleted = models.Cast<SourceDataModel>().ToList();
            SaveState();
            // Deleting the playing model stops the engine here, while ClearPlayingModel resets the
            // model's playing flag and handle.
            if (deleted.Contains(PlayingModel))
            {
                BassEngine.Stop();
                ClearPlayingModel();
            }
            // Undo brings deleted models back, but not ReferenceModel or playback.
            if (deleted.Contains(ReferenceModel))
                ReferenceModel = null;
            foreach (SourceDataModel model in deleted)
                _models.Remove(model);
            IsEdited = true;
        }

        public void ChangeRange(SourceDataModel model, long start, long end)
        {
            Edit(new[] { model }, x =>
            {
                x.PlayStartSample = start;
                x.PlayEndSample = end;
                return true;
            });
        }

        public void SetGain(IList models, float gain)
        {
            Edit(models.Cast<SourceDataModel>(), x =>
            {
                x.Gain = gain;
                return true;
            });
        }

        public void ChangeGain(IList models, float delta)
        {
            Edit(models.Cast<SourceDataModel>(), x =>
            {
                x.Gain += delta;
                return true;
            });
        }

        /// <summary>
        /// Gain that brings the peak to 0 dBFS; silent and unread files stay as they are.
        /// </summary>
        public void SetMaxGain(IList models)
        {
            Edit(models.Cast<SourceDataModel>(), x =>
            {
                // Returning false keeps these models from being marked edited.
                if (x.Peak <= 0)
                    return false;
                // The gain is the peak's level negated: if GetDecibel gives -6 for the peak, the
                // gain becomes +6.
                x.Gain = (float)-Utility.GetDecibel(x.Peak);
                return true;
            });
        }

        public void SetMaxGainAll()
        {
            SetMaxGain(_models);
        }

        public void ResetGain(IList models)
        {
            Edit(models.Cast<SourceDataModel>(), x =>
            {
                x.Gain = 0;
                return true;
            });
        }

        public void ResetGainAll()
        {
            ResetGain(_models);
        }

        /// <summary>
        /// Every read model's RMS + Gain made that of the reference, or without one, their mean.
        /// </summary>
        public void FlatRMS()
        {
            // Unread and failed models, and those with an infinite RMS, are left out of both the
            // target and the edit.
            List<SourceDataModel> models = _models.Where(x => x.IsRead && !x.IsError && !double.IsInfinity(x.RMS)).ToList();
            if (models.Count == 0)
                return;
            // Example: RMS -20 with gain 0 and RMS -10 with gain 2 give levels -20 and -8, mean
            // -14, so the gains become 6 and -4. A reference outside the usable set falls back to
            // the mean.
            double target = ReferenceModel != null && models.Contains(ReferenceModel)
                ? ReferenceModel.RMS + ReferenceModel.Gain
                : models.Average(x => x.RMS + x.Gain);
            Edit(models, x =>
            {
                x.Gain = (float)(target - x.RMS);
                return true;
            });
        }

        public void ResetEnvelope(IList models)
        {
            Edit(models.Cast<SourceDataModel>(), x =>
            {
                // Keeps the envelope's length and sets every point to 1.0, the flat value
                // WaveControl hides outside edit mode.
                x.EnvelopeData = Enumerable.Repeat(1.0f, x.EnvelopeData.Length).ToArray();
                return true;
            });
        }

        /// <summary>
        /// The same key twice in a row sorts the other way.
        /// </summary>
        public void SortModels(SourceDataModelCollection.SortKey key)
        {
            // A new key starts ascending, and the same key again flips the direction each time.
            // Sorting pushes no undo step and does not mark the list edited.
            _sortDescending = _lastSortKey == key && !_sortDescending;
            _lastSortKey = key;
            _models.Sort(key, _sortDescending);
        }
        #endregion

        #region "playback"
        /// <summary>
        /// Stops what plays and plays the model's range. An unread model does not play.
        /// </summary>
        public void Play(SourceDataModel model)
        {
            if (!model.IsRead || model.IsError)
                return;
            ClearPlayingModel();
            int handle = BassEngine.Play(model);
            // Unread or failed models are refused before anything is cleared. A handle of 0 from
            // BassEngine.Play means it did not start, and then no model is recorded as playing.
            if (handle == 0)
                return;
            PlayingModel = model;
            model.StreamHandle = handle;
            model.IsPlaying = true;
        }

        public void PlayReference()
        {
            if (ReferenceModel != null)
                Play(ReferenceModel);
        }

        public void ClearPlayingModel()
        {
            // Only the model's state is reset here; DeleteModels calls BassEngine.Stop on its own.
            if (PlayingModel != null)
            {
                PlayingModel.IsPlaying = false;
                PlayingModel.StreamHandle = 0;
                PlayingModel = null;
            }
        }
        #endregion
    }
}
