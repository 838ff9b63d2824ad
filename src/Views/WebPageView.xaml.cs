/*
 * A WPF window that hosts a CefSharp browser. When loaded, it places itself beside the
 * application's main window. `load` navigates the browser. `SetCookie` writes csrftoken and
 * sessionid into CEF's global cookie store for Global.BASE_URL, so later requests there can carry
 * them.
 */
using CefSharp;
using System;
using System.Windows;
using System.Windows.Controls;
using Ikev2VPN.Common;
using CefSharp.Wpf;

namespace Ikev2VPN.Views
{
    /// <summary>
    /// Interaction logic for WebPageView.xaml
    /// </summary>
    public partial class WebPageView : Window
    {
        public WebPageView()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var mainWindow = Application.Current.MainWindow;
            Console.WriteLine(this.ActualWidth);
            // Puts this window's right edge against the main window's left edge; for example, main
            // Left 500 and width 300 give Left 200.
            Left = mainWindow.Left - this.ActualWidth;
            Top = mainWindow.Top;
        }


        public void load(string url)
        {
            Browser.Address = url;
        }

        public void SetCookie(string csrf, string sessionid)
        {
            // The global manager is shared by every browser in the process, not just this
            // window's.
            var manager = Cef.GetGlobalCookieManager(null);
            var csrfCookie = new Cookie()
            {
                Name = "csrftoken",
                Value = csrf
            };
            var sessionCookie = new Cookie()
            {
                Name = "sessionid",
                Value = sessionid
            };
            // A null callback means completion is not reported and nothing waits for it.
            manager.SetCookie(Global.BASE_URL, csrfCookie, null);
            manager.SetCookie(Global.BASE_URL, sessionCookie, null);

        }
    }
}
