/*
 * Holds the file models in list order and reorders them in place by one column, so bound views
 * receive Move notifications instead of a reset. GetKey picks the value to compare, and Sort
 * orders by it and then moves each item to its new place.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace WpfLibrary.Models
{
    /// <summary>
    /// The list of sound files, in the order shown.
    /// </summary>
    public class SourceDataModelCollection : ObservableCollection<SourceDataModel>
    {
        /// <summary>One key a column.</summary>
        public enum SortKey { IsEdited, Filename, Time, Channel, Bit, Rate, PlayStart, PlayEnd, RMS, Gain }

        /// <summary>
        /// Each key returns one value type, so the default comparer compares like with like. File
        /// names compare lower-cased, and RMS is sorted by RMS plus gain, the level after the gain.
        /// </summary>
        static object GetKey(SourceDataModel model, SortKey key)
        {
            switch (key)
            {
                case SortKey.IsEdited: return model.IsEdited;
                case SortKey.Filename: return model.FilenameNoDirectory.ToLowerInvariant();
                case SortKey.Time: return model.Length;
                case SortKey.Channel: return model.ChannelCount;
                case SortKey.Bit: return model.Bit;
                case SortKey.Rate: return model.Rate;
                case SortKey.PlayStart: return model.PlayStartSample;
                case SortKey.PlayEnd: return model.PlayEndSample;
                case SortKey.RMS: return model.RMS + model.Gain;
                default: return model.Gain;
            }
        }

        /// <summary>
        /// A stable sort by the column's value, moving the items in place.
        /// </summary>
        public void Sort(SortKey key, bool descending)
        {
            List<SourceDataModel> sorted = descending
                ? this.OrderByDescending(x => GetKey(x, key)).ToList()
                : this.OrderBy(x => GetKey(x, key)).ToList();
            // Positions before i already hold sorted[0..i-1], so the item is found at i or later
            // and is moved forward into place.
            for (int i = 0; i < sorted.Count; i++)
            {
                int index = IndexOf(sorted[i]);
                if (index != i)
                    Move(index, i);
            }
        }
    }
}
