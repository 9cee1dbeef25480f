using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace WpfLibrary.CustomControls
{
    /// <summary>
    /// A number typed in: Enter or leaving the box parses the text, clamps it to MinValue..MaxValue,
    /// makes it Value and raises ValueInputed; text that is no number is replaced by Value's text.
    /// </summary>
    public class NumericTextBox : TextBox
    {
        double _value = 0;
        /// <summary>The text last shown for Value: empty until Value is set.</summary>
        string _valueText = string.Empty;

        public event EventHandler ValueInputed;

        public double MinValue { get; set; } = double.MinValue;
        public double MaxValue { get; set; } = double.MaxValue;

        public double Value
        {
            get { return _value; }
            set
            {
                _value = value;
                _valueText = FormatValue(value);
                Text = _valueText;
            }
        }

        protected virtual string FormatValue(double value)
        {
            return Math.Round(value, 6).ToString();
        }

        protected virtual bool TryParseValue(string text, out double value)
        {
            return double.TryParse(text, out value);
        }

        void InputValue()
        {
            double value;
            if (TryParseValue(Text, out value))
            {
                Value = Math.Max(MinValue, Math.Min(MaxValue, value));
                if (ValueInputed != null)
                    ValueInputed(this, EventArgs.Empty);
            }
            else
            {
                Text = _valueText;
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                InputValue();
            base.OnKeyDown(e);
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            InputValue();
            base.OnLostKeyboardFocus(e);
        }
    }
}
