using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.IO;
using System.Runtime.InteropServices;

using WpfLibrary;
using WpfLibrary.Components;
using WpfLibrary.Models;
using WpfLibrary.ViewModels;
using WpfLibrary.UserControls;
using WpfLibrary.Converters;

namespace Volt
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static settings shared by the whole window. The initial values here stay in effect when
        /// config.xml is missing or lacks an element, because LoadConfig passes each current value
        /// to the Utility parsers as the fallback. LoadConfig and SaveConfig leave the header texts
        /// and AllMenuText untouched, so those always keep the values written here.
        /// </summary>
        public static class Config
        {
            /// <summary>
            /// Name of the output device as it appears in BassEngine.GetDeviceList.
            /// SetPlaybackDevice updates it only when the name is found in that list, so an
            /// unplugged device leaves the last good name stored.
            /// </summary>
            public static string PlaybackDeviceName = string.Empty;
            /// <summary>
            /// Sample rate handed to BassEngine.Initialize. The settings dialog maps 44100 to the
            /// first rate entry and any other value to the second.
            /// </summary>
            public static int PlaybackFrequency = 44100;
            /// <summary>
            /// Step for Gain Up and Gain Down (the Left and Right keys). ChangeGain receives it as
            /// +0.1 or -0.1 with the default.
            /// </summary>
            public static float GainChangeLargeInterval = 0.1f;
            /// <summary>
            /// Step for the nudge commands bound to Shift+Right and Shift+Left, passed to
            /// ChangeGain with a sign in the same way as the large step.
            /// </summary>
            public static float GainChangeSmallInterval = 0.01f;
            /// <summary>
            /// Age limit for cache files: Window_Loaded deletes every *.vch file whose last write
            /// is older than this many days.
            /// </summary>
            public static int CacheClearDays = 10;

            public static bool BounceOverwrite = true;
            /// <summary>
            /// Stored in config.xml under the enum member name, because XElement writes a
            /// non-string value as text, and read back through ParseEnumElement.
            /// </summary>
            public static BassEngine.EncodeFormat EncodeFormat = BassEngine.EncodeFormat.Wav;
            public static int EncodeBitrate = 128;

            public static string FilenameHeaderText = "Filename";
            public static string TimeHeaderText = "Time";
            public static string ChannelHeaderText = "Channels";
            public static string BitHeaderText = "Bit";
            public static string RateHeaderText = "SampleRate";
            
            public static string PlayStartHeaderText = "PlayStart";
            public static string PlayEndHeaderText = "PlayEnd";
            public static string RMSHeaderText = "RMS";
            public static string WaveHeaderText = "Wave";
            public static string GainHeaderText = "Gain";

            public static string AllMenuText = "All";

            /// <summary>
            /// Starting widths of the grid columns. SetView applies them when it rebuilds the view,
            /// and Header_SizeChanged writes the user's dragged widths back here so SaveConfig
            /// keeps them.
            /// </summary>
            public static double FilenameHeaderWidth = 150;
            public static double TimeHeaderWidth = 80;
            public static double ChannelHeaderWidth = 50;
            public static double BitHeaderWidth = 50;
            public static double RateHeaderWidth = 80;
            public static double PlayStartHeaderWidth = 80;
            public static double PlayEndHeaderWidth = 80;
            public static double RMSHeaderWidth = 80;
            public static double GainHeaderWidth = 80;

            /// <summary>
            /// Visibility flags for the optional columns. SetView adds a column only while its flag
            /// is true; the edited marker, filename, wave and gain columns have no flag and are
            /// always built.
            /// </summary>
            public static bool TimeHeaderVisible = true;
            public static bool ChannelHeaderVisible = true;
            public static bool BitHeaderVisible = true;
            public static bool RateHeaderVisible = true;
            public static bool PlayStartHeaderVisible = true;
            public static bool PlayEndHeaderVisible = true;
            public static bool RMSHeaderVisible = true;

            /// <summary>
            /// Persisted under the Process element of config.xml along with the other processing
            /// settings.
            /// </summary>
            public static string OutputDirectory = @"c:\";
            /// <summary>
            /// Path of the program used by Edit In External Application. Command_Setting stores a
            /// path here only when the file exists, otherwise it stores an empty string.
            /// </summary>
            public static string ExternalApplication = string.Empty;
            /// <summary>
            /// Most recent list first. LoadList and SaveList move a path to the front and cap the
            /// list at 10 entries; LoadConfig and SaveConfig skip paths whose file no longer
            /// exists.
            /// </summary>
            public static List<string> RecentFiles = new List<string>();
        }

        /// <summary>
        /// Owns the SourceDataModel collection shown in the list together with the playing and
        /// reference models. Every add, delete, sort, gain and range change in this window goes
        /// through it.
        /// </summary>
        private SourceDataViewModel _viewModel = new SourceDataViewModel();
        
        /// <summary>
        /// Context menu opened on a right click on any column header, letting the user show or hide
        /// the optional columns.
        /// </summary>
        private ContextMenu _headerMenu = new ContextMenu();
        /// <summary>
        /// The seven items below never have IsCheckable set, so clicking one does not flip
        /// IsChecked itself; HeaderMenu_Click reads the old check state and stores its negation.
        /// </summary>
        private MenuItem _timeMenu = new MenuItem();
        private MenuItem _channelMenu = new MenuItem();
        private MenuItem _bitMenu = new MenuItem();
        private MenuItem _rateMenu = new MenuItem();
        private MenuItem _playStartMenu = new MenuItem();
        private MenuItem _playEndMenu = new MenuItem();
        private MenuItem _rmsMenu = new MenuItem();

        /// <summary>
        /// True only while SetView is rebuilding the columns; while it is set, Header_SizeChanged
        /// returns at once instead of writing header sizes into Config.
        /// </summary>
        private bool _columnWidthUpdating = false;
        /// <summary>
        /// True only while Header_MouseLeftButtonDown sorts and restores the selection, so
        /// sourceListView_SelectionChanged does not start auto-play for the reselected rows.
        /// </summary>
        private bool _sorting = false;

        /// <summary>
        /// Polls the playing stream's position. It is started by BassEngine.PlayStart and stopped
        /// by PlayStop, PlayEnd, or by its own tick when nothing is playing any more.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _playTimer = new System.Windows.Threading.DispatcherTimer();

        /// <summary>
        /// Full path of the open list file; an empty string means the list is untitled, which makes
        /// Save ask for a name and the title read "(Untitled)".
        /// </summary>
        private string _voltFilename = string.Empty;
        /// <summary>
        /// File names of the rows selected before a sort, filled by BackupSelectFiles and read by
        /// RestoreSelectFiles.
        /// </summary>
        private List<string> _selectedFiles = new List<string>();

        private string _focusedFile = string.Empty;

        #region "header border"
        /// <summary>
        /// Shared by every row template: the border of an unselected row is transparent and a
        /// selected row gets a red border, so the row background can keep its RMS colour in both
        /// states.
        /// </summary>
        private static SolidColorBrush _normalBorderBrush = new SolidColorBrush(Colors.Transparent);
        private static SolidColorBrush _selectedBorderBrush = new SolidColorBrush(Colors.Red);
        #endregion

        /// <summary>
        /// Only wiring that does not depend on saved settings happens here; config.xml is read
        /// later in Window_Loaded, before the columns, menus and commands are built.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // The list view shows the view model's collection directly, so sorting, deleting or
            // adding models in the view model changes the rows without further calls.
            sourceListView.ItemsSource = _viewModel.Models;
            // The TimeSpan constructor with one argument takes ticks of 100 ns, so 5000 ticks is
            // 0.5 ms; the timer therefore fires about as often as the dispatcher can run it.
            _playTimer.Interval = new TimeSpan(5000);
            _playTimer.Tick += new EventHandler(_playTimer_Tick);

            // Called before any list exists, so the title reads "(Untitled) - Volt" and the info
            // text reads "no file".
            UpdateTitle();
            UpdateInfo();

            // Dragging the volume bar writes the value straight into BassEngine.MasterGain through
            // volumeBar_CurrentValueChanged.
            volumeBar.ValueChanged += new SeekBar.ValueChangedHandler(volumeBar_CurrentValueChanged);

            BassEngine.Resist(); // これで一度呼んどかないとプレイヤー起動時にmasterGainが反映されず最大音量になる
            
            // The decoding count sets the progress bar maximum, each finished file advances the
            // bar, and each change of the edited flag refreshes the asterisk in the title.
            _viewModel.DecodingCountChanged += new SourceDataViewModel.DecodingCountChangedHander(_viewModel_DecodingCountChanged);
            _viewModel.FileOpenComplete += new SourceDataViewModel.FileOpenCompleteHander(_viewModel_FileOpenComplete);
            _viewModel.IsEditedChanged += new EventHandler(_viewModel_IsEditedChanged);
        }

        /// <summary>
        /// Reads config.xml from the folder of the executable. Each top-level element is matched by
        /// name and unknown names are skipped. Every parse call gets the current value as its
        /// fallback, so a missing or absent child keeps its earlier value. An exception shows its
        /// message and ends the loop, leaving settings from earlier elements applied and later ones
        /// at their defaults.
        /// </summary>
        private void LoadConfig()
        {
            // GetCommandLineArgs()[0] is the path the program was started with, so the file sits
            // next to the executable rather than in the working directory.
            string filename = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]), "config.xml");

            // No file, as on first start, leaves every setting at its initial value without any
            // message.
            if (!System.IO.File.Exists(filename))
                return;

            try
            {
                System.Xml.Linq.XDocument document = System.Xml.Linq.XDocument.Load(filename);
                System.Xml.Linq.XElement root = document.Root;

                foreach (System.Xml.Linq.XElement element in root.Elements())
                {
                    // IsMaximized is applied after the size, so the saved normal size is kept for
                    // when the user restores the window.
                    if (element.Name == "Window")
                    {
                        Top = Utility.ParseDoubleElement(element, "Top", Top);
                        Left = Utility.ParseDoubleElement(element, "Left", Left);
                        Width = Utility.ParseDoubleElement(element, "Width", Width);
                        Height = Utility.ParseDoubleElement(element, "Height", Height);
                        if (Utility.ParseBoolElement(element, "IsMaximized", false))
                            WindowState = WindowState.Maximized;
                    }
                    else if (element.Name == "View")
                    {
                        Config.FilenameHeaderWidth = Utility.ParseDoubleElement(element, "FilenameHeaderWidth", Config.FilenameHeaderWidth);
                        Config.TimeHeaderWidth = Utility.ParseDoubleElement(element, "TimeHeaderWidth", Config.TimeHeaderWidth);
                        Config.ChannelHeaderWidth = Utility.ParseDoubleElement(element, "ChannelHeaderWidth", Config.ChannelHeaderWidth);
                        Config.BitHeaderWidth = Utility.ParseDoubleElement(element, "BitHeaderWidth", Config.BitHeaderWidth);
                        Config.RateHeaderWidth = Utility.ParseDoubleElement(element, "RateHeaderWidth", Config.RateHeaderWidth);
                        Config.PlayStartHeaderWidth = Utility.ParseDoubleElement(element, "PlayStartHeaderWidth", Config.PlayStartHeaderWidth);
                        Config.PlayEndHeaderWidth = Utility.ParseDoubleElement(element, "PlayEndHeaderWidth", Config.PlayEndHeaderWidth);
                        Config.RMSHeaderWidth = Utility.ParseDoubleElement(element, "RMSHeaderWidth", Config.RMSHeaderWidth);
                        Config.GainHeaderWidth = Utility.ParseDoubleElement(element, "GainHeaderWidth", Config.GainHeaderWidth);

                        Config.TimeHeaderVisible = Utility.ParseBoolElement(element, "TimeHeaderVisible", Config.TimeHeaderVisible);
                        Config.ChannelHeaderVisible = Utility.ParseBoolElement(element, "ChannelHeaderVisible", Config.ChannelHeaderVisible);
                        Config.BitHeaderVisible = Utility.ParseBoolElement(element, "BitHeaderVisible", Config.BitHeaderVisible);
                        Config.RateHeaderVisible = Utility.ParseBoolElement(element, "RateHeaderVisible", Config.RateHeaderVisible);
                        Config.RMSHeaderVisible = Utility.ParseBoolElement(element, "RMSHeaderVisible", Config.RMSHeaderVisible);
                        Config.PlayStartHeaderVisible = Utility.ParseBoolElement(element, "PlayStartHeaderVisible", Config.PlayStartHeaderVisible);
                        Config.PlayEndHeaderVisible = Utility.ParseBoolElement(element, "PlayEndHeaderVisible", Config.PlayEndHeaderVisible);
                    }
                    else if (element.Name == "Recent")
                    {
                        // Descendants finds Filename elements at any depth under Recent. The paths
                        // are appended to RecentFiles in file order, without removing duplicates
                        // or limiting the count.
                        IEnumerable<System.Xml.Linq.XElement> filenames = from x in element.Descendants("Filename") select x;

                        foreach (System.Xml.Linq.XElement file in filenames)
                        {
                            // Paths of lists that were deleted or moved since the last run are
                            // dropped here, so the Open Recent menu shows only files that exist.
                            if (System.IO.File.Exists(file.Value))
                                Config.RecentFiles.Add(file.Value);
                        }
                    }
                    else if (element.Name == "Sound")
                    {
                        Config.PlaybackDeviceName = Utility.ParseStringElement(element, "PlaybackDeviceName", Config.PlaybackDeviceName);
                        Config.PlaybackFrequency = Utility.ParseIntElement(element, "PlaybackFrequency", Config.PlaybackFrequency);
                        // The volume goes straight into the engine's master gain rather than into
                        // Config; Window_Loaded later copies it into the volume bar.
                        BassEngine.MasterGain = Utility.ParseFloatElement(element, "Volume", BassEngine.MasterGain);
                        // Handle 0 is passed because no stream exists yet at load time;
                        // Window_Loaded then reads BassEngine.IsLoop back to set the menu check
                        // and button image.
                        BassEngine.SetLoop(Utility.ParseBoolElement(element, "Loop", false),0);
                        mnSelectToPlay.IsChecked = Utility.ParseBoolElement(element, "SelectToPlay", mnSelectToPlay.IsChecked);
                    }
                    else if (element.Name == "Process")
                    {
                        Config.BounceOverwrite = Utility.ParseBoolElement(element, "BounceOverwrite", Config.BounceOverwrite);
                        Config.OutputDirectory = Utility.ParseStringElement(element, "OutputDirectory", Config.OutputDirectory);
                        // ParseEnumElement returns an object, so the result is cast back to the
                        // enum type; the current value is the fallback for an unknown or missing
                        // name.
                        Config.EncodeFormat = (BassEngine.EncodeFormat)Utility.ParseEnumElement(element, typeof(BassEngine.EncodeFormat), "EncodeFormat", Config.EncodeFormat);
                        Config.EncodeBitrate = Utility.ParseIntElement(element, "EncodeBitrate", Config.EncodeBitrate);
                        Config.GainChangeLargeInterval = Utility.ParseFloatElement(element, "GainChangeLargeInterval", Config.GainChangeLargeInterval);
                        Config.GainChangeSmallInterval = Utility.ParseFloatElement(element, "GainChangeSmallInterval", Config.GainChangeSmallInterval);
                        WaveControl.Config.EnvelopePenSize = Utility.ParseIntElement(element, "EnvelopePenSize", WaveControl.Config.EnvelopePenSize);
                        WaveControl.Config.EnvelopeGainChangeInterval = Utility.ParseFloatElement(element, "EnvelopeGainChangeInterval", WaveControl.Config.EnvelopeGainChangeInterval);
                        // Cache and silence settings belong to SourceDataModel's own static
                        // Config, but they are kept in this file under Process as well.
                        SourceDataModel.Config.UseCache = Utility.ParseBoolElement(element, "UseCache", SourceDataModel.Config.UseCache);
                        Config.CacheClearDays = Utility.ParseIntElement(element, "CacheClearDays", Config.CacheClearDays);
                        // The silence level is stored as a linear gain; Command_Setting shows it
                        // in decibels.
                        SourceDataModel.Config.SilenceLevel = Utility.ParseFloatElement(element, "SilenceLevel", SourceDataModel.Config.SilenceLevel);
                        Config.ExternalApplication = Utility.ParseStringElement(element, "ExternalApplication", Config.ExternalApplication);
                        WaveControl.Config.EnveropeEditMode = Utility.ParseBoolElement(element, "EnveropeEditMode", WaveControl.Config.EnveropeEditMode);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Builds a new XML document on every call and overwrites config.xml, so anything in the
        /// file that is not written below is lost. Element names and groups mirror LoadConfig
        /// exactly, and a renamed element here would no longer be read back. It is called from
        /// Window_Closed.
        /// </summary>
        private void SaveConfig()
        {
            string filename = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]), "config.xml");

            System.Xml.Linq.XDocument document = new System.Xml.Linq.XDocument(new System.Xml.Linq.XDeclaration("1.0", "utf-8", "yes"));
            document.Add(new System.Xml.Linq.XElement("Config"));

            System.Xml.Linq.XElement windowElement = new System.Xml.Linq.XElement("Window");
            windowElement.Add(new System.Xml.Linq.XElement("Top", Top));
            windowElement.Add(new System.Xml.Linq.XElement("Left", Left));
            // ActualWidth and ActualHeight are the rendered size. A maximized window saves Width and
            // Height instead, its normal size, along with IsMaximized.
            windowElement.Add(new System.Xml.Linq.XElement("Width", WindowState == WindowState.Maximized ? Width : ActualWidth));
            windowElement.Add(new System.Xml.Linq.XElement("Height", WindowState == WindowState.Maximized ? Height : ActualHeight));
            // LoadConfig maximizes the window after restoring the size when this is true.
            windowElement.Add(new System.Xml.Linq.XElement("IsMaximized", (WindowState == WindowState.Maximized)));
            document.Root.Add(windowElement);

            System.Xml.Linq.XElement viewElement = new System.Xml.Linq.XElement("View");
            viewElement.Add(new System.Xml.Linq.XElement("FilenameHeaderWidth", Config.FilenameHeaderWidth));
            viewElement.Add(new System.Xml.Linq.XElement("TimeHeaderWidth", Config.TimeHeaderWidth));
            viewElement.Add(new System.Xml.Linq.XElement("ChannelHeaderWidth", Config.ChannelHeaderWidth));
            viewElement.Add(new System.Xml.Linq.XElement("BitHeaderWidth", Config.BitHeaderWidth));
            viewElement.Add(new System.Xml.Linq.XElement("RateHeaderWidth", Config.RateHeaderWidth));
            viewElement.Add(new System.Xml.Linq.XElement("PlayStartHeaderWidth", Config.PlayStartHeaderWidth));
            viewElement.Add(new System.Xml.Linq.XElement("PlayEndHeaderWidth", Config.PlayEndHeaderWidth));
            viewElement.Add(new System.Xml.Linq.XElement("RMSHeaderWidth", Config.RMSHeaderWidth));
            viewElement.Add(new System.Xml.Linq.XElement("GainHeaderWidth", Config.GainHeaderWidth));

            viewElement.Add(new System.Xml.Linq.XElement("TimeHeaderVisible", Config.TimeHeaderVisible));
            viewElement.Add(new System.Xml.Linq.XElement("ChannelHeaderVisible", Config.ChannelHeaderVisible));
            viewElement.Add(new System.Xml.Linq.XElement("BitHeaderVisible", Config.BitHeaderVisible));
            viewElement.Add(new System.Xml.Linq.XElement("RateHeaderVisible", Config.RateHeaderVisible));
            viewElement.Add(new System.Xml.Linq.XElement("PlayStartHeaderVisible", Config.PlayStartHeaderVisible));
            viewElement.Add(new System.Xml.Linq.XElement("PlayEndHeaderVisible", Config.PlayEndHeaderVisible));
            viewElement.Add(new System.Xml.Linq.XElement("RMSHeaderVisible", Config.RMSHeaderVisible));
            document.Root.Add(viewElement);

            System.Xml.Linq.XElement recentElement = new System.Xml.Linq.XElement("Recent");
            // Only lists that still exist are written, matching the check LoadConfig makes when
            // reading them back.
            foreach (string file in Config.RecentFiles)
            {
                if (System.IO.File.Exists(file))
                    recentElement.Add(new System.Xml.Linq.XElement("Filename", file));
            }
            document.Root.Add(recentElement);

            System.Xml.Linq.XElement soundElement = new System.Xml.Linq.XElement("Sound");
            soundElement.Add(new System.Xml.Linq.XElement("PlaybackDeviceName", Config.PlaybackDeviceName));
            soundElement.Add(new System.Xml.Linq.XElement("PlaybackFrequency", Config.PlaybackFrequency));
            // Volume is taken from the engine, and Loop from the menu check, because those are
            // where the current states live.
            soundElement.Add(new System.Xml.Linq.XElement("Volume", BassEngine.MasterGain));
            soundElement.Add(new System.Xml.Linq.XElement("Loop", mnLoop.IsChecked));
            soundElement.Add(new System.Xml.Linq.XElement("SelectToPlay", mnSelectToPlay.IsChecked));
            document.Root.Add(soundElement);

            System.Xml.Linq.XElement processElement = new System.Xml.Linq.XElement("Process");
            processElement.Add(new System.Xml.Linq.XElement("OutputDirectory", Config.OutputDirectory));
            processElement.Add(new System.Xml.Linq.XElement("BounceOverwrite", Config.BounceOverwrite));
            processElement.Add(new System.Xml.Linq.XElement("EncodeFormat", Config.EncodeFormat));
            processElement.Add(new System.Xml.Linq.XElement("EncodeBitrate", Config.EncodeBitrate));
            processElement.Add(new System.Xml.Linq.XElement("GainChangeLargeInterval", Config.GainChangeLargeInterval));
            processElement.Add(new System.Xml.Linq.XElement("GainChangeSmallInterval", Config.GainChangeSmallInterval));
            processElement.Add(new System.Xml.Linq.XElement("EnvelopePenSize", WaveControl.Config.EnvelopePenSize));
            processElement.Add(new System.Xml.Linq.XElement("EnvelopeGainChangeInterval", WaveControl.Config.EnvelopeGainChangeInterval));
            processElement.Add(new System.Xml.Linq.XElement("UseCache", SourceDataModel.Config.UseCache));
            processElement.Add(new System.Xml.Linq.XElement("CacheClearDays", Config.CacheClearDays));
            processElement.Add(new System.Xml.Linq.XElement("SilenceLevel", SourceDataModel.Config.SilenceLevel));
            processElement.Add(new System.Xml.Linq.XElement("ExternalApplication", Config.ExternalApplication));
            processElement.Add(new System.Xml.Linq.XElement("EnveropeEditMode", WaveControl.Config.EnveropeEditMode));
            document.Root.Add(processElement);

            // A failed save, for example in a read-only folder, only shows the exception message;
            // the settings of this session are then not kept.
            try
            {
                document.Save(filename);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Builds the title from the list file name without folder or extension: for a list saved
        /// as drums.vlist it reads "drums - Volt", and "* drums - Volt" while there are unsaved
        /// edits.
        /// </summary>
        private void UpdateTitle()
        {
            if (_voltFilename == string.Empty)
            {
                Title = "(Untitled) - Volt";
            }
            else
            {
                // ChangeExtension with null removes the extension together with its dot.
                Title = System.IO.Path.ChangeExtension(System.IO.Path.GetFileName(_voltFilename), null) + " - Volt";
            }

            if (_viewModel.IsEdited)
            {
                Title = "* " + Title;
            }
        }

        /// <summary>
        /// Shows either the total count or the selection count in the status text: with no
        /// selection and 12 rows it reads "12 files", with 3 of 12 selected it reads "3/12 files
        /// selected".
        /// </summary>
        private void UpdateInfo()
        {
            // SelectedItem is null exactly when nothing is selected, so this picks between the
            // total and the selection wording.
            if (sourceListView.SelectedItem == null)
            {
                if (_viewModel.Models.Count == 0)
                {
                    infoTextBlock.Text = "no file";
                }
                else if (_viewModel.Models.Count == 1)
                {
                    infoTextBlock.Text = "1 file";
                }
                else
                {
                    infoTextBlock.Text = _viewModel.Models.Count.ToString() + " files";
                }
            }
            else
            {
                if (sourceListView.SelectedItems.Count == 1)
                {
                    infoTextBlock.Text = "1/" + _viewModel.Models.Count.ToString() + " file selected";
                }
                else
                {
                    infoTextBlock.Text = sourceListView.SelectedItems.Count.ToString() + "/" + _viewModel.Models.Count.ToString() + " files selected";
                }
            }
        }

        /// <summary>
        /// Builds the row container style in code. Each row's background is bound to its model's
        /// RMSColorBrush, and the template is a Border around a GridViewRowPresenter whose border
        /// brush is switched by the selection triggers. It ends by calling SetView, so the columns
        /// exist once the style is in place; Window_Loaded calls it once.
        /// </summary>
        private void SetStyle()
        {
            Style style = new Style();
            style.TargetType = typeof(ListViewItem);

            style.Setters.Add(new Setter(ListViewItem.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            style.Setters.Add(new Setter(ListViewItem.SnapsToDevicePixelsProperty, true));
            // The negative bottom margin pulls each following row up by 2 pixels, so the 2-pixel
            // borders of neighbouring rows overlap instead of adding up.
            style.Setters.Add(new Setter(ListViewItem.MarginProperty, new Thickness(0, 0, 0, -2)));

            // Attached through the style so every row raises the handler; the handler plays only
            // when exactly one row is selected.
            style.Setters.Add(new EventSetter(ListViewItem.MouseDoubleClickEvent, new MouseButtonEventHandler(ListViewItem_MouseDoubleClick)));
            style.Setters.Add(new Setter(ListViewItem.BackgroundProperty, new Binding("RMSColorBrush")));

            // The Border is named so the triggers below can target it through the "Border" target
            // name.
            FrameworkElementFactory borderElementFactory = new FrameworkElementFactory(typeof(Border));
            borderElementFactory.Name = "Border";
            borderElementFactory.SetValue(Border.PaddingProperty, new Thickness(2));
            borderElementFactory.SetValue(Border.BorderThicknessProperty, new Thickness(2));
            borderElementFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            borderElementFactory.SetValue(Border.SnapsToDevicePixelsProperty, true);
            borderElementFactory.SetValue(Border.BackgroundProperty, new Binding("RMSColorBrush"));
            borderElementFactory.SetValue(Border.BorderBrushProperty, _normalBorderBrush);

            FrameworkElementFactory presenterElementFactory = new FrameworkElementFactory(typeof(GridViewRowPresenter));
            presenterElementFactory.Name = "GridViewRowPresenter";
            presenterElementFactory.SetValue(GridViewRowPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderElementFactory.AppendChild(presenterElementFactory);

            // Both triggers rebind the background to RMSColorBrush; they differ only in the border
            // brush, so a selected row keeps its RMS colour and is marked by the red border alone.
            MultiTrigger normalTrigger = new MultiTrigger();
            normalTrigger.Conditions.Add(new Condition(ListViewItem.IsSelectedProperty, false));
            normalTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new Binding("RMSColorBrush"), "Border"));
            normalTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, _normalBorderBrush, "Border"));

            MultiTrigger focusedTrigger = new MultiTrigger();
            focusedTrigger.Conditions.Add(new Condition(ListViewItem.IsSelectedProperty, true));
            focusedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new Binding("RMSColorBrush"), "Border"));
            focusedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, _selectedBorderBrush, "Border"));

            ControlTemplate controlTemplate = new ControlTemplate();
            controlTemplate.TargetType = typeof(ListViewItem);
            controlTemplate.VisualTree = borderElementFactory;
            controlTemplate.Triggers.Add(normalTrigger);
            controlTemplate.Triggers.Add(focusedTrigger);

            // Replacing the template removes the default selection highlight of ListViewItem,
            // which is why selection is shown only by the border triggers above.
            style.Setters.Add(new Setter(ListViewItem.TemplateProperty, controlTemplate));

            sourceListView.ItemContainerStyle = style;

            SetView();
        }

        /// <summary>
        /// Rebuilds the whole GridView from Config on every call: at startup through SetStyle and
        /// after each visibility change from the header menu. Columns always come in this order:
        /// edited marker, filename, the optional columns whose flags are set, wave, gain. Each
        /// header's Tag holds the sort key used by Header_MouseLeftButtonDown and
        /// Header_SizeChanged.
        /// </summary>
        private void SetView()
        {
            // Raised for the whole rebuild so that Header_SizeChanged ignores size events while
            // this flag is set.
            _columnWidthUpdating = true;

            GridView view = new GridView();

            // Marker column: IsEditedConverter turns each model's IsEdited into the cell text, and
            // the width is a fixed 30 that is neither stored nor restored.
            GridViewColumn changeColumn = new GridViewColumn();
            FrameworkElementFactory changeElment = new FrameworkElementFactory(typeof(TextBlock));
            Binding changeBinding = new Binding("IsEdited");
            changeBinding.Converter = new IsEditedConverter();
            changeElment.SetBinding(TextBlock.TextProperty, changeBinding);
            changeElment.SetValue(TextBlock.ForegroundProperty, new Binding("TextBrush"));
            changeElment.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
            changeElment.SetValue(TextBlock.MarginProperty, new Thickness(2, 0, 0, 0));
            changeColumn.CellTemplate = new DataTemplate();
            changeColumn.CellTemplate.VisualTree = changeElment;
            changeColumn.CellTemplate.DataType = typeof(SourceDataModel);
            changeColumn.Width = 30;

            GridViewColumnHeader changeHeader = new GridViewColumnHeader();
            // The IsEdited sort key makes the marker column sortable; Header_SizeChanged has no
            // case for it, so its width is never written to Config.
            SetHeaderContent(changeHeader, string.Empty, SourceDataModelCollection.SortKey.IsEdited);
            changeColumn.Header = changeHeader;
            view.Columns.Add(changeColumn);
            
            // The filename column is built unconditionally, so the list always keeps at least the
            // marker, filename, wave and gain columns whatever the visibility flags say.
            GridViewColumn filenameColumn = new GridViewColumn();
            FrameworkElementFactory filenameElment = new FrameworkElementFactory(typeof(TextBlock));
            filenameElment.SetBinding(TextBlock.TextProperty, new Binding("FilenameNoDirectory"));
            filenameElment.SetValue(TextBlock.ForegroundProperty, new Binding("TextBrush"));
            filenameElment.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
            filenameElment.SetValue(TextBlock.MarginProperty, new Thickness(2, 0, 0, 0));
            filenameColumn.CellTemplate = new DataTemplate();
            filenameColumn.CellTemplate.VisualTree = filenameElment;
            filenameColumn.CellTemplate.DataType = typeof(SourceDataModel);
            filenameColumn.Width = Config.FilenameHeaderWidth;

            GridViewColumnHeader filenameHeader = new GridViewColumnHeader();
            SetHeaderContent(filenameHeader, Config.FilenameHeaderText, SourceDataModelCollection.SortKey.Filename);
            filenameColumn.Header = filenameHeader;
            view.Columns.Add(filenameColumn);

            if (Config.TimeHeaderVisible)
            {
                GridViewColumn timeColumn = new GridViewColumn();
                FrameworkElementFactory timeElment = new FrameworkElementFactory(typeof(TextBlock));
                // Numeric columns (time, bit, rate, play range, RMS, gain) set right alignment and
                // stretch so their digits line up on the right edge of the cell.
                timeElment.SetBinding(TextBlock.TextProperty, new Binding("LengthText"));
                timeElment.SetValue(TextBlock.ForegroundProperty, new Binding("TextBrush"));
                timeElment.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
                timeElment.SetValue(TextBlock.MarginProperty, new Thickness(2, 0, 0, 0));
                timeElment.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
                timeElment.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
                timeColumn.CellTemplate = new DataTemplate();
                timeColumn.CellTemplate.VisualTree = timeElment;
                timeColumn.CellTemplate.DataType = typeof(SourceDataModel);
                timeColumn.Width = Config.TimeHeaderWidth;

                GridViewColumnHeader timeHeader = new GridViewColumnHeader();
                SetHeaderContent(timeHeader, Config.TimeHeaderText, SourceDataModelCollection.SortKey.Time);
                timeColumn.Header = timeHeader;
                view.Columns.Add(timeColumn);
            }

            if (Config.ChannelHeaderVisible)
            {
                GridViewColumn channelColumn = new GridViewColumn();
                FrameworkElementFactory channelElment = new FrameworkElementFactory(typeof(TextBlock));
                channelElment.SetBinding(TextBlock.TextProperty, new Binding("ChannelText"));
                channelElment.SetValue(TextBlock.ForegroundProperty, new Binding("TextBrush"));
                channelElment.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
                channelElment.SetValue(TextBlock.MarginProperty, new Thickness(2, 0, 0, 0));
                channelColumn.CellTemplate = new DataTemplate();
                channelColumn.CellTemplate.VisualTree = channelElment;
                channelColumn.CellTemplate.DataType = typeof(SourceDataModel);
                channelColumn.Width = Config.ChannelHeaderWidth; // 意図的にこの位置に入れてる

                GridViewColumnHeader channelHeader = new GridViewColumnHeader();
                SetHeaderContent(channelHeader, Config.ChannelHeaderText, SourceDataModelCollection.SortKey.Channel);
                channelColumn.Header = channelHeader;
                view.Columns.Add(channelColumn);
            }

            if (Config.BitHeaderVisible)
            {
                GridViewColumn bitColumn = new GridViewColumn();
                FrameworkElementFactory bitElment = new FrameworkElementFactory(typeof(TextBlock));
                bitElment.SetBinding(TextBlock.TextProperty, new Binding("Bit"));
                bitElment.SetValue(TextBlock.ForegroundProperty, new Binding("TextBrush"));
                bitElment.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
                bitElment.SetValue(TextBlock.MarginProperty, new Thickness(2, 0, 0, 0));
                bitElment.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
                bitElment.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
                bitColumn.CellTemplate = new DataTemplate();
                bitColumn.CellTemplate.VisualTree = bitElment;
                bitColumn.CellTemplate.DataType = typeof(SourceDataModel);
                bitColumn.Width = Config.BitHeaderWidth;

                GridViewColumnHeader bitHeader = new GridViewColumnHeader();
                SetHeaderContent(bitHeader, Config.BitHeaderText, SourceDataModelCollection.SortKey.Bit);
                bitColumn.Header = bitHeader;
                view.Columns.Add(bitColumn);
            }

            if (Config.RateHeaderVisible)
            {
                GridViewColumn rateColumn = new GridViewColumn();
                FrameworkElementFactory rateElment = new FrameworkElementFactory(typeof(TextBlock));
                rateElment.SetBinding(TextBlock.TextProperty, new Binding("Rate"));
                rateElment.SetValue(TextBlock.ForegroundProperty, new Binding("TextBrush"));
                rateElment.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
                rateElment.SetValue(TextBlock.MarginProperty, new Thickness(2, 0, 0, 0));
                rateElment.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
                rateElment.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
                rateColumn.CellTemplate = new DataTemplate();
                rateColumn.CellTemplate.VisualTree = rateElment;
                rateColumn.CellTemplate.DataType = typeof(SourceDataModel);
                rateColumn.Width = Config.RateHeaderWidth;

                GridViewColumnHeader rateHeader = new GridViewColumnHeader();
                SetHeaderContent(rateHeader, Config.RateHeaderText, SourceDataModelCollection.SortKey.Rate);
                rateColumn.Header = rateHeader;
                view.Columns.Add(rateColumn);
            }

            if (Config.PlayStartHeaderVisible)
            {
                GridViewColumn playStartColumn = new GridViewColumn();
                FrameworkElementFactory playStartElment = new FrameworkElementFactory(typeof(TextBlock));
                playStartElment.SetBinding(TextBlock.TextProperty, new Binding("PlayStartText"));
                playStartElment.SetValue(TextBlock.ForegroundProperty, new Binding("TextBrush"));
                playStartElment.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
                playStartElment.SetValue(TextBlock.MarginProperty, new Thickness(2, 0, 0, 0));
                playStartElment.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
                playStartElment.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
                playStartColumn.CellTemplate = new DataTemplate();
                playStartColumn.CellTemplate.VisualTree = playStartElment;
                playStartColumn.CellTemplate.DataType = typeof(SourceDataModel);
                playStartColumn.Width = Config.PlayStartHeaderWidth;

                GridViewColumnHeader playStartHeader = new GridViewColumnHeader();
                SetHeaderContent(playStartHeader, Config.PlayStartHeaderText, SourceDataModelCollection.SortKey.PlayStart);
                playStartColumn.Header = playStartHeader;
                view.Columns.Add(playStartColumn);
            }

            if (Config.PlayEndHeaderVisible)
            {
                GridViewColumn playEndColumn = new GridViewColumn();
                FrameworkElementFactory playEndElment = new FrameworkElementFactory(typeof(TextBlock));
                playEndElment.SetBinding(TextBlock.TextProperty, new Binding("PlayEndText"));
                playEndElment.SetValue(TextBlock.ForegroundProperty, new Binding("TextBrush"));
                playEndElment.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
                playEndElment.SetValue(TextBlock.MarginProperty, new Thickness(2, 0, 0, 0));
                playEndElment.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
                playEndElment.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
                playEndColumn.CellTemplate = new DataTemplate();
                playEndColumn.CellTemplate.VisualTree = playEndElment;
                playEndColumn.CellTemplate.DataType = typeof(SourceDataModel);
                playEndColumn.Width = Config.PlayEndHeaderWidth;

                GridViewColumnHeader playEndHeader = new GridViewColumnHeader();
                SetHeaderContent(playEndHeader, Config.PlayEndHeaderText, SourceDataModelCollection.SortKey.PlayEnd);
                playEndColumn.Header = playEndHeader;
                view.Columns.Add(playEndColumn);
            }

            if (Config.RMSHeaderVisible)
            {
                GridViewColumn rmsColumn = new GridViewColumn();
                FrameworkElementFactory rmsElment = new FrameworkElementFactory(typeof(TextBlock));
                rmsElment.SetBinding(TextBlock.TextProperty, new Binding("RMSText"));
                rmsElment.SetValue(TextBlock.ForegroundProperty, new Binding("TextBrush"));
                rmsElment.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
                rmsElment.SetValue(TextBlock.MarginProperty, new Thickness(2, 0, 0, 0));
                rmsElment.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
                rmsElment.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
                rmsColumn.CellTemplate = new DataTemplate();
                rmsColumn.CellTemplate.VisualTree = rmsElment;
                rmsColumn.CellTemplate.DataType = typeof(SourceDataModel);
                rmsColumn.Width = Config.RMSHeaderWidth;

                GridViewColumnHeader rmsHeader = new GridViewColumnHeader();
                SetHeaderContent(rmsHeader, Config.RMSHeaderText, SourceDataModelCollection.SortKey.RMS);
                rmsColumn.Header = rmsHeader;
                view.Columns.Add(rmsColumn);
            }

            // The wave cell is a WaveControl bound to the model's colour buffer, the model itself
            // and its progress. Its width is the configured wave width plus 20 and is not saved.
            GridViewColumn waveColumn = new GridViewColumn();
            FrameworkElementFactory waveElement = new FrameworkElementFactory(typeof(WaveControl));
            waveElement.SetBinding(WaveControl.WaveColorBufferProperty, new Binding("WaveColorBuffer"));
            waveElement.SetBinding(WaveControl.ModelProperty, new Binding("Model"));
            waveElement.SetBinding(WaveControl.ProgressProperty, new Binding("Progress"));
            waveElement.SetValue(TextBlock.MarginProperty, new Thickness(2, 0, 0, 0));
            waveColumn.CellTemplate = new DataTemplate();
            waveColumn.CellTemplate.VisualTree = waveElement;
            waveColumn.CellTemplate.DataType = typeof(SourceDataModel);
            waveColumn.Width = WaveControl.Config.WaveWidth + 20;

            GridViewColumnHeader waveHeader = new GridViewColumnHeader();
            // A null tag marks the wave column as unsortable: Header_MouseLeftButtonDown returns
            // at once, and Header_SizeChanged marks its size events as handled without storing
            // anything.
            SetHeaderContent(waveHeader, Config.WaveHeaderText, null);
            waveColumn.Header = waveHeader;
            view.Columns.Add(waveColumn);

            GridViewColumn gainColumn = new GridViewColumn();
            FrameworkElementFactory gainElment = new FrameworkElementFactory(typeof(TextBlock));
            gainElment.SetBinding(TextBlock.TextProperty, new Binding("GainText"));
            // The gain text takes its colour from GainTextBrush instead of the TextBrush used by
            // every other column.
            gainElment.SetValue(TextBlock.ForegroundProperty, new Binding("GainTextBrush"));
            gainElment.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
            gainElment.SetValue(TextBlock.MarginProperty, new Thickness(2, 0, 0, 0));
            gainElment.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
            gainElment.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            gainColumn.CellTemplate = new DataTemplate();
            gainColumn.CellTemplate.VisualTree = gainElment;
            gainColumn.CellTemplate.DataType = typeof(SourceDataModel);
            gainColumn.Width = Config.GainHeaderWidth;

            GridViewColumnHeader gainHeader = new GridViewColumnHeader();
            SetHeaderContent(gainHeader, Config.GainHeaderText, SourceDataModelCollection.SortKey.Gain);
            gainColumn.Header = gainHeader;
            view.Columns.Add(gainColumn);

            // Assigning a new GridView drops the previous columns and headers together with the
            // handlers SetHeaderContent attached to them.
            sourceListView.View = view;

            _columnWidthUpdating = false;
        }

        /// <summary>
        /// Gives a column header its click, right-click and size handlers, its sort key in Tag, and
        /// a DockPanel holding the caption. It runs for every header each time SetView rebuilds,
        /// because the headers are new objects each time.
        /// </summary>
        private void SetHeaderContent(GridViewColumnHeader header, string text, object tag)
        {
            header.MouseLeftButtonDown += new MouseButtonEventHandler(Header_MouseLeftButtonDown);
            header.MouseRightButtonDown += new MouseButtonEventHandler(Header_MouseRightButtonDown);
            header.SizeChanged += new SizeChangedEventHandler(Header_SizeChanged);
            header.Tag = tag;

            DockPanel panel = new DockPanel();

            TextBlock txt = new TextBlock();
            txt.Text = text;
            txt.TextAlignment = TextAlignment.Left;
            // The caption is left aligned, and the 10-pixel right padding keeps the text clear of
            // the column's resize edge.
            txt.Padding = new Thickness(2, 0, 10, 0);

            panel.Children.Add(txt);
            header.Content = panel;
        }

        /// <summary>
        /// Fills the header context menu once from Window_Loaded; items and Click handlers are
        /// added rather than replaced. The leading underscore makes the first letter of each
        /// caption its access key, so "_Time" is chosen with T.
        /// </summary>
        private void SetMenu()
        {
            _timeMenu.Header = "_" + Config.TimeHeaderText;
            _channelMenu.Header = "_" + Config.ChannelHeaderText;
            _bitMenu.Header = "_" + Config.BitHeaderText;
            _rateMenu.Header = "_" + Config.RateHeaderText;
            _playStartMenu.Header = "_" + Config.PlayStartHeaderText;
            _playEndMenu.Header = "_" + Config.PlayEndHeaderText;
            _rmsMenu.Header = "_" + Config.RMSHeaderText;

            _timeMenu.Click += new RoutedEventHandler(HeaderMenu_Click);
            _channelMenu.Click += new RoutedEventHandler(HeaderMenu_Click);
            _bitMenu.Click += new RoutedEventHandler(HeaderMenu_Click);
            _rateMenu.Click += new RoutedEventHandler(HeaderMenu_Click);
            _playStartMenu.Click += new RoutedEventHandler(HeaderMenu_Click);
            _playEndMenu.Click += new RoutedEventHandler(HeaderMenu_Click);
            _rmsMenu.Click += new RoutedEventHandler(HeaderMenu_Click);

            _headerMenu.Items.Add(_timeMenu);
            _headerMenu.Items.Add(_channelMenu);
            _headerMenu.Items.Add(_bitMenu);
            _headerMenu.Items.Add(_rateMenu);
            _headerMenu.Items.Add(_playStartMenu);
            _headerMenu.Items.Add(_playEndMenu);
            _headerMenu.Items.Add(_rmsMenu);

            MenuItem allMenu = new MenuItem();
            // The underscore before "ll" makes the second letter the access key of this item.
            allMenu.Header = "A_ll";
            allMenu.Click += new RoutedEventHandler(allMenu_Click);
            _headerMenu.Items.Add(new Separator());
            _headerMenu.Items.Add(allMenu);
        }

        /// <summary>
        /// Opens a list file and reports whether it loaded. A missing file returns false at once.
        /// The current list is closed first, which may ask about unsaved edits. On success the path
        /// moves to the front of the recent files; on failure the list is cleared and the window
        /// returns to the untitled state.
        /// </summary>
        private bool LoadList(string filename)
        {
            if (!File.Exists(filename))
                return false;

            // The current list goes through Command_Close first, which may ask about unsaved
            // edits. When they remain (the user declined), nothing is loaded.
            Command_Close(this, null);
            // Edits still present after Command_Close mean the user kept the current list, so the
            // new file is not loaded.
            if (_viewModel.IsEdited)
                return false;

            Cursor = Cursors.Wait;

            // The path and title are set before loading, so the title already shows the new name
            // while the wait cursor is up; the failure branch sets them back to untitled.
            _voltFilename = filename;
            UpdateTitle();
            
            // ファイルを読み込みモデルを作成
            if (_viewModel.LoadList(filename))
            {
                Cursor = null;

                // 直下のリストから削除
                for (int i = 0; i < Config.RecentFiles.Count; i++)
                {
                    // The comparison ignores case, so "Mix.vlist" and "mix.vlist" count as the
                    // same entry and only one of them stays in the list.
                    if (string.Compare(Config.RecentFiles[i], filename, true) == 0)
                    {
                        Config.RecentFiles.RemoveAt(i);
                        break;
                    }
                }

                // Inserting at index 0 keeps RecentFiles ordered newest first, which is the order
                // the Open Recent submenu shows.
                Config.RecentFiles.Insert(0, filename);

                // After the insert there are at most 11 entries, so dropping one from the end
                // keeps 10: with 10 entries and a new path the count becomes 11 and the oldest
                // entry goes.
                if (Config.RecentFiles.Count > 10)
                    Config.RecentFiles.RemoveAt(Config.RecentFiles.Count - 1);

                UpdateInfo();

                return true;
            }
            else
            {
                // A list that failed to load may have added some models, so they are cleared
                // before the window returns to the untitled state.
                _viewModel.ClearModels();

                _voltFilename = string.Empty;
                UpdateTitle();

                Cursor = null;
                UpdateInfo();

                return false;
            }
        }

        /// <summary>
        /// Saves the list through the view model and reports success. Only on success does the path
        /// become the current list file and move to the front of the recent files, capped at 10 as
        /// in LoadList; a failure leaves the path, the title and the recent list unchanged.
        /// </summary>
        private bool SaveList(string filename)
        {
            Cursor = Cursors.Wait;

            if (_viewModel.SaveList(filename))
            {
                for (int i = 0; i < Config.RecentFiles.Count; i++)
                {
                    if (string.Compare(Config.RecentFiles[i], filename, true) == 0)
                    {
                        Config.RecentFiles.RemoveAt(i);
                        break;
                    }
                }
                Config.RecentFiles.Insert(0, filename);

                if (Config.RecentFiles.Count > 10)
                    Config.RecentFiles.RemoveAt(Config.RecentFiles.Count - 1);

                _voltFilename = filename;
                UpdateTitle();

                Cursor = null;
                return true;
            }
            else
            {
                Cursor = null;
                return false;
            }
        }

        /// <summary>
        /// Records the file name of every selected row so RestoreSelectFiles can find the same rows
        /// again after the collection has been reordered.
        /// </summary>
        public void BackupSelectFiles()
        {
            _selectedFiles.Clear();

            foreach (SourceDataModel model in sourceListView.SelectedItems)
            {
                _selectedFiles.Add(model.Filename);
            }
        }

        /// <summary>
        /// Selects again every row whose file name was recorded by BackupSelectFiles, then scrolls
        /// to and focuses the first selected row. An empty record leaves the current selection
        /// alone. If the same file appears in several rows, all of them are selected.
        /// </summary>
        public void RestoreSelectFiles()
        {
            if (_selectedFiles.Count == 0)
                return;

            // The query is deferred, so it runs during the foreach below, after the old selection
            // has been cleared; each row costs a linear search of _selectedFiles.
            IEnumerable<SourceDataModel> models = from x in sourceListView.Items.Cast<SourceDataModel>() where _selectedFiles.Contains(x.Filename) select x;

            sourceListView.SelectedItems.Clear();
            foreach (SourceDataModel model in models)
            {
                sourceListView.SelectedItems.Add(model);
            }

            // The container is looked up only after ScrollIntoView and UpdateLayout, because a
            // virtualized row has no container until layout has brought it into view.
            if (sourceListView.SelectedItem != null)
            {
                sourceListView.ScrollIntoView(sourceListView.SelectedItem);
                sourceListView.UpdateLayout();

                ListBoxItem item = (ListBoxItem)sourceListView.ItemContainerGenerator.ContainerFromItem(sourceListView.SelectedItem);
                if (item != null)
                    item.Focus();
            }
        }

        /// <summary>
        /// Creates the window's routed commands with menu text and keyboard gestures, assigns them
        /// to the main menu items and the row popup items, and binds each to its handler. The
        /// bindings have no CanExecute handler, and WPF then treats a bound command as always
        /// executable, so each handler checks the selection itself. Plain keys such as Space, R,
        /// the arrows and digits are handled in Window_PreviewKeyDown; the InputGestureText lines
        /// below only display them.
        /// </summary>
        private void SetCommand()
        {
            RoutedUICommand cmdAddAudio = new RoutedUICommand("_Add Sound Files...", "_Add Sound Files", typeof(MainWindow));
            RoutedUICommand cmdOpen = new RoutedUICommand("_Open List...", "_Open List", typeof(MainWindow));
            RoutedUICommand cmdSave = new RoutedUICommand("_Save List", "_Save List", typeof(MainWindow));
            RoutedUICommand cmdSaveAs = new RoutedUICommand("Sa_ve List As...", "Sa_ve List As", typeof(MainWindow));
            RoutedUICommand cmdClose = new RoutedUICommand("_Close List", "_Close List", typeof(MainWindow));
            RoutedUICommand cmdBounce = new RoutedUICommand("_Bounce...", "_Bounce", typeof(MainWindow));
            RoutedUICommand cmdBounceAll = new RoutedUICommand("Bo_unce All...", "Bo_unce All", typeof(MainWindow));
            RoutedUICommand cmdOutputList = new RoutedUICommand("Output Gain _Text...", "Output Gain _Text", typeof(MainWindow));
            RoutedUICommand cmdEditInExternal = new RoutedUICommand("_Edit In External Application", "_Edit In External Application", typeof(MainWindow));
            RoutedUICommand cmdShowInExplorer = new RoutedUICommand("Show In Windows _Explorer", "Show In Windows _Explorer", typeof(MainWindow));
            RoutedUICommand cmdProperty = new RoutedUICommand("_Property", "_Property", typeof(MainWindow));
            RoutedUICommand cmdSetting = new RoutedUICommand("Se_tting...", "Se_tting...", typeof(MainWindow));
            RoutedUICommand cmdQuit = new RoutedUICommand("_Quit", "_Quit", typeof(MainWindow));
            RoutedUICommand cmdUndo = new RoutedUICommand("_Undo", "_Undo", typeof(MainWindow));
            RoutedUICommand cmdRedo = new RoutedUICommand("_Redo", "_Redo", typeof(MainWindow));
            RoutedUICommand cmdDelete = new RoutedUICommand("_Delete", "_Delete", typeof(MainWindow));
            RoutedUICommand cmdSelectAll = new RoutedUICommand("_Select All", "_Select All", typeof(MainWindow));
            RoutedUICommand cmdEditParameter = new RoutedUICommand("_Edit Parameters...", "_Edit Parameters", typeof(MainWindow));
            RoutedUICommand cmdScrollIntoPlayingFile = new RoutedUICommand("Scroll To _Playing File", "Scroll To _Playing File", typeof(MainWindow));
            RoutedUICommand cmdScrollIntoReferenceFile = new RoutedUICommand("Scroll To Re_ference File", "Scroll To Re_ference File", typeof(MainWindow));
            RoutedUICommand cmdReload = new RoutedUICommand("_Reload", "_Reload", typeof(MainWindow));
            RoutedUICommand cmdReloadAll = new RoutedUICommand("Reload _All", "Reload _All", typeof(MainWindow));
            RoutedUICommand cmdIncreaseGain = new RoutedUICommand("Gain _Up", "Gain _Up", typeof(MainWindow));
            RoutedUICommand cmdDecreaseGain = new RoutedUICommand("Gain _Down", "Gain _Down", typeof(MainWindow));
            RoutedUICommand cmdIncreaseGainSmall = new RoutedUICommand("Nudge Gain U_p", "Nudge Gain U_p", typeof(MainWindow));
            RoutedUICommand cmdDecreaseGainSmall = new RoutedUICommand("Nudge Gain D_own", "Nudge Gain D_own", typeof(MainWindow));
            RoutedUICommand cmdMaxGain = new RoutedUICommand("Set Gain _Max", "Set Gain _Max", typeof(MainWindow));
            RoutedUICommand cmdResetGain = new RoutedUICommand("_Reset Gain", "cmdResetGain", typeof(MainWindow));
            RoutedUICommand cmdMaxGainAll = new RoutedUICommand("Set Gain _Max All", "cmdMaxGainAll", typeof(MainWindow));
            RoutedUICommand cmdResetGainAll = new RoutedUICommand("_Reset Gain All", "_Reset Gain", typeof(MainWindow));
            RoutedUICommand cmdFlatRMS = new RoutedUICommand("_Flat RMS", "cmdFlatRMS", typeof(MainWindow));
            RoutedUICommand cmdEnvelopeEditMode = new RoutedUICommand("_Envelope Edit", "_Envelope Edit", typeof(MainWindow));
            RoutedUICommand cmdResetEnvelope = new RoutedUICommand("Rese_t Envelope", "Rese_t Envelope", typeof(MainWindow));
            RoutedUICommand cmdPlay = new RoutedUICommand("_Play", "_Play", typeof(MainWindow));
            RoutedUICommand cmdStop = new RoutedUICommand("_Stop", "_Stop", typeof(MainWindow));
            RoutedUICommand cmdForward = new RoutedUICommand("_Forward", "_Forward", typeof(MainWindow));
            RoutedUICommand cmdRewind = new RoutedUICommand("Re_wind", "_Rewind", typeof(MainWindow));
            RoutedUICommand cmdSetReference = new RoutedUICommand("Set _Refernece", "Set _Refernece", typeof(MainWindow));
            RoutedUICommand cmdPlayReference = new RoutedUICommand("Play Referen_ce", "Play Referen_ce", typeof(MainWindow));
            RoutedUICommand cmdGoHead = new RoutedUICommand("Go to _Beginning", "Go to _Beginning", typeof(MainWindow));
            RoutedUICommand cmdGoStart = new RoutedUICommand("G_o to Play Start", "G_o to Play Start", typeof(MainWindow));
            RoutedUICommand cmdVolumeUp = new RoutedUICommand("Volume _Up", "Volume _Up", typeof(MainWindow));
            RoutedUICommand cmdVolumeDown = new RoutedUICommand("Volume _Down", "Volume _Down", typeof(MainWindow));
            RoutedUICommand cmdLoop = new RoutedUICommand("_Loop", "_Loop", typeof(MainWindow));
            RoutedUICommand cmdSelectToPlay = new RoutedUICommand("_Auto Play", "_Auto Play", typeof(MainWindow));
            RoutedUICommand cmdOnlineHelp = new RoutedUICommand("_Help", "_Help", typeof(MainWindow));
            RoutedUICommand cmdAbout = new RoutedUICommand("_About Volt...", "cmdAbout", typeof(MainWindow));

            // Ctrl+Shift+A adds files, while Ctrl+A alone selects all rows.
            cmdAddAudio.InputGestures.Add(new KeyGesture(Key.A, ModifierKeys.Control | ModifierKeys.Shift));
            cmdOpen.InputGestures.Add(new KeyGesture(Key.O, ModifierKeys.Control));
            cmdSave.InputGestures.Add(new KeyGesture(Key.S, ModifierKeys.Control));
            cmdSaveAs.InputGestures.Add(new KeyGesture(Key.S, ModifierKeys.Control | ModifierKeys.Shift));
            cmdClose.InputGestures.Add(new KeyGesture(Key.W, ModifierKeys.Control));
            cmdBounce.InputGestures.Add(new KeyGesture(Key.B, ModifierKeys.Control));
            cmdBounceAll.InputGestures.Add(new KeyGesture(Key.B, ModifierKeys.Control | ModifierKeys.Shift));
            cmdEditInExternal.InputGestures.Add(new KeyGesture(Key.O, ModifierKeys.Control | ModifierKeys.Shift));
            cmdProperty.InputGestures.Add(new KeyGesture(Key.I, ModifierKeys.Control));
            cmdQuit.InputGestures.Add(new KeyGesture(Key.Q, ModifierKeys.Control));
            cmdUndo.InputGestures.Add(new KeyGesture(Key.Z, ModifierKeys.Control));
            cmdRedo.InputGestures.Add(new KeyGesture(Key.Z, ModifierKeys.Control | ModifierKeys.Shift));
            // Both Delete and Backspace remove the selected rows.
            cmdDelete.InputGestures.Add(new KeyGesture(Key.Delete, ModifierKeys.None));
            cmdDelete.InputGestures.Add(new KeyGesture(Key.Back, ModifierKeys.None));
            cmdSelectAll.InputGestures.Add(new KeyGesture(Key.A, ModifierKeys.Control));
            cmdEditParameter.InputGestures.Add(new KeyGesture(Key.E, ModifierKeys.Control));
            cmdReload.InputGestures.Add(new KeyGesture(Key.F5, ModifierKeys.None));
            cmdReloadAll.InputGestures.Add(new KeyGesture(Key.F5, ModifierKeys.Control));
            // Shift+arrow nudges the gain by the small step, Ctrl+Right sets the maximum gain and
            // Ctrl+Left resets it; the unmodified arrows are handled in Window_PreviewKeyDown.
            cmdIncreaseGainSmall.InputGestures.Add(new KeyGesture(Key.Right, ModifierKeys.Shift));
            cmdDecreaseGainSmall.InputGestures.Add(new KeyGesture(Key.Left, ModifierKeys.Shift));
            cmdMaxGain.InputGestures.Add(new KeyGesture(Key.Right, ModifierKeys.Control));
            cmdResetGain.InputGestures.Add(new KeyGesture(Key.Left, ModifierKeys.Control));
            cmdFlatRMS.InputGestures.Add(new KeyGesture(Key.R, ModifierKeys.Control | ModifierKeys.Shift));
            // Escape stops playback; the digit 0 does the same through Window_PreviewKeyDown.
            cmdStop.InputGestures.Add(new KeyGesture(Key.Escape, ModifierKeys.None));
            cmdSetReference.InputGestures.Add(new KeyGesture(Key.R, ModifierKeys.Control));
            cmdLoop.InputGestures.Add(new KeyGesture(Key.L, ModifierKeys.Control));
            cmdSelectToPlay.InputGestures.Add(new KeyGesture(Key.T, ModifierKeys.Control));

            mnAddAudio.Command = cmdAddAudio;
            mnOpen.Command = cmdOpen;
            mnSave.Command = cmdSave;
            mnSaveAs.Command = cmdSaveAs;
            mnClose.Command = cmdClose;
            mnBounce.Command = cmdBounce;
            mnBounceAll.Command = cmdBounceAll;
            mnOutputList.Command = cmdOutputList;
            mnEditInExternal.Command = cmdEditInExternal;
            mnShowInExplorer.Command = cmdShowInExplorer;
            mnProperty.Command = cmdProperty;
            mnSetting.Command = cmdSetting;
            mnQuit.Command = cmdQuit;
            mnUndo.Command = cmdUndo;
            mnRedo.Command = cmdRedo;
            mnDelete.Command = cmdDelete;
            mnSelectAll.Command = cmdSelectAll;
            mnEditParameter.Command = cmdEditParameter;
            mnScrollIntoPlayingFile.Command = cmdScrollIntoPlayingFile;
            mnScrollIntoReferenceFile.Command = cmdScrollIntoReferenceFile;
            mnReload.Command = cmdReload;

            mnIncreaseGain.Command = cmdIncreaseGain;
            // Gesture text for display only: a plain Right or Left reaches Command_IncreaseGain or
            // Command_DecreaseGain through Window_PreviewKeyDown.
            mnIncreaseGain.InputGestureText = "Right";
            mnDecreaseGain.Command = cmdDecreaseGain;
            mnDecreaseGain.InputGestureText = "Left";
            mnIncreaseGainSmall.Command = cmdIncreaseGainSmall;
            mnDecreaseGainSmall.Command = cmdDecreaseGainSmall;
            mnMaxGain.Command = cmdMaxGain;
            mnResetGain.Command = cmdResetGain;
            mnMaxGainAll.Command = cmdMaxGainAll;
            mnResetGainAll.Command = cmdResetGainAll;
            mnFlatRMS.Command = cmdFlatRMS;
            mnEnvelopeEditMode.Command = cmdEnvelopeEditMode;
            mnResetEnvelope.Command = cmdResetEnvelope;
            mnPlay.Command = cmdPlay;
            mnPlay.InputGestureText = "Space";
            mnPlayReference.Command = cmdPlayReference;
            mnPlayReference.InputGestureText = "R";
            mnStop.Command = cmdStop;
            mnForward.Command = cmdForward;
            // The digits 3 and 1 (number row or keypad) call Command_Forward and Command_Rewind
            // from Window_PreviewKeyDown.
            mnForward.InputGestureText = "3";
            mnRewind.Command = cmdRewind;
            mnRewind.InputGestureText = "1";
            mnSetReference.Command = cmdSetReference;
            mnGoHead.Command = cmdGoHead;
            mnGoStart.Command = cmdGoStart;
            mnVolumeUp.Command = cmdVolumeUp;
            // The plus and minus keys, on the main keyboard or the keypad, map to Command_VolumeUp
            // and Command_VolumeDown in Window_PreviewKeyDown.
            mnVolumeUp.InputGestureText = "+";
            mnVolumeDown.Command = cmdVolumeDown;
            mnVolumeDown.InputGestureText = "-";
            mnSelectToPlay.Command = cmdSelectToPlay;
            mnLoop.Command = cmdLoop;

            mnOnlineHelp.Command = cmdOnlineHelp;
            mnAbout.Command = cmdAbout;

            // The row popup menu reuses the same command objects, so its items run the same
            // handlers as the main menu.
            popEditparameter.Command = cmdEditParameter;
            popPlay.Command = cmdPlay;
            popPlayReference.Command = cmdPlayReference;
            popStop.Command = cmdStop;
            popSetReference.Command = cmdSetReference;
            popAddAudio.Command = cmdAddAudio;
            popSelectAll.Command = cmdSelectAll;
            popDelete.Command = cmdDelete;
            popBounce.Command = cmdBounce;
            popBounceAll.Command = cmdBounceAll;
            popEditInExternal.Command = cmdEditInExternal;
            popShowInExplorer.Command = cmdShowInExplorer;
            popProperty.Command = cmdProperty;
            popReload.Command = cmdReload;

            popPlay.InputGestureText = "Space";
            popPlayReference.InputGestureText = "R";

            CommandBindings.Add(new CommandBinding(cmdAddAudio, Command_AddAudio));
            CommandBindings.Add(new CommandBinding(cmdOpen, Command_Open));
            CommandBindings.Add(new CommandBinding(cmdSave, Command_Save));
            CommandBindings.Add(new CommandBinding(cmdSaveAs, Command_SaveAs));
            CommandBindings.Add(new CommandBinding(cmdClose, Command_Close));
            CommandBindings.Add(new CommandBinding(cmdBounce, Command_Bounce));
            CommandBindings.Add(new CommandBinding(cmdBounceAll, Command_BounceAll));
            CommandBindings.Add(new CommandBinding(cmdOutputList, Command_OutputList));
            CommandBindings.Add(new CommandBinding(cmdEditInExternal, Command_EditInExternal));
            CommandBindings.Add(new CommandBinding(cmdShowInExplorer, Command_ShowInExplorer));
            CommandBindings.Add(new CommandBinding(cmdProperty, Command_Property));
            CommandBindings.Add(new CommandBinding(cmdSetting, Command_Setting));
            CommandBindings.Add(new CommandBinding(cmdQuit, Command_Quit));
            CommandBindings.Add(new CommandBinding(cmdUndo, Command_Undo));
            CommandBindings.Add(new CommandBinding(cmdRedo, Command_Redo));
            CommandBindings.Add(new CommandBinding(cmdDelete, Command_Delete));
            CommandBindings.Add(new CommandBinding(cmdSelectAll, Command_SelectAll));
            CommandBindings.Add(new CommandBinding(cmdEditParameter, Command_EditParameter));
            CommandBindings.Add(new CommandBinding(cmdScrollIntoPlayingFile, Command_ScrollIntoPlayingFile));
            CommandBindings.Add(new CommandBinding(cmdScrollIntoReferenceFile, Command_ScrollIntoReferenceFile));
            CommandBindings.Add(new CommandBinding(cmdReload, Command_Reload));
            CommandBindings.Add(new CommandBinding(cmdReloadAll, Command_ReloadAll));

            CommandBindings.Add(new CommandBinding(cmdIncreaseGain, Command_IncreaseGain));
            CommandBindings.Add(new CommandBinding(cmdDecreaseGain, Command_DecreaseGain));
            CommandBindings.Add(new CommandBinding(cmdIncreaseGainSmall, Command_IncreaseGainSmall));
            CommandBindings.Add(new CommandBinding(cmdDecreaseGainSmall, Command_DecreaseGainSmall));
            CommandBindings.Add(new CommandBinding(cmdMaxGain, Command_MaxGain));
            CommandBindings.Add(new CommandBinding(cmdResetGain, Command_ResetGain));
            CommandBindings.Add(new CommandBinding(cmdMaxGainAll, Command_MaxGainAll));
            CommandBindings.Add(new CommandBinding(cmdResetGainAll, Command_ResetGainAll));
            CommandBindings.Add(new CommandBinding(cmdFlatRMS, Command_FlatRMS));
            CommandBindings.Add(new CommandBinding(cmdEnvelopeEditMode, Command_EnvelopeEditMode));
            CommandBindings.Add(new CommandBinding(cmdResetEnvelope, Command_ResetEnvelope));
            CommandBindings.Add(new CommandBinding(cmdPlay, Command_Play));
            CommandBindings.Add(new CommandBinding(cmdPlayReference, Command_PlayReference));
            CommandBindings.Add(new CommandBinding(cmdStop, Command_Stop));
            CommandBindings.Add(new CommandBinding(cmdForward, Command_Forward));
            CommandBindings.Add(new CommandBinding(cmdRewind, Command_Rewind));
            CommandBindings.Add(new CommandBinding(cmdSetReference, Command_SetReference));
            CommandBindings.Add(new CommandBinding(cmdGoHead, Command_GoHead));
            CommandBindings.Add(new CommandBinding(cmdGoStart, Command_GoStart));
            CommandBindings.Add(new CommandBinding(cmdVolumeUp, Command_VolumeUp));
            CommandBindings.Add(new CommandBinding(cmdVolumeDown, Command_VolumeDown));
            CommandBindings.Add(new CommandBinding(cmdLoop, Command_Loop));
            CommandBindings.Add(new CommandBinding(cmdSelectToPlay, Command_SelectToPlay));

            CommandBindings.Add(new CommandBinding(cmdOnlineHelp, Command_OnlineHelp));
            CommandBindings.Add(new CommandBinding(cmdAbout, Command_About));
        }
        /// <summary>
        /// Lets the user pick several sound files and hands them to the view model for decoding. If
        /// no batch is running the progress bar starts from 0 with the chosen count; if one is
        /// running, the new files are added to its maximum so the bar covers both batches.
        /// </summary>
        private void Command_AddAudio(object sender, ExecutedRoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = BassEngine.ValidSoundExtFilter;
            dialog.Multiselect = true;

            bool? dialogResult = dialog.ShowDialog(this);

            if (dialogResult == true)
            {
                Cursor = Cursors.Wait;

                // ファイルを読み込みモデルを作成
                if (openProgressBar.Visibility == System.Windows.Visibility.Hidden)
                {
                    openProgressBar.Value = 0;
                    openProgressBar.Maximum = dialog.FileNames.Count();
                    openProgressBar.Visibility = System.Windows.Visibility.Visible;
                    // Choosing 5 files with no batch running shows "Building Image... 0 / 5".
                    openProgressTextBlock.Text = "Building Image... 0 / " + dialog.FileNames.Count().ToString();
                    openProgressTextBlock.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    // Example: 3 of 5 files done and 4 more chosen gives a maximum of 9 with the
                    // value still 3, so the bar continues instead of restarting.
                    openProgressBar.Maximum += dialog.FileNames.Count();
                }

                // Decoding continues after this call; FileOpenComplete advances the bar for each
                // file and hides it when the value reaches the maximum.
                _viewModel.AddSource(dialog.FileNames);
                UpdateInfo();

                Cursor = null;
            }
        }

        /// <summary>
        /// Opens one .vlist file; LoadList handles the unsaved-changes prompt and the recent-files
        /// list.
        /// </summary>
        private void Command_Open(object sender, ExecutedRoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = "*.vlist|*.vlist";
            dialog.Multiselect = false;

            bool? dialogResult = dialog.ShowDialog(this);

            if (dialogResult == true)
            {
                LoadList(dialog.FileName);
            }
        }

        /// <summary>
        /// An untitled list without edits has nothing to save and returns at once. An untitled list
        /// with edits asks for a name. A titled list is written to its own path even when nothing
        /// has changed.
        /// </summary>
        private void Command_Save(object sender, ExecutedRoutedEventArgs e)
        {
            if (_voltFilename == string.Empty && !_viewModel.IsEdited)
            {
                return;
            }
            else if (_voltFilename == string.Empty)
            {
                Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
                dialog.Filter = "*.vlist|*.vlist";
                dialog.AddExtension = true;
                // With AddExtension set, a name typed without an extension receives the .vlist
                // extension from the filter.
                dialog.DefaultExt = "*.vlist";

                bool? dialogResult = dialog.ShowDialog(this);

                if (dialogResult == true)
                {
                    SaveList(dialog.FileName);
                }
            }
            else
            {
                SaveList(_voltFilename);
            }
        }

        /// <summary>
        /// Uses the same nothing-to-save rule as Command_Save, but always shows the dialog,
        /// prefilled with the current path when there is one.
        /// </summary>
        private void Command_SaveAs(object sender, ExecutedRoutedEventArgs e)
        {
            if (_voltFilename == string.Empty && !_viewModel.IsEdited)
                return;

            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.Filter = "*.vlist|*.vlist";
            dialog.AddExtension = true;
            dialog.DefaultExt = "*.vlist";
            if (_voltFilename != string.Empty)
                dialog.FileName = _voltFilename;
              
            bool? dialogResult = dialog.ShowDialog(this);

            if (dialogResult == true)
            {
                SaveList(dialog.FileName);
            }
        }

        /// <summary>
        /// Closes the current list. With unsaved edits ClosingWindow is shown, and any result other
        /// than true keeps the list open. Otherwise decoding is cancelled and playback stopped
        /// before the models are cleared, and the progress bar is hidden so the next add starts a
        /// fresh batch. LoadList calls this with null arguments.
        /// </summary>
        private void Command_Close(object sender, ExecutedRoutedEventArgs e)
        {
            if (_viewModel.IsEdited)
            {
                string filename = System.IO.Path.ChangeExtension(System.IO.Path.GetFileName(_voltFilename), null);
                // A list that was never saved has an empty path, so the prompt shows "(Untitled)"
                // instead.
                if (filename == string.Empty)
                    filename = "(Untitled)";

                ClosingWindow window = new ClosingWindow();
                window.SetFilename(filename);
                window.Owner = this;
                bool? dialogResult = window.ShowDialog();

                if (dialogResult != true)
                    return;
            }

            _viewModel.CancelDecode();
            BassEngine.Stop();

            _viewModel.ClearModels();
            _voltFilename = string.Empty;

            openProgressBar.Visibility = System.Windows.Visibility.Hidden;
            openProgressTextBlock.Visibility = System.Windows.Visibility.Hidden;

            UpdateTitle();
        }

        /// <summary>
        /// Renders the selected rows through the modal ProgressWindow. Decoding is cancelled and
        /// playback stopped first, and the list cannot be used until the window closes.
        /// </summary>
        private void Command_Bounce(object sender, ExecutedRoutedEventArgs e)
        {
            if (sourceListView.SelectedItems.Count == 0)
                return;

            _viewModel.CancelDecode();
            BassEngine.Stop();

            ProgressWindow window = new ProgressWindow();
            window.Owner = this;

            foreach (SourceDataModel model in sourceListView.SelectedItems)
            {
                window.Models.Add(model);
            }

            window.ShowDialog();
        }

        /// <summary>
        /// Same as Command_Bounce but for every model, in the collection order the list shows.
        /// </summary>
        private void Command_BounceAll(object sender, ExecutedRoutedEventArgs e)
        {
            if (sourceListView.Items.Count == 0)
                return;

            _viewModel.CancelDecode();
            BassEngine.Stop();

            ProgressWindow window = new ProgressWindow();
            window.Owner = this;

            foreach (SourceDataModel model in _viewModel.Models)
            {
                window.Models.Add(model);
            }

            window.ShowDialog();
        }

        /// <summary>
        /// Writes the gain listing of all models to a text file chosen by the user; an empty list
        /// returns without a dialog.
        /// </summary>
        private void Command_OutputList(object sender, ExecutedRoutedEventArgs e)
        {
            if (sourceListView.Items.Count == 0)
                return;

            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.Filter = "*.txt|*.txt";
            dialog.AddExtension = true;
            dialog.DefaultExt = "*.txt";

            bool? dialogResult = dialog.ShowDialog(this);

            if (dialogResult == true)
            {
                _viewModel.OutputList(dialog.FileName);
            }
        }

        /// <summary>
        /// Opens the selected files together in the configured external program. If that program's
        /// file is not found, the settings dialog opens instead and this call returns without
        /// launching anything, even when a valid path is entered there.
        /// </summary>
        private void Command_EditInExternal(object sender, ExecutedRoutedEventArgs e)
        {
            if (sourceListView.Items.Count == 0)
                return;

            if (!File.Exists(Config.ExternalApplication))
            {
                Command_Setting(null, null);
                return;
            }

            List<string> files = new List<string>();
            foreach (SourceDataModel model in sourceListView.SelectedItems)
            {
                files.Add(model.Filename);
            }

            Utility.FileOpen(files, Config.ExternalApplication);
        }

        /// <summary>
        /// Calls Utility.ShowInExplorer once for each selected file.
        /// </summary>
        private void Command_ShowInExplorer(object sender, ExecutedRoutedEventArgs e)
        {
            foreach (SourceDataModel model in sourceListView.SelectedItems)
            {
                Utility.ShowInExplorer(model.Filename);
            }
        }

        /// <summary>
        /// Only the first selected row's file is passed to Utility.ShowProperty.
        /// </summary>
        private void Command_Property(object sender, ExecutedRoutedEventArgs e)
        {
            if (sourceListView.SelectedItem != null)
                Utility.ShowProperty(((SourceDataModel)sourceListView.SelectedItem).Filename);
        }

        /// <summary>
        /// Fills SettingWindow from the current settings, shows it modally and writes the values
        /// back only when it returns true. Changing the device or rate reinitializes the engine,
        /// and changing the silence level reloads every model.
        /// </summary>
        private void Command_Setting(object sender, ExecutedRoutedEventArgs e)
        {
            SettingWindow window = new SettingWindow();
            window.Owner = this;
            window.deviceComboBox.Items.Clear();

            List<string> deviceList = BassEngine.GetDeviceList();
            foreach (string device in deviceList)
            {
                window.deviceComboBox.Items.Add(device);
            }

            // IndexOf gives -1 for a device that is no longer present; adding 1 turns that into 0,
            // so the dialog preselects the first device in the list.
            int deviceIndex = deviceList.IndexOf(Config.PlaybackDeviceName);
            if (deviceIndex == -1)
            {
                deviceIndex += 1;
            }
            window.deviceComboBox.SelectedIndex = deviceIndex;

            // 44100 selects the first rate entry; any other stored rate selects the second.
            if (Config.PlaybackFrequency == 44100)
            {
                window.rateComboBox.SelectedIndex = 0;
            }
            else
            {
                window.rateComboBox.SelectedIndex = 1;
            }

            window.gainIntervalLargeTextBox.Value = Config.GainChangeLargeInterval;
            window.gainIntervalSmallTextBox.Value = Config.GainChangeSmallInterval;
            window.envelopeEditPenSizeTextBox.Value = WaveControl.Config.EnvelopePenSize;
            // The dialog shows the envelope speed multiplied by 100, so a stored 0.05 appears as
            // 5. It is divided by 100 again when the dialog is confirmed.
            window.envelopeEditSpeedTextBox.Value = WaveControl.Config.EnvelopeGainChangeInterval * 100;

            window.useCacheCheckBox.IsChecked = SourceDataModel.Config.UseCache;
            window.cacheClearTextBox.Value = Config.CacheClearDays;
            // The silence level is stored as a linear gain but shown and edited in decibels. The
            // typed value is converted back with GetGain when the dialog is confirmed.
            window.silenceLevelTextBox.Value = Utility.GetDecibel(SourceDataModel.Config.SilenceLevel);

            window.externalAppTextBox.Text = Config.ExternalApplication;

            bool? dialogResult = window.ShowDialog();

            if (dialogResult == true)
            {
                // The displayed device and rate text are compared with the stored values; a
                // difference reinitializes playback. The rate text must parse as an integer for
                // int.Parse.
                if ((window.deviceComboBox.Text != Config.PlaybackDeviceName) || (window.rateComboBox.Text != Config.PlaybackFrequency.ToString()))
                {
                    SetPlaybackDevice(window.deviceComboBox.Text, int.Parse(window.rateComboBox.Text));
                }

                // Each value is assigned only when it differs from the stored one; assigning it
                // unconditionally would have the same result.
                if (Config.GainChangeLargeInterval != (float)window.gainIntervalLargeTextBox.Value)
                {
                    Config.GainChangeLargeInterval = (float)window.gainIntervalLargeTextBox.Value;
                }

                if (Config.GainChangeSmallInterval != (float)window.gainIntervalSmallTextBox.Value)
                {
                    Config.GainChangeSmallInterval = (float)window.gainIntervalSmallTextBox.Value;
                }

                if (WaveControl.Config.EnvelopePenSize != (int)window.envelopeEditPenSizeTextBox.Value)
                {
                    WaveControl.Config.EnvelopePenSize = (int)window.envelopeEditPenSizeTextBox.Value;
                }

                // The dialog value was multiplied by 100 for display, so dividing turns a typed 5
                // back into 0.05.
                if (WaveControl.Config.EnvelopeGainChangeInterval != (float)(window.envelopeEditSpeedTextBox.Value / 100))
                {
                    WaveControl.Config.EnvelopeGainChangeInterval = (float)(window.envelopeEditSpeedTextBox.Value / 100);
                }

                SourceDataModel.Config.UseCache = (bool)window.useCacheCheckBox.IsChecked;

                if (Config.CacheClearDays != (int)window.cacheClearTextBox.Value)
                {
                    Config.CacheClearDays = (int)window.cacheClearTextBox.Value;
                }

                // The decibel value is converted back to a linear gain. A changed level reloads
                // all models through Command_ReloadAll so the files are evaluated against the new
                // threshold.
                if (SourceDataModel.Config.SilenceLevel != (float)Utility.GetGain(window.silenceLevelTextBox.Value))
                {
                    SourceDataModel.Config.SilenceLevel = (float)Utility.GetGain(window.silenceLevelTextBox.Value);
                    Command_ReloadAll(null, null);
                }

                // A path to a file that does not exist clears the setting to an empty string
                // instead of keeping the earlier path.
                if (File.Exists(window.externalAppTextBox.Text))
                {
                    Config.ExternalApplication = window.externalAppTextBox.Text;
                }
                else
                {
                    Config.ExternalApplication = string.Empty;
                }
            }
        }

        /// <summary>
        /// Close raises Window_Closing, which asks about unsaved edits and may cancel the close.
        /// </summary>
        private void Command_Quit(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Undo and redo can add or remove rows, so the status text is refreshed afterwards;
        /// Command_Redo does the same.
        /// </summary>
        private void Command_Undo(object sender, ExecutedRoutedEventArgs e)
        {
            _viewModel.Undo();
            UpdateInfo();
        }

        private void Command_Redo(object sender, ExecutedRoutedEventArgs e)
        {
            _viewModel.Redo();
            UpdateInfo();
        }

        /// <summary>
        /// The view model receives the live SelectedItems collection; UpdateInfo then shows the
        /// reduced count.
        /// </summary>
        private void Command_Delete(object sender, ExecutedRoutedEventArgs e)
        {
            if (sourceListView.SelectedItems.Count != 0)
            {
                _viewModel.DeleteModels(sourceListView.SelectedItems);
                UpdateInfo();
            }
        }

        private void Command_SelectAll(object sender, ExecutedRoutedEventArgs e)
        {
            sourceListView.SelectAll();
        }

        /// <summary>
        /// EditWindow receives every selected row. A new play range is applied only to the first
        /// selected row, while a new gain is applied to all of them.
        /// </summary>
        private void Command_EditParameter(object sender, ExecutedRoutedEventArgs e)
        {
            if (sourceListView.SelectedItems.Count == 0)
                return;

            EditWindow window = new EditWindow();
            window.Owner = this;
            window.SetModels(sourceListView.SelectedItems);
            bool? dialogResult = window.ShowDialog();

            if (dialogResult == true)
            {
                if (window.IsRangeEdited)
                {
                    _viewModel.ChangeRange((SourceDataModel)sourceListView.SelectedItem, window.PlayStartSample, window.PlayEndSample);
                }

                if (window.IsGainEdited)
                {
                    _viewModel.SetGain(sourceListView.SelectedItems, window.Gain);
                }
            }
        }

        /// <summary>
        /// Replaces the selection with the playing model, scrolls to it and focuses its row. With
        /// auto-play on, the new single selection makes sourceListView_SelectionChanged call Play
        /// on that model again.
        /// </summary>
        private void Command_ScrollIntoPlayingFile(object sender, ExecutedRoutedEventArgs e)
        {
            if (_viewModel.PlayingModel != null)
            {
                sourceListView.SelectedItems.Clear();
                sourceListView.SelectedItem = _viewModel.PlayingModel;
                sourceListView.ScrollIntoView(_viewModel.PlayingModel);
                // UpdateLayout makes the scrolled-to row generate its container so
                // ContainerFromItem can return it for focusing.
                sourceListView.UpdateLayout();

                // The container is looked up after ScrollIntoView and UpdateLayout so that a
                // virtualized row has been created.
                ListBoxItem item = (ListBoxItem)sourceListView.ItemContainerGenerator.ContainerFromItem(sourceListView.SelectedItem);
                if (item != null)
                    item.Focus();
            }
        }

        /// <summary>
        /// Same as Command_ScrollIntoPlayingFile but for the reference model; with auto-play on,
        /// selecting the reference row plays it.
        /// </summary>
        private void Command_ScrollIntoReferenceFile(object sender, ExecutedRoutedEventArgs e)
        {
            SourceDataModel referenceModel = _viewModel.ReferenceModel;

            if (referenceModel != null)
            {
                sourceListView.SelectedItems.Clear();
                sourceListView.SelectedItem = referenceModel;
                sourceListView.ScrollIntoView(referenceModel);
                sourceListView.UpdateLayout();

                ListBoxItem item = (ListBoxItem)sourceListView.ItemContainerGenerator.ContainerFromItem(sourceListView.SelectedItem);
                if (item != null)
                    item.Focus();
            }
        }

        /// <summary>
        /// Reload passes true and ReloadAll passes false to the same view-model method; the wait
        /// cursor is shown while it runs.
        /// </summary>
        private void Command_Reload(object sender, ExecutedRoutedEventArgs e)
        {
            Cursor = Cursors.Wait;
            _viewModel.Reload(true);
            Cursor = null;
        }

        private void Command_ReloadAll(object sender, ExecutedRoutedEventArgs e)
        {
            Cursor = Cursors.Wait;
            _viewModel.Reload(false);
            Cursor = null;
        }

        /// <summary>
        /// Play acts as a toggle: when the first entry of SelectedItems is the model already
        /// playing, playback stops; otherwise that entry starts. With nothing selected nothing
        /// happens, even if a file is playing.
        /// </summary>
        private void Command_Play(object sender, ExecutedRoutedEventArgs e)
        {
            if (_viewModel.PlayingModel != null)
            {
                if (_viewModel.PlayingModel.IsPlaying && sourceListView.SelectedItems.Count != 0)
                {
                    if ((SourceDataModel)sourceListView.SelectedItems[0] == _viewModel.PlayingModel)
                    {
                        BassEngine.Stop();
                        return;
                    }
                }
            }

            if (sourceListView.SelectedItems.Count != 0)
                _viewModel.Play((SourceDataModel)sourceListView.SelectedItems[0]);
        }

        private void Command_PlayReference(object sender, ExecutedRoutedEventArgs e)
        {
            _viewModel.PlayReference();
        }

        private void Command_Stop(object sender, ExecutedRoutedEventArgs e)
        {
            BassEngine.Stop();
        }

        /// <summary>
        /// Jumps forward by one twentieth of the whole file, clamped to the last sample. Example:
        /// 882000 samples give a step of 44100; from 860000 the target 904100 is clamped to 881999.
        /// It does nothing unless a model is playing.
        /// </summary>
        private void Command_Forward(object sender, ExecutedRoutedEventArgs e)
        {
            if (_viewModel.PlayingModel != null)
            {
                if (_viewModel.PlayingModel.IsPlaying)
                {
                    long next = _viewModel.PlayingModel.CurrentPositionSample + _viewModel.PlayingModel.SampleCount / 20;
                    if (next > _viewModel.PlayingModel.SampleCount - 1)
                        next = _viewModel.PlayingModel.SampleCount - 1;
                    BassEngine.SetCurrentSamplePosition(_viewModel.PlayingModel.StreamHandle, next, _viewModel.PlayingModel.ChannelCount);
                }
            }
        }

        /// <summary>
        /// Jumps back by one twentieth of the file, clamped at sample 0: from 30000 with a step of
        /// 44100 the target -14100 becomes 0.
        /// </summary>
        private void Command_Rewind(object sender, ExecutedRoutedEventArgs e)
        {
            if (_viewModel.PlayingModel != null)
            {
                if (_viewModel.PlayingModel.IsPlaying)
                {
                    long next = _viewModel.PlayingModel.CurrentPositionSample - _viewModel.PlayingModel.SampleCount / 20;
                    if (next < 0)
                        next = 0;
                    BassEngine.SetCurrentSamplePosition(_viewModel.PlayingModel.StreamHandle, next, _viewModel.PlayingModel.ChannelCount);
                }
            }
        }

        /// <summary>
        /// A reference can only be set from exactly one selected row; any other selection leaves
        /// the reference unchanged.
        /// </summary>
        private void Command_SetReference(object sender, ExecutedRoutedEventArgs e)
        {
            if (sourceListView.SelectedItems.Count == 1)
            {
                _viewModel.ReferenceModel = (SourceDataModel)sourceListView.SelectedItems[0];
            }
        }

        /// <summary>
        /// Goes to sample 0, the head of the file, regardless of the play range; Command_GoStart
        /// goes to the play start instead.
        /// </summary>
        private void Command_GoHead(object sender, ExecutedRoutedEventArgs e)
        {
            if (_viewModel.PlayingModel != null)
            {
                if (_viewModel.PlayingModel.IsPlaying)
                {
                    BassEngine.SetCurrentSamplePosition(_viewModel.PlayingModel.StreamHandle, 0, _viewModel.PlayingModel.ChannelCount);
                }
            }
        }

        private void Command_GoStart(object sender, ExecutedRoutedEventArgs e)
        {
            if (_viewModel.PlayingModel != null)
            {
                if (_viewModel.PlayingModel.IsPlaying)
                {
                    BassEngine.SetCurrentSamplePosition(_viewModel.PlayingModel.StreamHandle, _viewModel.PlayingModel.PlayStartSample, _viewModel.PlayingModel.ChannelCount);
                }
            }
        }

        /// <summary>
        /// The four gain commands pass the large or small step with a sign to ChangeGain for all
        /// selected rows; an empty selection does nothing.
        /// </summary>
        private void Command_IncreaseGain(object sender, ExecutedRoutedEventArgs e)
        {
            if (sourceListView.SelectedItems.Count != 0)
            {
                _viewModel.ChangeGain(sourceListView.SelectedItems, Config.GainChangeLargeInterval);
            }
        }

        private void Command_DecreaseGain(object sender, ExecutedRoutedEventArgs e)
        {
            if (sourceListView.SelectedItems.Count != 0)
            {
                _viewModel.ChangeGain(sourceListView.SelectedItems, -Config.GainChangeLargeInterval);
            }
        }

        private void Command_IncreaseGainSmall(object sender, ExecutedRoutedEventArgs e)
        {
            if (sourceListView.SelectedItems.Count != 0)
            {
                _viewModel.ChangeGain(sourceListView.SelectedItems, Config.GainChangeSmallInterval);
            }
        }

        private void Command_DecreaseGainSmall(object sender, ExecutedRoutedEventArgs e)
        {
            if (sourceListView.SelectedItems.Count != 0)
            {
                _viewModel.ChangeGain(sourceListView.SelectedItems, -Config.GainChangeSmallInterval);
            }
        }

        private void Command_MaxGain(object sender, ExecutedRoutedEventArgs e)
        {
            if (sourceListView.SelectedItems.Count != 0)
            {
                _viewModel.SetMaxGain(sourceListView.SelectedItems);
            }
        }

        /// <summary>
        /// The All variants and FlatRMS take no selection and act on every model in the view model.
        /// </summary>
        private void Command_MaxGainAll(object sender, ExecutedRoutedEventArgs e)
        {
            _viewModel.SetMaxGainAll();
        }

        private void Command_ResetGain(object sender, ExecutedRoutedEventArgs e)
        {
            if (sourceListView.SelectedItems.Count != 0)
            {
                _viewModel.ResetGain(sourceListView.SelectedItems);
            }
        }

        private void Command_ResetGainAll(object sender, ExecutedRoutedEventArgs e)
        {
            _viewModel.ResetGainAll();
        }

        private void Command_FlatRMS(object sender, ExecutedRoutedEventArgs e)
        {
            _viewModel.FlatRMS();
        }

        /// <summary>
        /// Toggles the static envelope edit mode shared by every WaveControl and keeps the menu
        /// check and toolbar image in step with it. The same flag decides in Window_PreviewKeyUp
        /// whether the hand cursor is reset.
        /// </summary>
        private void Command_EnvelopeEditMode(object sender, ExecutedRoutedEventArgs e)
        {
            WaveControl.Config.EnveropeEditMode = !WaveControl.Config.EnveropeEditMode;
            mnEnvelopeEditMode.IsChecked = WaveControl.Config.EnveropeEditMode;

            if (mnEnvelopeEditMode.IsChecked)
            {
                envelopeButtonImage.Source = new BitmapImage(new Uri("Resources/audio_envelope_on.png", UriKind.RelativeOrAbsolute));
            }
            else
            {
                envelopeButtonImage.Source = new BitmapImage(new Uri("Resources/audio_envelope_off.png", UriKind.RelativeOrAbsolute));
            }


        }

        private void Command_ResetEnvelope(object sender, ExecutedRoutedEventArgs e)
        {
            if (sourceListView.SelectedItems.Count != 0)
            {
                _viewModel.ResetEnvelope(sourceListView.SelectedItems);
            }
        }

        /// <summary>
        /// Raises the master volume by 0.1 and clamps it at 1.0: 0.95 becomes 1.05 and is clamped
        /// to 1.0. The volume bar is moved to show the new value.
        /// </summary>
        private void Command_VolumeUp(object sender, ExecutedRoutedEventArgs e)
        {
            float gain = BassEngine.MasterGain + 0.1f;
            if (gain > 1.0f)
                gain = 1.0f;

            BassEngine.MasterGain = gain;
            volumeBar.Value = BassEngine.MasterGain;
        }

        /// <summary>
        /// Lowers the master volume by 0.1 and clamps it at 0: 0.05 becomes -0.05 and is clamped to
        /// 0.
        /// </summary>
        private void Command_VolumeDown(object sender, ExecutedRoutedEventArgs e)
        {
            float gain = BassEngine.MasterGain - 0.1f;
            if (gain < 0f)
                gain = 0f;

            BassEngine.MasterGain = gain;
            volumeBar.Value = BassEngine.MasterGain;
        }

        /// <summary>
        /// Toggles looping. The setting goes to the playing stream's handle when a model is
        /// playing, and to handle 0 otherwise, as LoadConfig does at startup.
        /// </summary>
        private void Command_Loop(object sender, ExecutedRoutedEventArgs e)
        {
            mnLoop.IsChecked = !mnLoop.IsChecked;

            if (_viewModel.PlayingModel != null)
            {
                BassEngine.SetLoop(mnLoop.IsChecked, _viewModel.PlayingModel.StreamHandle);
            }
            else
            {
                BassEngine.SetLoop(mnLoop.IsChecked, 0);
            }

            if (mnLoop.IsChecked)
            {
                loopButtonImage.Source = new BitmapImage(new Uri("Resources/audio_loop_on.png", UriKind.RelativeOrAbsolute));
            }
            else
            {
                loopButtonImage.Source = new BitmapImage(new Uri("Resources/audio_loop_off.png", UriKind.RelativeOrAbsolute));
            }
        }

        /// <summary>
        /// Only the flag and the toolbar image change here; the flag takes effect in
        /// sourceListView_SelectionChanged, which plays a row as soon as it becomes the single
        /// selection.
        /// </summary>
        private void Command_SelectToPlay(object sender, ExecutedRoutedEventArgs e)
        {
            mnSelectToPlay.IsChecked = !mnSelectToPlay.IsChecked;

            if (mnSelectToPlay.IsChecked)
            {
                autoplayButtonImage.Source = new BitmapImage(new Uri("Resources/audio_autoplay_on.png", UriKind.RelativeOrAbsolute));
            }
            else
            {
                autoplayButtonImage.Source = new BitmapImage(new Uri("Resources/audio_autoplay_off.png", UriKind.RelativeOrAbsolute));
            }
        }


        /// <summary>
        /// Hands a fixed web address for the usage help to Process.Start, which opens it with the
        /// system's default handler for such addresses.
        /// </summary>
        private void Command_OnlineHelp(object sender, ExecutedRoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://seltador.example/software/volt/howtouse.html");
        }

        private void Command_About(object sender, ExecutedRoutedEventArgs e)
        {
            AboutWindow window = new AboutWindow();
            window.Owner = this;
            window.ShowDialog();
        }

        /// <summary>
        /// Reopens BassEngine on the named device at the given rate. A name found in the device
        /// list is stored in Config and its list position is lowered by one before Initialize; a
        /// name that is not found leaves Config's name unchanged and passes -1. The rate is always
        /// stored.
        /// </summary>
        private void SetPlaybackDevice(string deviceName, int frequency)
        {
            List<string> deviceList = BassEngine.GetDeviceList();

            int deviceIndex = deviceList.IndexOf(deviceName);

            if (deviceIndex != -1)
            {
                // Indexが見つかったら設定にも保存しておく。
                Config.PlaybackDeviceName = deviceName;
                // The engine is passed the list position minus one: a device at position 2 in
                // GetDeviceList is opened as 1.
                deviceIndex -= 1;
            }
            else
            {
                deviceName = string.Empty;
            }

            Config.PlaybackFrequency = frequency;

            // The engine is freed before it is initialized again with the new device and rate.
            BassEngine.Free();
            BassEngine.Initialize(deviceIndex, frequency);
        }

        #region Window

        /// <summary>
        /// Startup sequence. Settings are loaded first because the column widths, visibility flags,
        /// loop and volume all come from them. Then the menu checks and toolbar images are synced,
        /// the row style, columns, header menu and commands are built, playback is initialized, the
        /// engine's play events are hooked, and the cache folder is created and pruned.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadConfig();
            volumeBar.Value = BassEngine.MasterGain;
            // The loop check is read back from the engine, where LoadConfig stored it.
            mnLoop.IsChecked = BassEngine.IsLoop;
            mnEnvelopeEditMode.IsChecked = WaveControl.Config.EnveropeEditMode;

            // Only the "on" images are set here, and only for features that start enabled.
            if (mnLoop.IsChecked)
                loopButtonImage.Source = new BitmapImage(new Uri("Resources/audio_loop_on.png", UriKind.RelativeOrAbsolute));
                
            if (mnSelectToPlay.IsChecked)
                autoplayButtonImage.Source = new BitmapImage(new Uri("Resources/audio_autoplay_on.png", UriKind.RelativeOrAbsolute));
                
            if (mnEnvelopeEditMode.IsChecked)
                envelopeButtonImage.Source = new BitmapImage(new Uri("Resources/audio_envelope_on.png", UriKind.RelativeOrAbsolute));
      
            playButton.Template = ViewTemplate.FlatButtonTemplate;
            stopButton.Template = ViewTemplate.FlatButtonTemplate;
            loopButton.Template = ViewTemplate.FlatButtonTemplate;
            autoplayButton.Template = ViewTemplate.FlatButtonTemplate;
            envelopeButton.Template = ViewTemplate.FlatButtonTemplate;

            SetStyle();
            SetMenu();
            SetCommand();
            // Playback is initialized with the loaded device and rate, after LoadConfig has set
            // the master gain and the loop.
            SetPlaybackDevice(Config.PlaybackDeviceName, Config.PlaybackFrequency);
            BassEngine.PlayStart += new EventHandler(BassEngine_PlayStart);
            BassEngine.PlayEnd += new EventHandler(BassEngine_PlayEnd);
            BassEngine.PlayStop += new EventHandler(BassEngine_PlayStop);

            // Cache files live in a "cache" folder next to the executable, the same place as
            // config.xml.
            SourceDataModel.Config.CacheDirectory = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]), "cache");
            if (!Directory.Exists(SourceDataModel.Config.CacheDirectory))
            {
                try
                {
                    Directory.CreateDirectory(SourceDataModel.Config.CacheDirectory);
                }
                catch (Exception)
                {
                    // When the folder cannot be created, caching is turned off; SaveConfig writes
                    // that UseCache value, so it stays off on later starts until changed in the
                    // settings.
                    MessageBox.Show("Cannot create cache directory.");
                    SourceDataModel.Config.UseCache = false;
                }
            }

            // Deletes every *.vch file in the cache folder whose last write time is older than the
            // cutoff. Example: with CacheClearDays at 10 the cutoff is now minus 10 days, so a
            // file last written 11 days ago is deleted and one from 9 days ago is kept.
            if (Directory.Exists(SourceDataModel.Config.CacheDirectory))
            {
                // Files whose last write time is older than CacheClearDays are deleted. A value of
                // 0 removes every cache file on each start.
                long time = DateTime.Now.Ticks - Config.CacheClearDays * TimeSpan.TicksPerDay;
                string[] files = Directory.GetFiles(SourceDataModel.Config.CacheDirectory,"*.vch");
                foreach (string file in files)
                {
                    FileInfo info = new FileInfo(file);
                    if (info.LastWriteTime.Ticks < time)
                    {
                        File.Delete(file);
                    }
                }
            }
        }

        /// <summary>
        /// Asks about unsaved edits before the window closes; any dialog result other than true
        /// cancels the close, so the edits remain.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_viewModel.IsEdited)
            {
                string filename = System.IO.Path.ChangeExtension(System.IO.Path.GetFileName(_voltFilename), null);
                if (filename == string.Empty)
                    filename = "(Untitled)";

                ClosingWindow window = new ClosingWindow();
                window.SetFilename(filename);
                window.Owner = this;
                bool? dialogResult = window.ShowDialog();

                if (dialogResult != true)
                    e.Cancel = true;
            }
        }

        /// <summary>
        /// Cancels decoding, saves the settings, then frees the engine. SaveConfig still reads the
        /// window size and menu checks here, because the window's objects remain usable after
        /// Closed is raised.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            _viewModel.CancelDecode();
            SaveConfig();
            BassEngine.Free();
        }

        #endregion

        #region ViewModel
        /// <summary>
        /// Runs once per decoded file. It forces the bar visible, advances it by one, and redraws
        /// the count, e.g. "Building Image... 4 / 9". When the value reaches the maximum the bar is
        /// hidden and reset to 0, so the next add or drop starts a new batch.
        /// </summary>
        void _viewModel_FileOpenComplete(SourceDataModel sender)
        {
            openProgressBar.Visibility = System.Windows.Visibility.Visible;
            openProgressTextBlock.Visibility = System.Windows.Visibility.Visible;

            openProgressBar.Value += 1;
            openProgressTextBlock.Text = "Building Image... " + openProgressBar.Value.ToString("0") + " / " +  openProgressBar.Maximum.ToString("0");
            Utility.DoEvents();

            // Value and maximum only ever hold whole counts, so the equality test on doubles is
            // exact.
            if (openProgressBar.Value == openProgressBar.Maximum)
            {
                openProgressBar.Visibility = System.Windows.Visibility.Hidden;
                openProgressTextBlock.Visibility = System.Windows.Visibility.Hidden;

                openProgressBar.Value = 0;
            }
        }

        /// <summary>
        /// Replaces the bar's maximum with the view model's count when it differs, showing the bar
        /// and the new total.
        /// </summary>
        void _viewModel_DecodingCountChanged(int count)
        {
            if (openProgressBar.Maximum != count)
            {
                openProgressBar.Visibility = System.Windows.Visibility.Visible;
                openProgressTextBlock.Visibility = System.Windows.Visibility.Visible;

                openProgressBar.Maximum = count;
                openProgressTextBlock.Text = "Building Image... " + openProgressBar.Value.ToString("0") + " / " + openProgressBar.Maximum.ToString("0");
                Utility.DoEvents();
            }
        }

        private void _viewModel_IsEditedChanged(object sender, EventArgs e)
        {
            UpdateTitle();
        }

        #endregion

        #region Control Event
        /// <summary>
        /// The position timer runs only while the engine reports playback between PlayStart and
        /// PlayStop or PlayEnd.
        /// </summary>
        private void BassEngine_PlayStart(object sender, EventArgs e)
        {
            _playTimer.Start();
        }

        /// <summary>
        /// Both a stop and a natural end clear the playing model, so the transport commands that
        /// check PlayingModel do nothing afterwards.
        /// </summary>
        private void BassEngine_PlayStop(object sender, EventArgs e)
        {
            _playTimer.Stop();
            _viewModel.ClearPlayingModel();
        }

        private void BassEngine_PlayEnd(object sender, EventArgs e)
        {
            _playTimer.Stop();
            _viewModel.ClearPlayingModel();
        }

        /// <summary>
        /// Only drags carrying file paths are accepted; anything else shows the no-drop cursor.
        /// </summary>
        private void sourceListView_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.All;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Adds dropped sound files to the list. A dropped folder contributes its own files with a
        /// valid extension, without subfolders, and other dropped files are filtered the same way.
        /// The progress bar starts a new batch or extends the running one, as in Command_AddAudio,
        /// and the window is activated at the end.
        /// </summary>
        private void sourceListView_Drop(object sender, DragEventArgs e)
        {
            string[] dragFiles = (string[])e.Data.GetData(DataFormats.FileDrop);
            List<string> files = new List<string>();

            Cursor = Cursors.Wait;

            foreach (string dragFile in dragFiles)
            {
                if (Directory.Exists(dragFile))
                {
                    // GetFiles without a search option lists only the top level of the folder.
                    string[] filesInDir = Directory.GetFiles(dragFile);
                    foreach (string fileInDir in filesInDir)
                    {
                        if (BassEngine.IsValidFileExt(fileInDir))
                        {
                            files.Add(fileInDir);
                        }
                    }
                }
                else if (BassEngine.IsValidFileExt(dragFile))
                {
                    files.Add(dragFile);
                }
            }

            // A drop with no valid sound files skips the progress bar and the view model, but
            // still resets the cursor and activates the window.
            if (files.Count != 0)
            {
                // ファイルを読み込みモデルを作成
                if (openProgressBar.Visibility == System.Windows.Visibility.Hidden)
                {
                    openProgressBar.Value = 0;
                    openProgressBar.Maximum = files.Count();
                    openProgressBar.Visibility = System.Windows.Visibility.Visible;
                    openProgressTextBlock.Text = "Building Image... " + openProgressBar.Value.ToString("0") + " / " + openProgressBar.Maximum.ToString("0");
                    openProgressTextBlock.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    openProgressBar.Maximum += files.Count();
                }

                Utility.DoEvents();
                _viewModel.AddSource(files);
                UpdateInfo();
            }

            Cursor = null;
            // The window's native handle is taken from its HwndSource and given to
            // Utility.SetWindowActive.
            Utility.SetWindowActive(((System.Windows.Interop.HwndSource)PresentationSource.FromVisual(this)).Handle);
        }

        /// <summary>
        /// With auto-play on, a single selected row plays immediately, except while a header sort
        /// is restoring the selection. The status text is refreshed for every selection change.
        /// </summary>
        private void sourceListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_sorting)
            {
                if (mnSelectToPlay.IsChecked && sourceListView.SelectedItems.Count == 1)
                {
                    _viewModel.Play((SourceDataModel)sourceListView.SelectedItems[0]);
                }
            }

            UpdateInfo();
        }

        /// <summary>
        /// Double-clicking plays the row only when exactly one row is selected; with several
        /// selected nothing plays.
        /// </summary>
        private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sourceListView.SelectedItems.Count == 1)
            {
                _viewModel.Play((SourceDataModel)sourceListView.SelectedItems[0]);
            }
        }

        /// <summary>
        /// Copies the engine's sample position into the playing model on each tick. The timer stops
        /// itself when there is no playing model, or when the position is 0 and the stream reports
        /// it has stopped.
        /// </summary>
        private void _playTimer_Tick(object sender, EventArgs e)
        {
            if (_viewModel.PlayingModel == null)
            {
                _playTimer.Stop();
                return;
            }

            long res = BassEngine.GetCurrentSamplePosition(_viewModel.PlayingModel.StreamHandle, _viewModel.PlayingModel.ChannelCount);
            if (res == 0 && BassEngine.IsStopped(_viewModel.PlayingModel.StreamHandle))
            {
                _playTimer.Stop();
                return;
            }

            _viewModel.PlayingModel.CurrentPositionSample = BassEngine.GetCurrentSamplePosition(_viewModel.PlayingModel.StreamHandle, _viewModel.PlayingModel.ChannelCount);
        }

        /// <summary>
        /// Tunnels before the focused control. Holding Ctrl over a wave image whose DataContext is
        /// a SourceDataModel shows the hand cursor. After that, keys without modifiers act as
        /// window shortcuts wherever focus is, and setting Handled keeps the list view from also
        /// acting on them, e.g. Left and Right change gain instead of moving.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                IInputElement target = Mouse.DirectlyOver;
                // The exact type check matches only Image itself, not subclasses, and the
                // DataContext check limits the hand cursor to images inside list rows.
                if (target != null && target.GetType() == typeof(Image))
                {
                    if (((Image)target).DataContext != null && ((Image)target).DataContext.GetType() == typeof(SourceDataModel))
                    {
                        ((Image)target).Cursor = Cursors.Hand;
                    }
                }
            }

            // Any modifier, including the Ctrl press handled above, ends here, leaving
            // combinations such as Shift+Right to the command gestures.
            if (Keyboard.Modifiers != ModifierKeys.None)
                return;

            // Space, keypad 5 and the digit 5 all run the Play toggle.
            if (e.Key == Key.Space || e.Key == Key.NumPad5 || e.Key == Key.D5)
            {
                Command_Play(sender, null);
                e.Handled = true;
            }
            else if (e.Key == Key.R)
            {
                Command_PlayReference(sender, null);
                e.Handled = true;
            }
            else if (e.Key == Key.Left)
            {
                Command_DecreaseGain(sender, null);
                e.Handled = true;
            }
            else if (e.Key == Key.Right)
            {
                Command_IncreaseGain(sender, null);
                e.Handled = true;
            }
            else if (e.Key == Key.NumPad0 || e.Key == Key.D0)
            {
                Command_Stop(sender, null);
                e.Handled = true;
            }
            else if (e.Key == Key.NumPad3 || e.Key == Key.D3)
            {
                Command_Forward(sender, null);
                e.Handled = true;
            }
            else if (e.Key == Key.NumPad1 || e.Key == Key.D1)
            {
                Command_Rewind(sender, null);
                e.Handled = true;
            }
            else if (e.Key == Key.NumPad4 || e.Key == Key.D4)
            {
                // Digit 4 steps back: within half a second after the play start it goes to the
                // file head, otherwise to the play start. Rate / 2 samples is half a second, so at
                // 44100 with the play start at 10000 the threshold is 32050.
                if (_viewModel.PlayingModel != null)
                {
                    if (_viewModel.PlayingModel.CurrentPositionSample <= _viewModel.PlayingModel.PlayStartSample + _viewModel.PlayingModel.Rate / 2)
                    {
                        Command_GoHead(sender, null);
                    }
                    else
                    {
                        Command_GoStart(sender, null);
                    }
                }
                e.Handled = true;
            }
            else if (e.Key == Key.NumPad6 || e.Key == Key.D6)
            {
                // Digit 6 jumps to the play start only while the position is at most half a second
                // past it, including any point before it; further on it does nothing.
                if (_viewModel.PlayingModel != null)
                {
                    if (_viewModel.PlayingModel.CurrentPositionSample <= _viewModel.PlayingModel.PlayStartSample + _viewModel.PlayingModel.Rate / 2)
                    {
                        Command_GoStart(sender, null);
                    }
                }
                e.Handled = true;
            }
            else if (e.Key == Key.NumPad9 || e.Key == Key.D9)
            {
                // Digit 9 moves the play start of the single selected row forward by one fiftieth
                // of the file, clamped to the sample count, and applies it only if it stays below
                // the play end. Example: 100000 samples and a start of 0 give a new start of 2000.
                if (sourceListView.SelectedItems.Count == 1)
                {
                    SourceDataModel model = (SourceDataModel)sourceListView.SelectedItems[0];

                    long val = model.PlayStartSample + (model.SampleCount / 50);
                    if (val > model.SampleCount)
                        val = model.SampleCount;

                    if (val < model.PlayEndSample)
                    {
                        _viewModel.ChangeRange(model, val, model.PlayEndSample);
                    }
                }

                e.Handled = true;
            }
            else if (e.Key == Key.NumPad7 || e.Key == Key.D7)
            {
                // Digit 7 moves the play start back by one fiftieth of the file, clamped at 0;
                // from 1000 with a step of 2000 the start becomes 0.
                if (sourceListView.SelectedItems.Count == 1)
                {
                    SourceDataModel model = (SourceDataModel)sourceListView.SelectedItems[0];

                    long val = model.PlayStartSample - (model.SampleCount / 50);
                    if (val < 0)
                        val = 0;

                    if (val < model.PlayEndSample)
                    {
                        _viewModel.ChangeRange(model, val, model.PlayEndSample);
                    }
                }

                e.Handled = true;
            }
            else if (e.Key == Key.Add || e.Key == Key.OemPlus)
            {
                Command_VolumeUp(sender, null);
                e.Handled = true;
            }
            else if (e.Key == Key.Subtract || e.Key == Key.OemMinus)
            {
                Command_VolumeDown(sender, null);
                e.Handled = true;
            }
        }


        /// <summary>
        /// Releasing Ctrl removes the hand cursor from a wave image, but only outside envelope edit
        /// mode and only when the cursor is still the hand set in Window_PreviewKeyDown.
        /// </summary>
        private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                if (!WaveControl.Config.EnveropeEditMode)
                {
                    IInputElement target = Mouse.DirectlyOver;
                    if (target != null && target.GetType() == typeof(Image))
                    {
                        // The cursor is cleared only for a list row's image whose cursor is the
                        // hand, so other cursors set on the image are kept.
                        if (
                            (((Image)target).DataContext != null) &&
                            (((Image)target).DataContext.GetType() == typeof(SourceDataModel)) &&
                            (((Image)target).Cursor == Cursors.Hand)
                            )
                        {
                            ((Image)target).Cursor = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sorts by the clicked header's key. The wave header has a null Tag and does nothing. The
        /// selection is saved by file name before the sort and restored after it, with _sorting set
        /// so the restore does not trigger auto-play.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (((GridViewColumnHeader)sender).Tag == null)
                return;

            _sorting = true;
            BackupSelectFiles();
            _viewModel.SortModels((SourceDataModelCollection.SortKey)((GridViewColumnHeader)sender).Tag);
            RestoreSelectFiles();
            _sorting = false;
        }
        /// <summary>
        /// Syncs each item's check with the current visibility flag and opens the column menu;
        /// every header, sortable or not, opens the same menu.
        /// </summary>
        private void Header_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            _timeMenu.IsChecked = Config.TimeHeaderVisible;
            _channelMenu.IsChecked = Config.ChannelHeaderVisible;
            _bitMenu.IsChecked = Config.BitHeaderVisible;
            _rateMenu.IsChecked = Config.RateHeaderVisible;
            _playStartMenu.IsChecked = Config.PlayStartHeaderVisible;
            _playEndMenu.IsChecked = Config.PlayEndHeaderVisible;
            _rmsMenu.IsChecked = Config.RMSHeaderVisible;

            _headerMenu.IsOpen = true;
        }

        /// <summary>
        /// IsChecked still holds the state set when the menu opened, so storing its negation
        /// toggles the column: a checked Time item makes TimeHeaderVisible false, and SetView then
        /// rebuilds without that column.
        /// </summary>
        private void HeaderMenu_Click(object sender, RoutedEventArgs e)
        {
            if (sender == _timeMenu)
                Config.TimeHeaderVisible = !_timeMenu.IsChecked;
            else if (sender == _channelMenu)
                Config.ChannelHeaderVisible = !_channelMenu.IsChecked;
            else if (sender == _bitMenu)
                Config.BitHeaderVisible = !_bitMenu.IsChecked;
            else if (sender == _rateMenu)
                Config.RateHeaderVisible = !_rateMenu.IsChecked;
            else if (sender == _playStartMenu)
                Config.PlayStartHeaderVisible = !_playStartMenu.IsChecked;
            else if (sender == _playEndMenu)
                Config.PlayEndHeaderVisible = !_playEndMenu.IsChecked;
            else if (sender == _rmsMenu)
                Config.RMSHeaderVisible = !_rmsMenu.IsChecked;

            SetView();
        }

        /// <summary>
        /// Turns every optional column on and rebuilds the view.
        /// </summary>
        private void allMenu_Click(object sender, RoutedEventArgs e)
        {
            Config.TimeHeaderVisible = true;
            Config.ChannelHeaderVisible = true;
            Config.BitHeaderVisible = true;
            Config.RateHeaderVisible = true;
            Config.PlayStartHeaderVisible = true;
            Config.PlayEndHeaderVisible = true;
            Config.TimeHeaderVisible = true;
            Config.RMSHeaderVisible = true;

            SetView();
        }

        /// <summary>
        /// Stores a header's new width in Config under its sort key, so SaveConfig keeps user
        /// resizing. Nothing is stored while SetView has _columnWidthUpdating set.
        /// </summary>
        private void Header_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_columnWidthUpdating)
                return;

            GridViewColumnHeader header = (GridViewColumnHeader)sender;

            // The wave header has no Tag, so its size changes are marked handled and not stored.
            if (header == null || header.Tag == null)
            {
                e.Handled = true;
                return;
            }

            switch ((SourceDataModelCollection.SortKey)header.Tag)
            {
                case SourceDataModelCollection.SortKey.Filename:
                    Config.FilenameHeaderWidth = e.NewSize.Width;
                    break;
                case SourceDataModelCollection.SortKey.Time:
                    Config.TimeHeaderWidth = e.NewSize.Width;
                    break;
                case SourceDataModelCollection.SortKey.Channel:
                    Config.ChannelHeaderWidth = e.NewSize.Width;
                    break;
                case SourceDataModelCollection.SortKey.Bit:
                    Config.BitHeaderWidth = e.NewSize.Width;
                    break;
                case SourceDataModelCollection.SortKey.Rate:
                    Config.RateHeaderWidth = e.NewSize.Width;
                    break;
                case SourceDataModelCollection.SortKey.PlayStart:
                    Config.PlayStartHeaderWidth = e.NewSize.Width;
                    break;
                case SourceDataModelCollection.SortKey.PlayEnd:
                    Config.PlayEndHeaderWidth = e.NewSize.Width;
                    break;
                case SourceDataModelCollection.SortKey.RMS:
                    Config.RMSHeaderWidth = e.NewSize.Width;
                    break;
                case SourceDataModelCollection.SortKey.Gain:
                    Config.GainHeaderWidth = e.NewSize.Width;
                    break;
                // Keys without a width setting, such as IsEdited for the marker column, are marked
                // handled and not stored.
                default:
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the Open Recent submenu on each opening from RecentFiles, newest first. Each
        /// item shows just the file name and keeps the full path in Tag for item_Click.
        /// </summary>
        private void MenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            mnOpenRecent.Items.Clear();

            foreach (string file in Config.RecentFiles)
            {
                MenuItem item = new MenuItem();
                item.Header = System.IO.Path.GetFileName(file);
                item.Tag = file;
                item.Click += new RoutedEventHandler(item_Click);

                mnOpenRecent.Items.Add(item);
            }
        }

        private void item_Click(object sender, RoutedEventArgs e)
        {
            // LoadList returns false without any message if the file has disappeared since the
            // menu was built.
            LoadList(((MenuItem)sender).Tag.ToString());
        }
        #endregion

        /// <summary>
        /// Makes arrow keys wrap around in the list: Down on the last row jumps to the first row
        /// and Up on the first row jumps to the last. This applies only with more than one row,
        /// exactly one selected and no modifiers. The new row is focused so further arrow keys
        /// continue from it, and with auto-play on the new selection starts playing.
        /// </summary>
        private void sourceListView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down && Keyboard.Modifiers == ModifierKeys.None && sourceListView.Items.Count > 1 && sourceListView.SelectedItems.Count == 1 && sourceListView.SelectedIndex == sourceListView.Items.Count - 1)
            {
                sourceListView.SelectedIndex = 0;
                sourceListView.ScrollIntoView(sourceListView.SelectedItem);
                sourceListView.UpdateLayout();

                // ScrollIntoView and UpdateLayout come first so a row outside the visible area has
                // a container to focus.
                ListBoxItem item = (ListBoxItem)sourceListView.ItemContainerGenerator.ContainerFromItem(sourceListView.SelectedItem);
                if (item != null)
                    item.Focus();

                e.Handled = true;
            }
            else if (e.Key == Key.Up && Keyboard.Modifiers == ModifierKeys.None && sourceListView.Items.Count > 1 && sourceListView.SelectedItems.Count == 1 && sourceListView.SelectedIndex == 0)
            {
                sourceListView.SelectedIndex = sourceListView.Items.Count - 1;
                sourceListView.ScrollIntoView(sourceListView.SelectedItem);
                sourceListView.UpdateLayout();

                ListBoxItem item = (ListBoxItem)sourceListView.ItemContainerGenerator.ContainerFromItem(sourceListView.SelectedItem);
                if (item != null)
                    item.Focus();
                
                e.Handled = true;
            }
        }

        /// <summary>
        /// The toolbar buttons call the command handlers directly with null event arguments; the
        /// handlers do not read them.
        /// </summary>
        private void playButton_Click(object sender, RoutedEventArgs e)
        {
            Command_Play(this, null);            
        }

        private void stopButton_Click(object sender, RoutedEventArgs e)
        {
            Command_Stop(this, null);
        }

        /// <summary>
        /// Every value from the volume bar is applied to the engine's master gain, and allowChanged
        /// is set to true so the bar accepts the change.
        /// </summary>
        private void volumeBar_CurrentValueChanged(object sender, double value, ref bool allowChanged)
        {
            BassEngine.MasterGain = (float)value;
            allowChanged = true;
        }

        private void loopButton_Click(object sender, RoutedEventArgs e)
        {
            Command_Loop(null, null);
        }

        private void autoplayButton_Click(object sender, RoutedEventArgs e)
        {
            Command_SelectToPlay(null, null);
        }

        private void envelopeButton_Click(object sender, RoutedEventArgs e)
        {
            Command_EnvelopeEditMode(null, null);
        }
    }
}
