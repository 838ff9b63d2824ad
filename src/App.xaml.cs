using System.Windows;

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
            MainWindow window = new MainWindow();
            MainWindow = window;
            window.Show();
        }
    }
}
