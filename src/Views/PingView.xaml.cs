using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Ikev2VPN.Common;
using MaterialDesignThemes.Wpf;

namespace Ikev2VPN.Views
{
    /// <summary>
    /// PingView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class PingView : Page
    {
        /// <summary>
        /// The page's layout holds only an empty grid, so this constructor only loads it.
        /// </summary>
        public PingView()
        {
            InitializeComponent();
        }
    }
}
