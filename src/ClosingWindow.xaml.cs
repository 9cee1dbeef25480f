/*
 * Asks whether to close a named file without saving and reports the answer through DialogResult.
 * Yes returns true, while No and Escape return false. Callers should call SetFilename before
 * showing the window so the message names the file.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Volt
{
    /// <summary>
    /// Interaction logic for ClosingWindow.xaml
    /// </summary>
    public partial class ClosingWindow : Window
    {
        public ClosingWindow()
        {
            InitializeComponent();
        }

        public void SetFilename(string filename)
        {
            messageTextBlock.Text = "Close \"" + filename + "\" without saving changes?";
        }

        #region Event Handlers

        private void yesButton_Click(object sender, RoutedEventArgs e)
        {
            // The caller reads true as permission to discard the unsaved changes.
            DialogResult = true;

            Close();
        }

        private void noButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;

            Close();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape counts as declining, so changes are not discarded by accident.
                noButton_Click(null, null);
                e.Handled = true;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Focusing Yes on load lets Enter or Space confirm straight away.
            yesButton.Focus();
        }

        #endregion
    }
}
