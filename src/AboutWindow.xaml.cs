/*
 * Shows the running assembly's version and a clickable address label, and closes on any key press
 * or window click. Clicking the address opens it instead, without closing the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Reflection;
using System.Diagnostics;

namespace Volt
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();

            // The version comes from the executing assembly's metadata.
            versionLabel.Content = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
        }

        #region Event Handlers

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            Close();
        }

        private void Label_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start(urlLabel.Content.ToString());
            // Marking the tunnelling preview event handled stops the bubbling MouseDown from
            // reaching Window_MouseDown, so the window stays open.
            e.Handled = true;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        #endregion
    }
}
