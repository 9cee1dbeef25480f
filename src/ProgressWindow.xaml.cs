/*
 * Encodes the files in Models one at a time through the static BassEngine. The bounce button locks
 * the settings and starts the first file. Each DecodeComplete advances _encodeIndex and starts the
 * next file until the list is exhausted, while DecodeProgress drives the percent bar. The
 * _encoding flag blocks closing while a batch runs, and it is cleared by cancelling or by
 * completion. Format, bitrate, overwrite and output directory are read from MainWindow.Config and
 * written back to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WpfLibrary.Components;
using WpfLibrary.Models;

namespace Volt
{
    /// <summary>
    /// Interaction logic for ProgressWindow.xaml
    /// </summary>
    public partial class ProgressWindow : Window
    {
        /// <summary>
        /// Index in Models of the file being encoded. It is reset to 0 by the bounce button and
        /// advanced in BassEngine_DecodeComplete.
        /// </summary>
        int _encodeIndex = 0;
        /// <summary>
        /// True from the start of a batch until it completes or is cancelled; Window_Closing
        /// refuses to close the window while it is set.
        /// </summary>
        bool _encoding = false;

        /// <summary>
        /// The format and bitrate passed to BassEngine.Encode. They are loaded from config in
        /// Window_Loaded and then updated by the combo box handlers.
        /// </summary>
        WpfLibrary.Components.BassEngine.EncodeFormat _encodeFormat = WpfLibrary.Components.BassEngine.EncodeFormat.Wav;
        int _encodeBitrate = 0;
        /// <summary>
        /// Files to encode, in order. It must hold at least one model before bouncing, because
        /// Encode reads Models[_encodeIndex] starting at 0.
        /// </summary>
        public List<SourceDataModel> Models = new List<SourceDataModel>();

        /// <summary>
        /// エンコード形式を取得または設定する
        /// </summary>
        public WpfLibrary.Components.BassEngine.EncodeFormat EncodeFormat
        {
            get
            {
                return this._encodeFormat;
            }
            set
            {
                // Only a changed value moves the combo box. The index order here must match
                // formatComboBox's items and the reverse mapping in
                // formatComboBox_SelectionChanged, and an unlisted format selects index 0.
                if (this._encodeFormat != value)
                {
                    this._encodeFormat = value;
                    switch (this._encodeFormat)
                    {
                        case WpfLibrary.Components.BassEngine.EncodeFormat.Wav: this.formatComboBox.SelectedIndex = 0; break;
                        case WpfLibrary.Components.BassEngine.EncodeFormat.Flac: this.formatComboBox.SelectedIndex = 1; break;
                        case WpfLibrary.Components.BassEngine.EncodeFormat.Opus: this.formatComboBox.SelectedIndex = 2; break;
                        case WpfLibrary.Components.BassEngine.EncodeFormat.Ogg: this.formatComboBox.SelectedIndex = 3; break;
                        case WpfLibrary.Components.BassEngine.EncodeFormat.Aac: this.formatComboBox.SelectedIndex = 4; break;
                        case WpfLibrary.Components.BassEngine.EncodeFormat.Mp4: this.formatComboBox.SelectedIndex = 5; break;
                        case WpfLibrary.Components.BassEngine.EncodeFormat.Mp3: this.formatComboBox.SelectedIndex = 6; break;
                        default: this.formatComboBox.SelectedIndex = 0; break;
                    }
                }
            }
        }

        /// <summary>
        /// エンコードbitrateを取得または設定する
        /// </summary>
        public int EncodeBitrate
        {
            get
            {
                return this._encodeBitrate;
            }
            set
            {
                // Maps kbps to the combo box index, from 320 at index 0 down to 32 at index 12.
                // Any other value selects index 6 (128). Because the field starts at 0, a stored
                // value of 0 leaves the combo box untouched.
                if (this._encodeBitrate != value)
                {
                    this._encodeBitrate = value;
                    switch (this._encodeBitrate)
                    {
                        case 320: this.bitrateComboBox.SelectedIndex = 0; break;
                        case 256: this.bitrateComboBox.SelectedIndex = 1; break;
                        case 224: this.bitrateComboBox.SelectedIndex = 2; break;
                        case 192: this.bitrateComboBox.SelectedIndex = 3; break;
                        case 160: this.bitrateComboBox.SelectedIndex = 4; break;
                        case 144: this.bitrateComboBox.SelectedIndex = 5; break;
                        case 128: this.bitrateComboBox.SelectedIndex = 6; break;
                        case 112: this.bitrateComboBox.SelectedIndex = 7; break;
                        case 96: this.bitrateComboBox.SelectedIndex = 8; break;
                        case 64: this.bitrateComboBox.SelectedIndex = 9; break;
                        case 56: this.bitrateComboBox.SelectedIndex = 10; break;
                        case 48: this.bitrateComboBox.SelectedIndex = 11; break;
                        case 32: this.bitrateComboBox.SelectedIndex = 12; break;
                        default: this.bitrateComboBox.SelectedIndex = 6; break;
                    }
                }
            }
        }

        /// <summary>
        /// ProgresWindowクラス
        /// </summary>
        public ProgressWindow()
        {
            InitializeComponent();

            // The engine events are static, so this window subscribes here and unsubscribes in
            // Window_Closed; otherwise a closed window would keep receiving them.
            WpfLibrary.Components.BassEngine.DecodeProgress += this.BassEngine_DecodeProgress;
            WpfLibrary.Components.BassEngine.DecodeComplete += this.BassEngine_DecodeComplete;
        }

        /// <summary>
        /// 出力ディレクトリを選択する
        /// </summary>
        /// <returns></returns>
        public bool SelectOutputDirectory()
        {
            // Returns true only when a folder was chosen. The choice is written to the shared
            // config and shown in the text box.
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = "Select output directory.";
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                MainWindow.Config.OutputDirectory = dialog.SelectedPath;
                this.directoryTextBox.Text = MainWindow.Config.OutputDirectory;
                return true;
            }
            return false;
        }

        /// <summary>
        /// エンコード処理開始呼び出し
        /// </summary>
        private void Encode()
        {
            // Encode呼び出し、エンコードデータオーバーロードメソッド呼び出し
            WpfLibrary.Components.BassEngine.Encode(this._encodeFormat, this._encodeBitrate, this.Models[this._encodeIndex].Filename, MainWindow.Config.OutputDirectory, this.Models[this._encodeIndex].GainRatio, this.Models[this._encodeIndex].EnvelopeData, this.Models[this._encodeIndex].CompressRate, MainWindow.Config.BounceOverwrite);

            // The engine call just made starts encoding the current model with its gain, envelope
            // and compress rate, the chosen format and bitrate, and the config's directory and
            // overwrite setting. The labels then show progress; for example, index 1 of five
            // models shows "2 / 5".
            this.filenameLabel.Content = Path.GetFileName(this.Models[this._encodeIndex].Filename);
            this.countLabel.Content = (this._encodeIndex + 1).ToString() + " / " + this.Models.Count.ToString();
            this.countBar.Maximum = this.Models.Count;
            this.countBar.Value = this._encodeIndex + 1;
        }

        /// <summary>
        /// ウィンドウロードイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Restores the saved settings. Setting the format and bitrate through their properties
            // also selects the matching combo box items.
            this.directoryTextBox.Text = MainWindow.Config.OutputDirectory;
            this.overwriteCheckBox.IsChecked = MainWindow.Config.BounceOverwrite;
            this.EncodeFormat = MainWindow.Config.EncodeFormat;
            this.EncodeBitrate = MainWindow.Config.EncodeBitrate;
            this.bounceButton.Focus();
        }

        /// <summary>
        /// ディレクトリ選択ボタン押下イベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void directorySelectButton_Click(object sender, RoutedEventArgs e)
        {
            this.SelectOutputDirectory();
        }

        /// <summary>
        /// エンコードボタン押下イベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bounceButton_Click(object sender, RoutedEventArgs e)
        {
            // A disabled Cancel button marks a finished batch (set in BassEngine_DecodeComplete),
            // and in that state this button reads Close.
            if (this.CancelButton.IsEnabled == false)
            {
                this.Close();
                return;
            }

            // If the directory is missing, the user is asked to choose one, and dismissing the
            // dialog aborts the bounce.
            if (!Directory.Exists(this.directoryTextBox.Text))
            {
                if (!this.SelectOutputDirectory())
                {
                    return;
                }
            }

            // Restarts from the first model and disables every setting control for the duration of
            // the batch.
            this._encodeIndex = 0;
            this.bounceButton.IsEnabled = false;
            this.overwriteCheckBox.IsEnabled = false;
            this.directorySelectButton.IsEnabled = false;
            this.directoryTextBox.IsEnabled = false;
            this.formatComboBox.IsEnabled = false;
            this.bitrateComboBox.IsEnabled = false;
            this.countBar.Visibility = Visibility.Visible;
            this.percentBar.Visibility = Visibility.Visible;

            // Set before the first Encode call, so the window cannot be closed during the batch.
            this._encoding = true;
            this.Encode();
        }

        /// <summary>
        /// キャンセルボタン押下イベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Stops the engine if it is encoding and clears _encoding before calling Close, so
            // Window_Closing lets the close go through.
            if (WpfLibrary.Components.BassEngine.IsEncodeing)
            {
                WpfLibrary.Components.BassEngine.CancelEncode();
            }
            this._encoding = false;
            this.Close();          
        }

        /// <summary>
        /// Closingイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Blocks every close while a batch runs, including the title bar's close button.
            if (this._encoding)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Closeイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closed(object sender, EventArgs e)
        {
            // Matches the subscriptions made in the constructor.
            WpfLibrary.Components.BassEngine.DecodeProgress -= this.BassEngine_DecodeProgress;
            WpfLibrary.Components.BassEngine.DecodeComplete -= this.BassEngine_DecodeComplete;
        }

        /// <summary>
        /// エンコードの進捗表示をおこなう
        /// </summary>
        /// <param name="percent"></param>
        private void BassEngine_DecodeProgress(int percent)
        {
            this.percentBar.Value = percent;
            this.percentLabel.Content = percent.ToString() + "%";
        }


        private void BassEngine_DecodeComplete(bool success)
        {
            // Runs once per finished file. The success flag is not consulted, so every completion
            // advances to the next model.
            this._encodeIndex++;
            this.percentBar.Value = 100;
            this.percentLabel.Content = "100%";
            
            // For example, with 3 models the completions take the index to 1 and 2, each starting
            // the next file, and then to 3, which ends the batch.
            if (this.Models.Count > this._encodeIndex)
            {
                this.Encode();
            }
            else
            {
                // 完了
                this.filenameLabel.Content = "Finished.";

                this.bounceButton.IsEnabled = true;
                this.bounceButton.Content = "Close";
                this.bounceButton.Focus();

                this.CancelButton.IsEnabled = false;

                this.overwriteCheckBox.IsEnabled = true;
                this.directorySelectButton.IsEnabled = true;
                this.directoryTextBox.IsEnabled = true;
                this.formatComboBox.IsEnabled = true;
                // Combo box indices 0 to 2 (Wav, Flac, Opus in the format mapping) leave bitrate
                // disabled; higher indices enable it. formatComboBox_SelectionChanged applies the
                // same rule.
                if (this.formatComboBox.SelectedIndex <= 2)
                {
                    this.bitrateComboBox.IsEnabled = false;
                }
                else
                {
                    this.bitrateComboBox.IsEnabled = true;
                }
                this._encoding = false;
            }
        }

        private void overwriteCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // The overwrite choice is saved as soon as it is clicked.
            MainWindow.Config.BounceOverwrite = this.overwriteCheckBox.IsChecked.Value;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // ウィンドウ上でEscキー押下された場合には閉じる
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Esc stops any running encode and closes the window, the same as the Cancel
                // button.
                this.CancelButton_Click(null, null);
            }
        }

        private void formatComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes raised before the window is loaded. After loading, the
            // index maps back to a format, which is saved to the config.
            if (this.IsLoaded)
            {
                if (this.formatComboBox.SelectedIndex <= 2)
                {
                    this.bitrateComboBox.IsEnabled = false;
                }
                else
                {
                    this.bitrateComboBox.IsEnabled = true;
                }

                switch (this.formatComboBox.SelectedIndex)
                {
                    case 1: this._encodeFormat = WpfLibrary.Components.BassEngine.EncodeFormat.Flac; break;
                    case 2: this._encodeFormat = WpfLibrary.Components.BassEngine.EncodeFormat.Opus; break;
                    case 3: this._encodeFormat = WpfLibrary.Components.BassEngine.EncodeFormat.Ogg; break;
                    case 4: this._encodeFormat = WpfLibrary.Components.BassEngine.EncodeFormat.Aac; break;
                    case 5: this._encodeFormat = WpfLibrary.Components.BassEngine.EncodeFormat.Mp4; break;
                    case 6: this._encodeFormat = WpfLibrary.Components.BassEngine.EncodeFormat.Mp3; break;
                    default: this._encodeFormat = WpfLibrary.Components.BassEngine.EncodeFormat.Wav; break;
                }
                MainWindow.Config.EncodeFormat = this._encodeFormat;
            }
        }

        private void bitrateComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.IsLoaded)
            {
                int bitrate;
                // Parses the item text with "kbps" removed; for example, an item reading "192
                // kbps" gives 192. Text that doesn't parse stores 0.
                if (int.TryParse((this.bitrateComboBox.SelectedItem as ComboBoxItem).Content.ToString().Replace("kbps", string.Empty).Trim(), out bitrate))
                {
                    this._encodeBitrate = bitrate;
                }
                else
                {
                    this._encodeBitrate = 0;
                }
                MainWindow.Config.EncodeBitrate = this._encodeBitrate;
            }
        }
    }
}
