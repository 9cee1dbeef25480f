/*
 * Settings dialog. OK closes with DialogResult true, while Cancel and Esc close without setting a
 * result. The browse button fills the external application path from a picker limited to .exe
 * files, and Reset restores fixed default values to the controls.
 */
using System.Windows;
using Microsoft.Win32;
using System.Windows.Input;

namespace Volt
{
    /// <summary>
    /// Interaction logic for SettingWindow.xaml
    /// </summary>
    public partial class SettingWindow : Window
    {
        public SettingWindow()
        {
            InitializeComponent();
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }

        private void selectExternalAppButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = "*.exe|*.exe";
            dialog.Multiselect = false;

            // ShowDialog's result is read directly; true means a file was chosen.
            if(dialog.ShowDialog(this).Value)
            {
                this.externalAppTextBox.Text = dialog.FileName;
            }
        }

        private void resetButton_Click(object sender, RoutedEventArgs e)
        {
            // Reset writes only to this window's controls: the first device and rate entries, gain
            // steps of 0.1 and 0.01, and the listed pen, speed, cache and silence values.
            this.deviceComboBox.SelectedIndex = 0;
            this.rateComboBox.SelectedIndex = 0;
            this.gainIntervalLargeTextBox.Value = 0.1f;
            this.gainIntervalSmallTextBox.Value = 0.01f;
            this.envelopeEditPenSizeTextBox.Value = 5;
            this.envelopeEditSpeedTextBox.Value = 1;
            this.useCacheCheckBox.IsChecked = true;
            this.cacheClearTextBox.Value = 10;
            this.silenceLevelTextBox.Value = -20;
        }
    }
}
