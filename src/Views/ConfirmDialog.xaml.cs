/*
 * Shows a modal-style message window whose text, icon and buttons are set through properties
 * before it loads. Window_Loaded reads those properties once and applies them to the XAML
 * controls: an icon chosen from AlertType, and a confirm button, cancel button and checkbox that
 * are each shown or removed. Show and Hide pause and resume the owning MainWindow through OnPause
 * and OnStart. Set every property before the window is first shown, because changes made after the
 * Loaded event are not applied to the controls.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FontAwesome.WPF;
using MaterialDesignThemes.Wpf;

namespace Ikev2VPN.Views
{
    /// <summary>
    /// ConfirmDialog.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ConfirmDialog : Window
    {
        private bool _shown = false;
        private MainWindow context;

        private String title = "";
        private String message = "";
        private AlertType type = AlertType.ALERT;
        private bool btnConfirmVisible = false;
        private bool btnCancelVisible = false;
        private bool btnCheckboxVisible = false;

        public string Message
        {
            get { return message; }
            set { message = value; }
        }

        public AlertType Type
        {
            get { return type; }
            set { type = value; }
        }

        public bool BtnConfirmVisible
        {
            get { return btnConfirmVisible; }
            set { btnConfirmVisible = value; }
        }

        public bool CheckBoxVisible
        {
            get { return btnCheckboxVisible; }
            set { btnCheckboxVisible = value; }
        }

        public bool BtnCancelVisible
        {
            get { return btnCancelVisible; }
            set { btnCancelVisible = value; }
        }

        /// <summary>
        /// The main window becomes the WPF Owner, so the dialog stays above it. It is also kept in
        /// context, because Show and Hide call back into it.
        /// </summary>
        public ConfirmDialog(MainWindow context)
        {
            InitializeComponent();
            Owner = context;
            this.context = context;
        }

        /// <summary>
        /// Reads the five properties and pushes them into the controls. This is the only place they
        /// reach the UI.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            textMessage.Text = Message;
            setIcon(Type);
            setbtnConfirm(BtnConfirmVisible);
            setCheckbox(CheckBoxVisible);
            setbtnCancel(BtnCancelVisible);
        }

        /// <summary>
        /// Each of the four AlertType values maps to a Material Design PackIcon kind. A value
        /// outside the enum leaves the icon as the XAML defines it.
        /// </summary>
        private void setIcon(AlertType type)
        {
            switch (type)
            {
                case AlertType.ALERT:
                    this.icon.Kind = PackIconKind.Information;
                    break;
                case AlertType.ERROR:
                    this.icon.Kind = PackIconKind.AlertCircle;
                    break;
                case AlertType.WARNING:
                    this.icon.Kind = PackIconKind.AlertCircleOutline;
                    break;
                case AlertType.SUCCESS:
                    this.icon.Kind = PackIconKind.Medal;
                    break;
            }
        }

        /// <summary>
        /// Hidden still reserves layout space, so the false branch also zeroes confirmColumn to let
        /// the other column take the width. The true branch does not give that width back.
        /// </summary>
        private void setbtnConfirm(bool visible)
        {
            if (visible)
            {
                btnConfirm.Visibility = Visibility.Visible;
            }
            else
            {
                btnConfirm.Visibility = Visibility.Hidden;
                confirmColumn.Width = new GridLength(0);
            }
        }

        /// <summary>
        /// Collapsed removes the checkbox panel from layout, so unlike the buttons no column width
        /// has to change.
        /// </summary>
        private void setCheckbox(bool visible)
        {
            if (visible)
            {
                dpCheckBox.Visibility = Visibility.Visible;
            }
            else
            {
                dpCheckBox.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Same pattern as setbtnConfirm: the false branch hides btnCancel and shrinks cancelColumn
        /// to zero width.
        /// </summary>
        private void setbtnCancel(bool visible)
        {
            if (visible)
            {
                btnCancel.Visibility = Visibility.Visible;
            }
            else
            {
                btnCancel.Visibility = Visibility.Hidden;
                cancelColumn.Width = new GridLength(0);
            }
        }

        /// <summary>
        /// Declared with new, not override, so OnPause runs only when Show is called through a
        /// ConfirmDialog reference. A call through a Window reference goes straight to base.Show.
        /// </summary>
        public new void Show()
        {
            context.OnPause();
            base.Show();
        }

        /// <summary>
        /// Calls OnStart on the owner before hiding. Closing the window does not pass through here.
        /// </summary>
        public new void Hide()
        {
            context.OnStart();
            base.Hide();
        }

        /// <summary>
        /// Selects the icon in setIcon. The default for a new dialog is ALERT.
        /// </summary>
        public enum AlertType
        {
            ALERT,
            ERROR,
            WARNING,
            SUCCESS
        }
    }
}
