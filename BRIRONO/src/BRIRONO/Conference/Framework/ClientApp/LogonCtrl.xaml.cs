using System.Windows;
using System.Windows.Controls;
using System.Net.NetworkInformation;

using BRIRONO.Conference.Framework;
using BRIRONO.Conference.Framework.ClientApp;
using BRIRONO.Shared;

namespace BRIRONO.Conference.Framework.ClientApp
{
    /// <summary>
    /// Interaction logic for LogonCtrl.xaml
    /// </summary>
    public partial class LogonCtrl : UserControl
    {
        /// <summary>
        /// Code-behind for the XAML user control; the constructor only builds the visual tree and
        /// adds no handlers or state.
        /// </summary>
        public LogonCtrl()
        {
            // Loads the markup, so no named elements can be used before this call.
            InitializeComponent();

        }

        // A PasswordBox can't be bound: its text is copied to and from LoginViewModel.Password.
        private void PasswordInput_Loaded(object sender, RoutedEventArgs e)
        {
            PasswordInput.Password = (DataContext as LoginViewModel)?.Password ?? string.Empty;
        }

        private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is LoginViewModel vm)
                vm.Password = PasswordInput.Password;
        }
    }
}
