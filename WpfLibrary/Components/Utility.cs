/*
 * Helpers shared across the library: reading typed values from XML config elements with a
 * fallback, converting between gain and decibels and between seconds and "m:ss.fff" text, and
 * letting WPF render in the middle of a method. A few Windows calls through user32 and shell32
 * activate a window, launch a program, select a file in Explorer or open its properties dialog.
 * Each helper stands alone, and none keeps state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;

namespace WpfLibrary.Components
{
    public static class Utility
    {
        #region "config elements"
        /// <summary>
        /// Each Parse method returns the child element's value as XElement wrote it, or the fallback
        /// when the child is missing or unreadable.
        /// </summary>
        static T ParseElement<T>(XElement parent, string name, T fallback, Func<string, T> parse)
        {
            // Only format and overflow errors fall back; any other exception from parse passes to
            // the caller.
            XElement element = parent.Element(name);
            if (element == null)
                return fallback;
            try
            {
                return parse(element.Value);
            }
            catch (FormatException)
            {
                return fallback;
            }
            catch (OverflowException)
            {
                return fallback;
            }
        }

        public static double ParseDoubleElement(XElement parent, string name, double fallback)
        {
            // XmlConvert reads XML forms regardless of culture, for example "1.5" and "INF".
            return ParseElement(parent, name, fallback, XmlConvert.ToDouble);
        }

        public static float ParseFloatElement(XElement parent, string name, float fallback)
        {
            return ParseElement(parent, name, fallback, XmlConvert.ToSingle);
        }

        public static int ParseIntElement(XElement parent, string name, int fallback)
        {
            return ParseElement(parent, name, fallback, XmlConvert.ToInt32);
        }

        public static bool ParseBoolElement(XElement parent, string name, bool fallback)
        {
            // XmlConvert.ToBoolean accepts true, false, 1 and 0.
            return ParseElement(parent, name, fallback, XmlConvert.ToBoolean);
        }

        public static string ParseStringElement(XElement parent, string name, string fallback)
        {
            // An element that is present but empty gives an empty string, not the fallback.
            return ParseElement(parent, name, fallback, value => value);
        }

        public static object ParseEnumElement(XElement parent, Type enumType, string name, object fallback)
        {
            return ParseElement(parent, name, fallback, value =>
            {
                try
                {
                    return Enum.Parse(enumType, value);
                }
                catch (ArgumentException)
                {
                    // Rethrown as FormatException so an unknown name falls back like any other bad
                    // value.
                    throw new FormatException();
                }
            });
        }
        #endregion

        public static double GetDecibel(double gain)
        {
            // Example: a gain of 0.5 gives about -6.02 dB; a gain of 0 gives negative infinity.
            return 20 * Math.Log10(gain);
        }

        public static double GetGain(double decibel)
        {
            // The inverse of GetDecibel: 6 dB gives about 1.995, and 0 dB gives 1.
            return Math.Pow(10, decibel / 20);
        }

        /// <summary>
        /// Seconds from "m:ss.fff", "h:mm:ss.fff" or a plain number; -1 when unreadable.
        /// </summary>
        public static double GetTimeValue(string text)
        {
            if (string.IsNullOrEmpty(text))
                return -1;
            double seconds = 0;
            // Each part multiplies the running total by 60, so "1:02.5" gives 62.5 and "1:00:00"
            // gives 3600. An empty part, as in "1:", fails to parse and gives -1.
            foreach (string part in text.Trim().Split(':'))
            {
                double value;
                if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || value < 0)
                    return -1;
                seconds = seconds * 60 + value;
            }
            return seconds;
        }

        /// <summary>
        /// "m:ss.fff", e.g. "0:02.500"; the form that GetTimeValue reads.
        /// </summary>
        public static string GetTimeText(double seconds)
        {
            // Rounding to whole milliseconds first keeps the seconds from showing 60.000. For
            // example, 62.5 becomes 62500 ms and prints as "1:02.500". Hours are not split out, so
            // 3600 prints as "60:00.000".
            long milliseconds = (long)Math.Round(seconds * 1000);
            return (milliseconds / 60000).ToString() + ":" + (milliseconds % 60000 / 1000.0).ToString("00.000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lets the dispatcher render what is waiting before the caller goes on.
        /// </summary>
        public static void DoEvents()
        {
            var frame = new DispatcherFrame();
            // The callback runs at Background priority, after rendering and other higher-priority
            // work already queued, and ends the nested frame that PushFrame is running.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(delegate
            {
                frame.Continue = false;
                return null;
            }), null);
            Dispatcher.PushFrame(frame);
        }

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr hWnd);

        /// <summary>
        /// Restores the window if it is minimised and brings it to the front.
        /// </summary>
        public static void SetWindowActive(IntPtr hwnd)
        {
            const int SW_RESTORE = 9;
            if (IsIconic(hwnd))
                ShowWindow(hwnd, SW_RESTORE);
            SetForegroundWindow(hwnd);
        }

        /// <summary>
        /// Starts the application with the quoted files as its arguments.
        /// </summary>
        public static void FileOpen(List<string> files, string application)
        {
            // Example: the files a b.wav and c.wav become the arguments "a b.wav" "c.wav".
            Process.Start(application, "\"" + string.Join("\" \"", files) + "\"");
        }

        public static void ShowInExplorer(string filename)
        {
            // "/select," opens the folder with the file highlighted; the quotes keep a path with
            // spaces whole.
            Process.Start("explorer.exe", "/select,\"" + filename + "\"");
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct SHELLEXECUTEINFO
        {
            public int cbSize;
            public uint fMask;
            public IntPtr hwnd;
            public string lpVerb;
            public string lpFile;
            public string lpParameters;
            public string lpDirectory;
            public int nShow;
            public IntPtr hInstApp;
            public IntPtr lpIDList;
            public string lpClass;
            public IntPtr hkeyClass;
            public uint dwHotKey;
            public IntPtr hIcon;
            public IntPtr hProcess;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO lpExecInfo);

        /// <summary>
        /// Opens the shell's properties dialog of the file.
        /// </summary>
        public static void ShowProperty(string filename)
        {
            const uint SEE_MASK_INVOKEIDLIST = 0x0000000C;
            const int SW_SHOW = 5;
            var info = new SHELLEXECUTEINFO();
            // The native call reads the structure's size from this field, so it must be the
            // marshalled size.
            info.cbSize = Marshal.SizeOf(info);
            // This mask lets the shell invoke the item's context-menu verbs, which is where
            // "properties" comes from.
            info.fMask = SEE_MASK_INVOKEIDLIST;
            info.lpVerb = "properties";
            info.lpFile = filename;
            info.nShow = SW_SHOW;
            ShellExecuteEx(ref info);
        }
    }
}
