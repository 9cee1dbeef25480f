/*
 * Draws a horizontal track with a fill whose width is Value's share of the control's width, and
 * turns mouse presses and drags into candidate values passed to ValueChanged. Seek computes the
 * position, asks the handlers through the ref flag and only then sets Value, which redraws the
 * fill. The fill is recomputed on every resize too.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WpfLibrary.UserControls
{
    /// <summary>
    /// A bar for a value from 0 to 1. A click or drag raises ValueChanged; Value follows only when
    /// the handler allows it. Setting Value from code raises nothing.
    /// </summary>
    public class SeekBar : UserControl
    {
        /// <summary>
        /// Handlers set allowChanged to true to accept the value. It starts false, so with no
        /// handler, or no consent, Value stays put.
        /// </summary>
        public delegate void ValueChangedHandler(object sender, double value, ref bool allowChanged);

        public event ValueChangedHandler ValueChanged;

        readonly Border _fill = new Border();
        double _value = 0;

        public SeekBar()
        {
            Height = 12;
            var track = new Border();
            track.Background = Brushes.WhiteSmoke;
            track.BorderBrush = Brushes.Gray;
            track.BorderThickness = new Thickness(1);
            _fill.Background = Brushes.SteelBlue;
            _fill.HorizontalAlignment = HorizontalAlignment.Left;
            _fill.IsHitTestVisible = false;

            var grid = new Grid();
            grid.Children.Add(track);
            grid.Children.Add(_fill);
            Content = grid;
            SizeChanged += (sender, e) => UpdateFill();
        }

        public double Value
        {
            get { return _value; }
            set
            {
                _value = value;
                UpdateFill();
            }
        }

        void UpdateFill()
        {
            // Value itself is not clamped; only the drawn width is kept between empty and full.
            _fill.Width = ActualWidth * Math.Max(0, Math.Min(1, _value));
        }

        void Seek(MouseEventArgs e)
        {
            if (ActualWidth <= 0)
                return;
            // Example: a press at x = 50 on a 200-pixel bar gives 0.25, and a drag past either end
            // gives 0 or 1.
            double value = Math.Max(0, Math.Min(1, e.GetPosition(this).X / ActualWidth));
            bool allowChanged = false;
            if (ValueChanged != null)
                ValueChanged(this, value, ref allowChanged);
            if (allowChanged)
                Value = value;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Capture keeps mouse moves coming while dragging outside the bar, and OnMouseMove
            // only seeks while it is held.
            CaptureMouse();
            Seek(e);
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (IsMouseCaptured)
                Seek(e);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            ReleaseMouseCapture();
        }
    }
}
