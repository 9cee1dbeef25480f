/*
 * Shows one model's wave picture with a red play cursor and an orange envelope line over it, and
 * lets the mouse edit that envelope or jump playback. The picture comes from WaveColorBuffer, the
 * cursor position from Progress, and the envelope from the model's EnvelopeData, redrawn when the
 * model reports a change to it. Edit mode lives in the static Config, shared by all instances;
 * each loaded control listens to its change event and redraws its envelope and mouse cursor. Mouse
 * handling sits on the image only, since the cursor and envelope lines take no hits.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using WpfLibrary.Components;
using WpfLibrary.Models;

namespace WpfLibrary.UserControls
{
    /// <summary>
    /// The list's wave column: the model's wave image, its play cursor and its envelope, which is
    /// drawn with the mouse in envelope edit mode.
    /// </summary>
    public class WaveControl : UserControl
    {
        public static class Config
        {
            /// <summary>Constants, so that the models read them without loading this WPF class.</summary>
            public const int WaveWidth = 200;
            public const int WaveHeight = 32;
            /// <summary>
            /// Pen width and per-event gain step handed to ChangeEnvelope on each stroke event;
            /// being static, they apply to every control.
            /// </summary>
            public static int EnvelopePenSize = 5;
            public static float EnvelopeGainChangeInterval = 0.01f;

            static bool _enveropeEditMode = false;
            public static event EventHandler EnveropeEditModeChanged;

            /// <summary>
            /// The setter raises the event with a null sender on every assignment, even when the
            /// value is unchanged.
            /// </summary>
            public static bool EnveropeEditMode
            {
                get { return _enveropeEditMode; }
                set
                {
                    _enveropeEditMode = value;
                    if (EnveropeEditModeChanged != null)
                        EnveropeEditModeChanged(null, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Each property's change callback redraws only what it drives: the picture, envelope plus
        /// cursor, or the cursor.
        /// </summary>
        public static readonly DependencyProperty WaveColorBufferProperty = DependencyProperty.Register(
            "WaveColorBuffer", typeof(int[]), typeof(WaveControl), new PropertyMetadata(null, (d, e) => ((WaveControl)d).UpdateWave()));

        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            "Model", typeof(SourceDataModel), typeof(WaveControl), new PropertyMetadata(null, (d, e) => ((WaveControl)d).OnModelChanged(e)));

        public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
            "Progress", typeof(double), typeof(WaveControl), new PropertyMetadata(0.0, (d, e) => ((WaveControl)d).UpdateCursor()));

        readonly Image _image = new Image();
        readonly Rectangle _cursor = new Rectangle();
        readonly Polyline _envelope = new Polyline();

        public WaveControl()
        {
            _image.Width = Config.WaveWidth;
            _image.Height = Config.WaveHeight;
            _image.Stretch = Stretch.None;
            _cursor.Width = 1;
            _cursor.Fill = Brushes.Red;
            _cursor.HorizontalAlignment = HorizontalAlignment.Left;
            _cursor.IsHitTestVisible = false;
            _envelope.Stroke = Brushes.DarkOrange;
            _envelope.StrokeThickness = 1;
            _envelope.IsHitTestVisible = false;

            var grid = new Grid();
            grid.Width = Config.WaveWidth;
            grid.Height = Config.WaveHeight;
            grid.HorizontalAlignment = HorizontalAlignment.Left;
            grid.Children.Add(_image);
            grid.Children.Add(_envelope);
            grid.Children.Add(_cursor);
            Content = grid;

            _image.MouseEnter += Image_MouseEnter;
            _image.MouseDown += Image_MouseDown;
            _image.MouseMove += Image_MouseMove;
            _image.MouseUp += Image_MouseUp;
            // A static event keeps its listeners reachable, so a control listens only while
            // loaded; an unloaded one is neither updated nor held.
            Loaded += (sender, e) => Config.EnveropeEditModeChanged += Config_EnveropeEditModeChanged;
            Unloaded += (sender, e) => Config.EnveropeEditModeChanged -= Config_EnveropeEditModeChanged;
        }

        public int[] WaveColorBuffer
        {
            get { return (int[])GetValue(WaveColorBufferProperty); }
            set { SetValue(WaveColorBufferProperty, value); }
        }

        public SourceDataModel Model
        {
            get { return (SourceDataModel)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }

        public double Progress
        {
            get { return (double)GetValue(ProgressProperty); }
            set { SetValue(ProgressProperty, value); }
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the old model to the new one, so a reused
        /// control stops following its previous model.
        /// </summary>
        void OnModelChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue != null)
                ((SourceDataModel)e.OldValue).PropertyChanged -= Model_PropertyChanged;
            if (e.NewValue != null)
                ((SourceDataModel)e.NewValue).PropertyChanged += Model_PropertyChanged;
            UpdateEnvelope();
            UpdateCursor();
        }

        void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Marshalled through the dispatcher, so the model may report from any thread.
            if (e.PropertyName == "EnvelopeData")
                Dispatcher.BeginInvoke(new Action(UpdateEnvelope));
        }

        void Config_EnveropeEditModeChanged(object sender, EventArgs e)
        {
            UpdateEnvelope();
            _image.Cursor = Config.EnveropeEditMode ? Cursors.Hand : null;
        }

        void UpdateWave()
        {
            int[] buffer = WaveColorBuffer;
            // The buffer holds one Bgra32 pixel per int, row by row, so it needs WaveWidth ×
            // WaveHeight = 6400 entries; the stride is 200 × 4 = 800 bytes.
            _image.Source = buffer == null ? null : BitmapSource.Create(Config.WaveWidth, Config.WaveHeight, 96, 96, PixelFormats.Bgra32, null, buffer, Config.WaveWidth * 4);
        }

        void UpdateCursor()
        {
            SourceDataModel model = Model;
            _cursor.Visibility = model != null && model.IsPlaying ? Visibility.Visible : Visibility.Hidden;
            // Progress is clamped to 0..1 and spread over 199 pixels so the 1-pixel line stays
            // inside: 0.5 puts it at 99.5.
            _cursor.Margin = new Thickness(Math.Max(0, Math.Min(1, Progress)) * (Config.WaveWidth - 1), 0, 0, 0);
        }

        /// <summary>The envelope shows in edit mode, or when it is not flat.</summary>
        void UpdateEnvelope()
        {
            SourceDataModel model = Model;
            var points = new PointCollection();
            // A flat envelope is all 1.0, so outside edit mode nothing is drawn for it.
            if (model != null && (Config.EnveropeEditMode || model.EnvelopeData.Any(x => x != 1.0f)))
            {
                for (int x = 0; x < model.EnvelopeData.Length; x++)
                    points.Add(new Point(x, (1 - model.EnvelopeData[x]) * (Config.WaveHeight - 1)));
            }
            _envelope.Points = points;
        }

        void Image_MouseEnter(object sender, MouseEventArgs e)
        {
            _image.Cursor = Config.EnveropeEditMode ? Cursors.Hand : null;
        }

        /// <summary>
        /// Edit mode: the left button raises, the right one lowers the envelope under the mouse.
        /// Otherwise Ctrl+click moves a playing model's playback there.
        /// </summary>
        void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SourceDataModel model = Model;
            if (model == null)
                return;
            double x = e.GetPosition(_image).X;
            if (Config.EnveropeEditMode)
            {
                // Capture lets Image_MouseMove keep drawing while the button stays down, even
                // outside the image.
                _image.CaptureMouse();
                DrawEnvelope(e, x);
                e.Handled = true;
            }
            else if (e.ChangedButton == MouseButton.Left && (Keyboard.Modifiers & ModifierKeys.Control) != 0 && model.IsPlaying)
            {
                // The pixel becomes a sample by proportion: x = 50 on a 1,000,000-sample file
                // gives 250,000.
                BassEngine.SetCurrentSamplePosition(model.StreamHandle, (long)(x / Config.WaveWidth * model.SampleCount), model.ChannelCount);
                e.Handled = true;
            }
        }

        void Image_MouseMove(object sender, MouseEventArgs e)
        {
            if (Config.EnveropeEditMode && _image.IsMouseCaptured)
                DrawEnvelope(e, e.GetPosition(_image).X);
        }

        void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Capture ends only once both buttons are up, so switching between raising and
            // lowering keeps one stroke going.
            if (_image.IsMouseCaptured && e.LeftButton == MouseButtonState.Released && e.RightButton == MouseButtonState.Released)
                _image.ReleaseMouseCapture();
            // In edit mode the right button draws, so it opens no context menu.
            if (Config.EnveropeEditMode)
                e.Handled = true;
        }

        void DrawEnvelope(MouseEventArgs e, double x)
        {
            // x is truncated to a whole envelope index; a middle-button press draws nothing.
            if (e.LeftButton == MouseButtonState.Pressed)
                Model.ChangeEnvelope((int)x, Config.EnvelopePenSize, Config.EnvelopeGainChangeInterval);
            else if (e.RightButton == MouseButtonState.Pressed)
                Model.ChangeEnvelope((int)x, Config.EnvelopePenSize, -Config.EnvelopeGainChangeInterval);
        }
    }
}
