/*
 * Shows a message window configured through Message, Type and three visibility properties, which
 * Window_Loaded applies once to the icon, the buttons and the checkbox. Show pauses the owning
 * MainWindow through OnPause. Hide and closing both resume it through OnStart. Set the properties
 * before the window loads, since later changes are not pushed to the controls. If the dialog is
 * hidden and then closed, OnStart is called twice.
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
    /// SimpleDialog.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class SimpleDialog : Window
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
        /// The main window is the WPF Owner and is also kept as context for the OnPause and OnStart
        /// calls.
        /// </summary>
        public SimpleDialog(MainWindow context)
        {
            InitializeComponent();
            Owner = context;
            this.context = context;
        }

        /// <summary>
        /// The only place the properties reach the controls. The icon is set first, then the
        /// confirm button, the checkbox and the cancel button.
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
        /// Maps each AlertType to a Material Design PackIcon kind. An undefined value keeps the
        /// icon from the XAML.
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
        /// A Hidden button still holds its layout slot, so the false branch also sets confirmColumn
        /// to zero width. The true branch does not restore that width.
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
        /// Collapsed drops the checkbox panel out of layout entirely, so no column needs adjusting.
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
        /// Mirrors setbtnConfirm for the cancel button and cancelColumn.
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
        /// Uses new rather than override, so OnPause runs only when Show is called through a
        /// SimpleDialog reference. Through a Window reference, base.Show runs alone.
        /// </summary>
        public new void Show()
        {
            context.OnPause();
            base.Show();
        }

        /// <summary>
        /// Resumes the owner through OnStart; closing the dialog resumes it too.
        /// </summary>
        public new void Hide()
        {
            context.OnStart();
            base.Hide();
        }

        /// <summary>
        /// OnStart runs before base.OnClosed, so the owner is already resumed when Closed event
        /// handlers run. This happens on every close, whether or not Hide was called first.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            context.OnStart();
            base.OnClosed(e);
        }

        /// <summary>
        /// Drives the icon choice in setIcon, and a new dialog starts as ALERT.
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
