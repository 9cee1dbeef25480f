using WpfLibrary.Components;

namespace WpfLibrary.CustomControls
{
    /// <summary>
    /// A NumericTextBox for a time in seconds, shown and typed as "m:ss.fff".
    /// </summary>
    public class TimeTextBox : NumericTextBox
    {
        /// <summary>Set: the text to parse into Value and show.</summary>
        public string ValueText
        {
            get { return Text; }
            set
            {
                double seconds;
                if (TryParseValue(value, out seconds))
                    Value = seconds;
            }
        }

        protected override string FormatValue(double value)
        {
            return Utility.GetTimeText(value);
        }

        protected override bool TryParseValue(string text, out double value)
        {
            value = Utility.GetTimeValue(text);
            return value >= 0;
        }
    }
}
