/*
 * Keeps one running instance. At startup, if another process shares this one's process name, its
 * main window is activated and this instance shuts down; otherwise the main window opens.
 */
using System.Windows;
using WpfLibrary.Components;
using System.Diagnostics;

namespace Volt
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        void Application_Startup(object sender, StartupEventArgs e)
        {
            var selfProcess = Process.GetCurrentProcess();
            var processes = Process.GetProcessesByName(selfProcess.ProcessName);
            foreach (var p in processes)
            {
                // The list includes the current process, so it is skipped by comparing Ids.
                if (p.Id != selfProcess.Id)
                {
                    WpfLibrary.Components.Utility.SetWindowActive(p.MainWindowHandle);
                    this.Shutdown();
                    return;
                }
            }
            var window = new MainWindow();
            window.Show();
        }
    }
}
