using System.Windows;

namespace Ikev2VPN.Views
{
    /// <summary>
    /// Loading.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class Loading : Window
    {
        /// <summary>
        /// Owner must be set for CenterOwner placement to work.
        /// </summary>
        public Loading(Window owner)
        {
            InitializeComponent();
            Owner = owner;
        }
    }
}
