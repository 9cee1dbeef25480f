/*
 * Edits the play range, loop points and gain of one SourceDataModel, or only the gain when several
 * models are given. For a single model the range can be typed as times or as sample counts, and
 * each pair is kept in step through the model's Rate, or it can be taken from the file's loop
 * points. SetModels fills the fields and records the loaded values; Window_Loaded picks the
 * focused field from the state SetModels leaves, so SetModels must run before the window loads.
 * IsRangeEdited and IsGainEdited compare the fields against the recorded values, and
 * PlayStartSample, PlayEndSample and Gain return the field values.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Input;
using WpfLibrary.Models;
using WpfLibrary.CustomControls;
using WpfLibrary.Components;

namespace Volt
{
    /// <summary>
    /// Interaction logic for EditWindow.xaml
    /// </summary>
    public partial class EditWindow : Window
    {
        /// <summary>
        /// The values SetModels loaded from the model. -1 and float.MinValue mean nothing was
        /// loaded, as after a multi-selection, and IsRangeEdited tests for -1 before comparing.
        /// </summary>
        long _oldStartSample = -1;
        long _oldEndSample = -1;
        float _oldGain = float.MinValue;

        /// <summary>
        /// Set only for a single selection. The ValueInputed handlers and the loop button act only
        /// while it is non-null.
        /// </summary>
        SourceDataModel _model = null;

        /// <summary>
        /// モデルの再生範囲が編集された場合、Trueを返す
        /// </summary>
        public bool IsRangeEdited
        {
            get
            {
                // True only when all of these hold: the range group is enabled, both original
                // sample values were loaded, neither sample box text gives -1 from
                // Utility.GetTimeValue, and at least one sample value differs from what was
                // loaded. For example, loaded 0..88200 with the start edited to 44100 gives true.
                if (this.playRangeGroup.IsEnabled && // 範囲部分が無効化されていないこと
                    // ソース情報が取得できていない状態では始端/終端のサンプル数が取得できない
                    this._oldStartSample != -1 &&
                    this._oldEndSample != -1 &&
                    Utility.GetTimeValue(this.startSampleTextBox.Text) != -1d &&
                    Utility.GetTimeValue(this.endSampleTextBox.Text) != -1d &&
                    // 変更値の判定
                    (this._oldStartSample != (long)this.startSampleTextBox.Value || this._oldEndSample != (long)this.endSampleTextBox.Value))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// モデルのボリュームが編集された場合、Trueを返す
        /// </summary>
        public bool IsGainEdited
        {
            get
            {
                // With a multi-selection _oldGain stays float.MinValue, so any gain differs from
                // it and only the text parse below decides the result.
                if (this._oldGain != (float)this.gainTextBox.Value)
                {
                    double gain;
                    // gainTextBox.ValueはnullでVolumeを取得していると「ー」を入力後にenterキーを押したり
                    // ボリューム欄以外をクリックして編集を確定したときに値が変わらない場合も変更判定になってしまう
                    // テキストボックス内の文字列をdouble変換して判定することで回避
                    // ○ gainTextBox.TextがnullまたはEmptyの場合はdoubleに変換できない
                    if (double.TryParse(this.gainTextBox.Text, out gain))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// モデルの再生始端サンプル数を返す
        /// </summary>
        public long PlayStartSample
        {
            get { return (long)this.startSampleTextBox.Value; }
        }

        /// <summary>
        /// モデルの再生終端サンプル数を返す
        /// </summary>
        public long PlayEndSample
        {
            get { return (long)this.endSampleTextBox.Value; }
        }

        /// <summary>
        /// モデルのボリュームを返す
        /// </summary>
        public float Gain
        {
            get { return (float)this.gainTextBox.Value; }
        }

        /// <summary>
        /// EditWindowクラス
        /// </summary>
        public EditWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// ウィンドウの編集対象モデルを設定する
        /// </summary>
        /// <param name="models"></param>
        public void SetModels(IList models)
        {
            // Several models leave _model null and show "-" placeholders in the range fields.
            // Otherwise models[0] is read, so the list must hold at least one model.
            if (models.Count > 1)
            {
                // 複数選択時は再生範囲指定無効化
                this.playRangeGroup.IsEnabled = false;
                this.startTimeTextBox.Text = "-";
                this.endTimeTextBox.Text = "-";
                this.startSampleTextBox.Text = "-";
                this.endSampleTextBox.Text = "-";
                this.loopStartLabel.Content = "-";
                this.loopEndLabel.Content = "-";
                // Gain is the only editable value in this case, and its font is made bold.
                this.gainTextBox.FontWeight = FontWeights.Bold;
            }
            else
            {
                this._model = (SourceDataModel)models[0];

                // 再生範囲指定
                this.startTimeTextBox.MinValue = 0;
                // Time boxes are bounded from 0 to the model's Length and sample boxes from 0 to
                // its SampleCount. The loaded sample values are also stored for IsRangeEdited.
                this.startTimeTextBox.MaxValue = this._model.Length;
                this.startTimeTextBox.ValueText = this._model.PlayStartText;
                this.endTimeTextBox.MinValue = 0;
                this.endTimeTextBox.MaxValue = this._model.Length;
                this.endTimeTextBox.ValueText = this._model.PlayEndText;
                this.startSampleTextBox.MinValue = 0;
                this.startSampleTextBox.MaxValue = this._model.SampleCount;
                this.startSampleTextBox.Value = this._model.PlayStartSample;
                this._oldStartSample = this._model.PlayStartSample;
                this.endSampleTextBox.MinValue = 0;
                this.endSampleTextBox.MaxValue = this._model.SampleCount;
                this.endSampleTextBox.Value = this._model.PlayEndSample;
                this._oldEndSample = this._model.PlayEndSample;

                // ループポイント指定
                var info = AudioInfo.GetAudioInfo(this._model.Filename);
                // Loop values are shown and the apply button enabled only when both loop points
                // are present (not -1). If either is missing, the button's enabled state is not
                // changed here.
                if (info.LoopStartSample != -1 && info.LoopEndSample != -1)
                {
                    this.loopStartLabel.Content = info.LoopStartSample;
                    this.loopEndLabel.Content = info.LoopEndSample;
                    this.applyLoopPointButton.IsEnabled = true;
                }
                else
                {
                    this.loopStartLabel.Content = "-";
                    this.loopEndLabel.Content = "-";
                }

                // Volume
                this.gainTextBox.Value = this._model.Gain;
                // Stored so IsGainEdited can tell whether the gain changed.
                this._oldGain = this._model.Gain;
            }
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Esc goes through the cancel handler, so the dialog result is false, as it is for the
        /// Cancel button.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // ウィンドウ上でEscキー押下された場合には閉じる
            if (e.Key == Key.Escape)
            {
                this.cancelButton_Click(null, null);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Focuses the first editable field: the start time when the range is editable, otherwise
        /// the gain.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.playRangeGroup.IsEnabled)
            {
                this.startTimeTextBox.SelectAll();
                this.startTimeTextBox.Focus();
            }
            else
            {
                this.gainTextBox.SelectAll();
                this.gainTextBox.Focus();
            }
        }

        /// <summary>
        /// Converts the entered time to samples as time × Rate; for example 1.5 s at 44100 gives
        /// 66150. If the start then passes the end, the end fields are moved up to it so that start
        /// never exceeds end.
        /// </summary>
        private void startTimeTextBox_ValueInputed(object sender, EventArgs e)
        {
            // 変更された場合のみサンプル数欄を変更
            if (this._model != null)
            {
                this.startSampleTextBox.Value = this.startTimeTextBox.Value * this._model.Rate;
                if (this.startSampleTextBox.Value > this.endSampleTextBox.Value)
                {
                    this.endTimeTextBox.Value = this.startTimeTextBox.Value;
                    this.endSampleTextBox.Value = this.startSampleTextBox.Value;
                }
            }
        }

        /// <summary>
        /// Converts the end time to samples the same way. An end earlier than the start pulls the
        /// start fields down to match it.
        /// </summary>
        private void endTimeTextBox_ValueInputed(object sender, EventArgs e)
        {
            // 変更された場合のみサンプル数欄を変更
            if (this._model != null)
            {
                this.endSampleTextBox.Value = this.endTimeTextBox.Value * this._model.Rate;
                if (this.startSampleTextBox.Value > this.endSampleTextBox.Value)
                {
                    this.startTimeTextBox.Value = this.endTimeTextBox.Value;
                    this.startSampleTextBox.Value = this.endSampleTextBox.Value;
                }
            }
        }

        /// <summary>
        /// Converts samples back to time as samples ÷ Rate; for example 88200 at 44100 gives 2 s. A
        /// start past the end moves the end fields up to it.
        /// </summary>
        private void startSampleTextBox_ValueInputed(object sender, EventArgs e)
        {
            // 変更された場合のみ時間欄を変更
            if (this._model != null)
            {
                this.startTimeTextBox.Value = this.startSampleTextBox.Value / this._model.Rate;
                if (this.startSampleTextBox.Value > this.endSampleTextBox.Value)
                {
                    this.endTimeTextBox.Value = this.startTimeTextBox.Value;
                    this.endSampleTextBox.Value = this.startSampleTextBox.Value;
                }
            }
        }

        /// <summary>
        /// Converts the end sample count to time. An end below the start pulls the start fields
        /// down to it.
        /// </summary>
        private void endSampleTextBox_ValueInputed(object sender, EventArgs e)
        {
            // 変更された場合のみ時間欄を変更
            if (this._model != null)
            {
                this.endTimeTextBox.Value = this.endSampleTextBox.Value / this._model.Rate;
                if (this.startSampleTextBox.Value > this.endSampleTextBox.Value)
                {
                    this.startTimeTextBox.Value = this.endTimeTextBox.Value;
                    this.startSampleTextBox.Value = this.endSampleTextBox.Value;
                }
            }
        }

        /// <summary>
        /// The labels hold numbers here, because the button is enabled only when both loop points
        /// were found. The time fields are then derived from the new sample values by dividing by
        /// Rate.
        /// </summary>
        private void applyLoopPointButton_Click(object sender, RoutedEventArgs e)
        {
            if (this._model != null)
            {
                // サンプル数設定時に測値の変更チェックは行われないので、サンプル数の値を変換し設定する
                this.startSampleTextBox.Value = int.Parse(this.loopStartLabel.Content.ToString());
                this.endSampleTextBox.Value = int.Parse(this.loopEndLabel.Content.ToString());
                this.startTimeTextBox.Value = this.startSampleTextBox.Value / this._model.Rate;
                this.endTimeTextBox.Value = this.endSampleTextBox.Value / this._model.Rate;
            }
        }
    }
}
