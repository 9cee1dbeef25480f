using System;

namespace WpfLibrary.UserControls
{
    /// <summary>
    /// The list's wave column.
    /// </summary>
    public class WaveControl : System.Windows.Controls.UserControl
    {
        public static class Config
        {
            /// <summary>Constants, so that the models read them without loading this WPF class.</summary>
            public const int WaveWidth = 200;
            public const int WaveHeight = 32;
            public static int EnvelopePenSize = 5;
            public static float EnvelopeGainChangeInterval = 0.01f;
            public static bool EnveropeEditMode = false;
        }
    }
}
