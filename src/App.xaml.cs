using System;
using System.Threading.Tasks;
using System.Windows;
using Ikev2VPN.Common;

namespace Ikev2VPN
{
    /// <summary>
    /// The program's start: the resources come from App.xaml, then the main window opens on the
    /// intro page.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Started with Windows the current folder is the system's; the program's files are
            // read and written relative to its own folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // DNS settings a crashed run left protected are put back before anything connects.
            Task.Run(() => DnsProtectionManager.HealLeftoverOnStartup());
            MainWindow window = new MainWindow();
            MainWindow = window;
            window.Show();
        }
    }
}
