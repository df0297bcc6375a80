/*
 * Backs the log-on screen. It holds the typed user name and password, which are prefilled from
 * saved settings when SaveAuth is on, and exposes commands to log on, open settings and open a
 * password-reset page. Logging on clears any earlier failure text, shows a cancellable busy
 * overlay through MainVM, and asks MainVM.api to open its web socket with the credentials and the
 * machine name, without waiting for a result.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using BRIRONO.Conference.Framework.ClientCommLib;
using System;
using System.Diagnostics;

namespace BRIRONO.Conference.Framework.ClientApp
{
    public class LoginViewModel : ObservableObject
    {
        private MainViewModel _mainVM;
        public MainViewModel MainVM
        {
            get { return _mainVM; }
            set { Set(ref _mainVM, value); }
        }

        /// <summary>
        /// MainVM is assigned first because Setts reads through it; the prefill itself reads
        /// vm.Setts directly. Without SaveAuth, both fields stay null until the user types.
        /// </summary>
        public LoginViewModel(MainViewModel vm)
        {
            MainVM = vm;

            //set last used auth to fields
            if (vm.Setts.SaveAuth)
            {
                Login = vm.Setts.LastAuthUser;
                Password = vm.Setts.LastAuthPass;
            }
        }

        /// <summary>
        /// The logged-in view model calls this on log-out, so the form comes back empty even when
        /// SaveAuth prefilled it at construction.
        /// </summary>
        public void ClearFields()
        {
            Login = String.Empty;
            Password = String.Empty;
        }

        private string _loginFailReason;
        public string LoginFailReason
        {
            get { return _loginFailReason; }
            set { Set(ref _loginFailReason, value); }
        }

        public Settings Setts
        {
            get { return MainVM.Setts; }
        }

        private string _login;
        public string Login
        {
            get { return _login; }
            set
            {
                Set(ref _login, value);
            }
        }
        private string _password;
        public string Password
        {
            get { return _password; }
            set { Set(ref _password, value); }
        }

        private RelayCommand<LoginParams> _loginUserCommand;
        public RelayCommand<LoginParams> LoginUserCommand
        {
            get
            {
                if (_loginUserCommand != null)
                    return _loginUserCommand;

                // The command is built on first read and then cached, so every binding gets the
                // same instance; the other two commands follow the same pattern.
                _loginUserCommand = new RelayCommand<LoginParams>(LoginUser);
                return _loginUserCommand;
            }
        }

        private RelayCommand _settingsCommand;
        public RelayCommand SettingsCommand
        {
            get
            {
                if (_settingsCommand != null)
                    return _settingsCommand;

                _settingsCommand = new RelayCommand(ShowSettings);
                return _settingsCommand;
            }
        }

        RelayCommand _forgotPasswordCommand;
        public RelayCommand ForgotPasswordCommand
        {
            get 
            { 
                return (_forgotPasswordCommand = _forgotPasswordCommand ?? new RelayCommand(ForgotPassword)); 
            }
        }

        private void ForgotPassword()
        {
            Process.Start("https://admin.callservice.example/?fpw");
        }


        private void ShowSettings()
        {
            // TempSetts is assigned before SettingsShowing turns true, so the settings view model
            // already holds the result of GetDeepCopy, not the live Setts, when it is shown.
            MainVM.SettingsVM.TempSetts = Setts.GetDeepCopy();
            MainVM.SettingsShowing = true;
        }

        private void LoginUser(LoginParams obj)
        {
            LoginFailReason = String.Empty;

            string dispMessage = "Connecting...";
            Boolean isClearAllQueues = false;
            // A null parameter keeps the defaults: the text Connecting... and no forced log-out of
            // other users.
            if (obj != null)
            {
                dispMessage = obj.DialogMessage;
                isClearAllQueues = obj.ForceOtherUsersLogout;
            }

            MainVM.SetBusyShowing(true,
                    dispMessage,
                    allowCancel: true);

            MainVM.api.OpenWebSocket(Setts.KioCallUrl, Login, Password, System.Environment.MachineName, isClearAllQueues);
        }
    }
    public class LoginParams
    {
        internal string DialogMessage { get; set; }
        internal Boolean ForceOtherUsersLogout { get; set; }
    }
}
