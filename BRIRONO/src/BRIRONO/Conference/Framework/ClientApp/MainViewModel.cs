/*
 * Main window view model for the conference client: it owns the communication API, the login,
 * logged-in and settings child view models, and receives engine and WebSocket callbacks through
 * the IBrironoCFGui interface. Callbacks update login state, call state, user lists and overlay
 * dialogs, and the IsLoggedIn and SettingsShowing setters re-raise CurrentVM so the view swaps
 * between the login, logged-in and settings screens. Lost connections go through a one-second
 * DispatcherTimer countdown that ends by running the login command again. A MediaPlayer loops ring
 * sounds until SetRinging is called with NotRinging.
 */
using BRIRONO.Conference.Framework.ClientCommLib;
using BRIRONO.Shared.UtilityLib;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Windows;
using System.Windows.Media;

using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;
using BRIRONO.Conference.Framework.Logging;
using System.Windows.Threading;
using BRIRONOGuiCallbacks = BRIRONO.Conference.Framework.ClientCommLib.IBrironoCFGui;
using System.Reflection;
using System.Diagnostics;
using WebSocketSharp;


namespace BRIRONO.Conference.Framework.ClientApp
{
    public class MainViewModel : ObservableObject, BRIRONOGuiCallbacks
    {
        /// <summary>
        /// Created once in the constructor with this instance as its GUI callback target; exposed
        /// through the api property.
        /// </summary>
        BrironoCFApi _api;

        LoginViewModel _loginVM;
        public Settings Setts {
            get { return _setts; }
            set { Set(ref _setts, value); }
        }

        public SettingsViewModel SettingsVM
        {
            get { return _settingsVM; }
            set { Set(ref _settingsVM, value); }
        }

        internal LoggedInViewModel LoggedInVM {
            get { return _LoggedInVM; }
            set { Set(ref _LoggedInVM, value); }
        }

        internal LoginViewModel LoginVM
        {
            get { return _loginVM; }
            set { Set(ref _loginVM, value); }
        }

        SynchronizationHelper syncObj;
        LoggedInViewModel _LoggedInVM;
        SettingsViewModel _settingsVM;
        Settings _setts;
        private MediaPlayer m_MediaPlayer;
        DispatcherTimer ReconnectTimer;

        internal EndpointInfo _currentEndpointInfo;
        /// <summary>
        /// The setter also raises CurrentDisplayName because that property is read through this one
        /// and has no backing field of its own.
        /// </summary>
        internal EndpointInfo CurrentEndpointInfo {
            get { return _currentEndpointInfo; }
            set {
                Set(ref _currentEndpointInfo, value);
                RaisePropertyChanged("CurrentDisplayName");
            }
        }
        /// <summary>
        /// Null whenever no endpoint is set, which the IsLoggedIn setter causes on every logout.
        /// </summary>
        public string CurrentDisplayName {
            get {
                return CurrentEndpointInfo?.DisplayName;
            }
        }
        public string FormattedVersion
        {
            get
            {
                GetVersionAndSVNRevisionFromFileVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location,out string szRevision,out Version v);

                return String.Format("{0} (r{1})", v.ToString(3), szRevision);
            }
        }

        /// <summary>
        /// Reads ProductVersion as the revision text and parses FileVersion into a Version. Only a
        /// missing file is caught, and then the outputs are "N/A" and 0.0.0.0.
        /// </summary>
        internal void GetVersionAndSVNRevisionFromFileVersionInfo(string filename, out string szRevision, out System.Version v)
        {
            try
            {
                var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(filename);
                szRevision = fvi.ProductVersion;
                v = new System.Version(fvi.FileVersion);
            }
            catch (System.IO.FileNotFoundException)
            {
                szRevision = "N/A";
                v = new System.Version(0, 0, 0, 0);
            }
        }

        /// <summary>
        /// RingMode keeps the current value so MediaEnded can decide whether to loop the sound.
        /// </summary>
        public enum RingModes
        {
            NotRinging,
            CallIncoming,
            CallOutgoing,
        }

        public bool IsBusyShowing
        {
            get { return _isBusyShowing; }
            set { Set(ref _isBusyShowing, value); }
        }

        /// <summary>
        /// Sets the text and the cancel-button flag together with visibility, so a later call with
        /// defaults also clears both.
        /// </summary>
        public void SetBusyShowing(bool fIsShowing, string szBusyText = "", bool allowCancel = false)
        {
            IsBusyShowing = fIsShowing;
            BusyText = szBusyText;
            ShowBusyCancelButton = allowCancel;
        }

        public bool IsModalDialogShowing
        {
            get { return _isModalDialogShowing; }
            set { Set(ref _isModalDialogShowing, value); }
        }
        string _modalDialogMessage;
        public string ModalDialogMessage
        {
            get { return _modalDialogMessage; }
            set { Set(ref _modalDialogMessage, value); }
        }

        /// <summary>
        /// Pressing Yes on the yes/no dialog forces a relogin that logs the other session off; that
        /// dialog is only shown for the endpoint-limit close.
        /// </summary>
        public RelayCommand YesNoAffirmCommand
        {
            get
            {
                return ForceReloginCommand;
            }
        }

        /// <summary>
        /// Pressing No only hides the dialog and leaves the user logged out.
        /// </summary>
        public RelayCommand YesNoDenyCommand
        {
            get
            {
                return HideYesNoDialogCommand;
            }
        }

        public bool IsYesNoDialogShowing
        {
            get { return _isYesNoDialogShowing; }
            set { Set(ref _isYesNoDialogShowing, value); }
        }
        string _yesNoDialogMessage;
        public string YesNoDialogMessage
        {
            get { return _yesNoDialogMessage; }
            set { Set(ref _yesNoDialogMessage, value); }
        }

        public int CurrentConnectAttempts
        {
            get { return _currentConnectAttempts; }
            set { Set(ref _currentConnectAttempts, value); }
        }

        public int SecondsUntilNextReconnect
        {
            get { return _secondsUntilNextReconnect; }
            set { Set(ref _secondsUntilNextReconnect, value); }
        }

        /// <summary>
        /// True from the moment the reconnect countdown starts until the timer stops;
        /// StartReconnectTimer checks it so a second close or error event cannot start another
        /// countdown.
        /// </summary>
        public bool IsReloginInProgress
        {
            get
            {
                return _isReloginInProgress;
            }
            set
            {
                Set(ref _isReloginInProgress, value);
            }
        }

        /// <summary>
        /// Set when a dropped session should be restored. Clearing it (OnReady, CancelBusy, a
        /// terminal close reason) makes the next timer tick stop the countdown and hide the busy
        /// overlay.
        /// </summary>
        public bool NeedsReconnect
        {
            get { return _needsReconnect; }
            set { Set(ref _needsReconnect, value); }
        }

        string _busyText;
        bool _isModalDialogShowing;
        bool _isYesNoDialogShowing;
        private int _currentConnectAttempts;
        int _secondsUntilNextReconnect;
        bool _isReloginInProgress;
        bool _needsReconnect;

        public string BusyText
        {
            get { return _busyText; }
            set { Set(ref _busyText, value); }
        }

        bool _showBusyCancelButton;
        public bool ShowBusyCancelButton
        {
            get
            {
                return _showBusyCancelButton;
            }
            set
            {
                Set(ref _showBusyCancelButton, value);
            }
        }

        /// <summary>
        /// Written only by SetRinging; the MediaEnded handler reads it to decide whether to replay.
        /// </summary>
        public RingModes RingMode
        {
            get; set;
        }

        bool _isBusyShowing;
        private double _modalDialogWidth;

        IMainWindowCallbacks _mainWindowCallbacks;
        public IMainWindowCallbacks MainWindowCallbacks
        {
            get { return _mainWindowCallbacks; }
            set { Set(ref _mainWindowCallbacks, value); }
        }

        /// <summary>
        /// Settings are loaded before the API and child view models are created, because those may
        /// read Setts as they are built.
        /// </summary>
        public MainViewModel(IMainWindowCallbacks mainWindowCallbacks)
        {
            MainWindowCallbacks = mainWindowCallbacks;
            Setts = Settings.Load();
            // Made on the UI thread, so the engine's and the socket's events reach the view models there.
            syncObj = new SynchronizationHelper();
            _api = new BrironoCFApi(this, syncObj);
            LoginVM = new LoginViewModel(this);
            LoggedInVM = new LoggedInViewModel(this);
            SettingsVM = new SettingsViewModel(this);
            m_MediaPlayer = new MediaPlayer();
            // MediaEnded is the hook that loops the ring sound while RingMode is not NotRinging.
            m_MediaPlayer.MediaEnded += M_MediaPlayer_MediaEnded;
            m_MediaPlayer.MediaFailed += M_MediaPlayer_MediaFailed;
            // Created stopped; StartReconnectTimer starts it and each tick counts down one second
            // of the reconnect delay.
            ReconnectTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            ReconnectTimer.Tick += ReconnectTimer_Tick;
        }

        private void M_MediaPlayer_MediaFailed(object sender, ExceptionEventArgs e)
        {
            LogErr("Media failed to load: " + e.ErrorException.ToString());
        }

        /// <summary>
        /// Rewinding and playing again turns each one-shot sound into a loop until
        /// SetRinging(NotRinging) changes RingMode and stops the player.
        /// </summary>
        private void M_MediaPlayer_MediaEnded(object sender, EventArgs e)
        {
            if (RingMode == RingModes.NotRinging)
                return;

            m_MediaPlayer.Position = TimeSpan.Zero;
            m_MediaPlayer.Play();
        }

        public void ShowModalDialog(bool fVisible, string szText)
        {
            IsModalDialogShowing = fVisible;
            ModalDialogMessage = szText;
        }

        RelayCommand _hideModalDialogCommand;
        /// <summary>
        /// Like the other commands here, built on first read and cached, so every binding gets the
        /// same RelayCommand instance.
        /// </summary>
        public RelayCommand HideModalDialogCommand
        {
            get
            {
                if (_hideModalDialogCommand != null)
                    return _hideModalDialogCommand;
                else
                {
                    _hideModalDialogCommand = new RelayCommand(new Action(() =>
                    {
                        ShowModalDialog(false, string.Empty);
                    }));
                    return _hideModalDialogCommand;
                }
            }
        }
        
        /// <summary>
        /// Hides the yes/no dialog first, then runs the normal login command with
        /// ForceOtherUsersLogout set so the server drops the other session using this login.
        /// </summary>
        public void ForceRelogin()
        {
            this.ShowYesNoDialog(false, string.Empty);
            LoginParams lp = new LoginParams()
            {
                DialogMessage = "Connecting (with forced logoff)...",
                ForceOtherUsersLogout = true
            };
            LoginVM.LoginUserCommand.Execute(lp);
        }

        public void ShowYesNoDialog(bool fVisible, string szText)
        {
            IsYesNoDialogShowing = fVisible;
            YesNoDialogMessage = szText;
        }
        RelayCommand _forceReloginCommand;
        public RelayCommand ForceReloginCommand
        {
            get
            {
                if (_forceReloginCommand != null)
                    return _forceReloginCommand;
                else
                {
                    _forceReloginCommand = new RelayCommand(new Action(ForceRelogin));
                    return _forceReloginCommand;
                }
            }
        }
        RelayCommand _hideYesNoDialogCommand;
        public RelayCommand HideYesNoDialogCommand
        {
            get
            {
                if (_hideYesNoDialogCommand != null)
                    return _hideYesNoDialogCommand;
                else
                {
                    _hideYesNoDialogCommand = new RelayCommand(new Action(() =>
                    {
                        ShowYesNoDialog(false, string.Empty);
                    }));
                    return _hideYesNoDialogCommand;
                }
            }
        }

        RelayCommand _closeWindowCommand;
        public RelayCommand CloseWindowCommand
        {
            get
            {
                if (_closeWindowCommand != null)
                    return _closeWindowCommand;
                else
                {
                    _closeWindowCommand = new RelayCommand(new Action(() =>
                    {
                        CloseWindow();
                    }));
                    return _closeWindowCommand;
                }
            }
        }

        RelayCommand _minimizeWindowCommand;
        public RelayCommand MinimizeWindowCommand
        {
            get
            {
                if (_minimizeWindowCommand != null)
                    return _minimizeWindowCommand;
                else
                {
                    _minimizeWindowCommand = new RelayCommand(new Action(() =>
                    {
                        MainWindowCallbacks.Minimize();
                    }));
                    return _minimizeWindowCommand;
                }
            }
        }

        RelayCommand _cancelBusyCommand;
        public RelayCommand CancelBusyCommand
        {
            get
            {
                if (_cancelBusyCommand != null)
                    return _cancelBusyCommand;
                else
                {
                    _cancelBusyCommand = new RelayCommand(new Action(() =>
                    {
                        CancelBusy();
                    }));
                    return _cancelBusyCommand;
                }
            }
        }

        /// <summary>
        /// Hides the overlay, then leaves through the API. When logged out this is the cancel of a
        /// reconnect countdown, so NeedsReconnect is cleared and the next tick stops the timer.
        /// When logged in it aborts the pending call and clears IsInCall.
        /// </summary>
        private void CancelBusy()
        {
            this.SetBusyShowing(false, string.Empty, false);
            if (!IsLoggedIn)
            {
                this.NeedsReconnect = false;
                api.Leave();
            }
            else
            {
                api.Leave();
                LoggedInVM.IsInCall = false;
            }
        }
        /// <summary>
        /// Seconds counted down before an automatic reconnect; each timer tick removes one.
        /// </summary>
        private const int RECONNECT_DELAY = 20;

        internal BrironoCFApi api
        {
            get { return _api; }
        }

        NotificationWindow _currentIncomingNotification;

        bool _isLoggedIn;

        public void LogInfo(string m)
        {
            Log.Info(m);
        }

        public void LogWarn(string m)
        {
            Log.Warn(m);
        }

        public void LogErr(string m)
        {
            Log.Err(m);
        }

        /// <summary>
        /// Runs when the engine reports a call start: the view model switches to call state, the
        /// devices chosen in the in-call settings are applied, the mic is unmuted, stats restart
        /// from a fresh object and the speaker slider is synced to the engine volume.
        /// </summary>
        void BRIRONOGuiCallbacks.OnCallStarted()
        {
           LoggedInVM.CallStarted();
            _api.SetVideoDevice(this.LoggedInVM.InCallSettings.SelectedVideoDevice);
            _api.MuteMic(false);
            BrironoCFApi.CAPI.SetMicDeviceById_BrironoCF(_api._p, this.LoggedInVM.InCallSettings.SelectedMicDevice);
            BrironoCFApi.CAPI.SetSpeakerDeviceById_BrironoCF(_api._p, this.LoggedInVM.InCallSettings.SelectedSpeakerDevice);
            this.LoggedInVM.CurrentStats = new CallStats();
            this.LoggedInVM.SpeakerLevel = Convert.ToInt32(_api.GetSpeakerVolume());
        }

        /// <summary>
        /// An engine error always gets its own message. Otherwise a message appears only if the
        /// call never connected (IsInCall still false), picked by the first matching flag in this
        /// order: RingTimeout, Rejected, AlreadyAnswered, then Busy or NoEndpointsAvailable, and
        /// any other reason without EndpointDisconnect. For example Rejected|Busy shows the
        /// rejection text. Every path then clears the call flag, stops the ring sound and hides the
        /// busy overlay.
        /// </summary>
        void BRIRONOGuiCallbacks.OnCallEnded(CallTerminateReasons reasons)
        {
            if (reasons.HasFlag(CallTerminateReasons.EngineError))
            {
                this.ShowModalDialog(true, "An error occurred during the call. The call has been ended.");
            }
            else if (LoggedInVM.IsInCall == false)
            {
                // if we are NOT in a call...
                if (reasons.HasFlag(CallTerminateReasons.RingTimeout))
                {
                    this.ShowModalDialog(true, "The call was not answered.");
                }
                else if (reasons.HasFlag(CallTerminateReasons.Rejected))
                {
                    this.ShowModalDialog(true, "The call was rejected by the other party.");
                }
                else if (reasons.HasFlag(CallTerminateReasons.AlreadyAnswered))
                {
                    this.ShowModalDialog(true, "This queue call has already been answered.");
                }
                else if (!reasons.HasFlag(CallTerminateReasons.EndpointDisconnect))
                {
                    if (reasons.HasFlag(CallTerminateReasons.Busy) || reasons.HasFlag(CallTerminateReasons.NoEndpointsAvailable))
                    {
                        this.ShowModalDialog(true, "The caller is not available.");
                    }
                    else
                    {
                        this.ShowModalDialog(true, "The call failed to connect.");
                        // Only this generic failure path logs the raw flags, because its message
                        // says nothing about the cause.
                        LogInfo($"Call terminated with {reasons.ToString()}");
                    }
                }
            }

            LoggedInVM.IsInCall = false;

            // ENSURE ALL CALL AUDIO IS STOPPED
            SetRinging(RingModes.NotRinging);

            // <-- HIDE WHATEVER BLOCKING UI WAS DISPLAYED FROM PREVIOUS OPERATION
            this.SetBusyShowing(false,String.Empty);
        }

        void BRIRONOGuiCallbacks.NotifyMsg(string m)
        {
            Debugger.Log(0, "IBrironoCFGui.NotifyMsg", m);
        }

        void BRIRONOGuiCallbacks.OnWebSocketOpen()
        {
        }

        /// <summary>
        /// Called when the server accepts the login. Credentials are saved only when SaveAuth is
        /// on, and they are taken from the login view model as typed.
        /// </summary>
        void BRIRONOGuiCallbacks.OnReady(EndpointInfo ei)
        {
            if (Setts.SaveAuth == true)
            {
                Setts.LastAuthUser = this.LoginVM.Login;
                Setts.LastAuthPass = this.LoginVM.Password;
                Setts.Save();
            }
            CurrentEndpointInfo = ei;

            // Switches CurrentVM to the logged-in screen; clearing NeedsReconnect lets any running
            // countdown stop on its next tick, and the attempt counter starts over for the next
            // drop.
            IsLoggedIn = true;
            NeedsReconnect = false;
            this.CurrentConnectAttempts = 0;
        }

        /// <summary>
        /// Turns a WebSocket close code into the login screen's failure text. Normal closure (1000)
        /// clears it, null uses defaultMsg, 4000–4999 is read as a TerminateReason and described by
        /// its string value, and anything else shows the raw number, so 1006 becomes "Disconnected
        /// (1006)".
        /// </summary>
        private void SetErrorReason(int? closeStatusCode, string defaultMsg)
        {
            if (closeStatusCode == (int)CloseStatusCode.Normal)
            {
                LoginVM.LoginFailReason = string.Empty;
            }
            else if (closeStatusCode == null)
            {
                LoginVM.LoginFailReason = defaultMsg;
            }
            else if (closeStatusCode >= 4000 && closeStatusCode < 5000)
            {
                TerminateReason tr = (TerminateReason)closeStatusCode.Value;
                LoginVM.LoginFailReason = "Login failed: " + tr.GetStringValue();
            }
            else
            {
                LoginVM.LoginFailReason = "Disconnected (" + ((int)closeStatusCode).ToString() + ")";
            }
        }

        /// <summary>
        /// The previous login state is kept before IsLoggedIn is cleared, so a reconnect is tried
        /// only for a session that was live or already reconnecting. Clearing IsLoggedIn also hides
        /// the busy overlay and empties the lists.
        /// </summary>
        void BRIRONOGuiCallbacks.OnWebSocketClose(int closeStatusCode)
        {
            SetErrorReason(closeStatusCode, string.Empty);
            LoggedInVM.IsCallIncoming = false;
            var oldIsLoggedInValue = IsLoggedIn;
            IsLoggedIn = false;
            // The endpoint-limit close asks whether to force the other session off and returns
            // without scheduling a reconnect; the answer arrives through YesNoAffirmCommand or
            // YesNoDenyCommand.
            if (closeStatusCode == (int)TerminateReason.UserEndpointLimit)
            {
                this.ShowYesNoDialog(true,
                    "Another user is already logged on with this username from a different computer. Would you like to forcibly disconnect that user?");
                return;
            }
            else if (closeStatusCode == (int)TerminateReason.UserForcedLogin)
            {
                TerminateReason tr = (TerminateReason)closeStatusCode;
                LoginVM.LoginFailReason = "Disconnected (" + tr.GetStringValue() + ")";
                this.ShowModalDialog(true,
                    "This computer has been forcibly disconnected because another user using this login has requested it.");
            }
            else if (oldIsLoggedInValue || NeedsReconnect)
            {
                // Reasons listed first mean a retry with the same credentials or client would fail
                // again, so reconnecting stops; RegisterTimeout and every unlisted code start the
                // countdown.
                switch ((TerminateReason)closeStatusCode)
                {
                    case TerminateReason.Unknown:
                    case TerminateReason.CompanyDeleted:
                    case TerminateReason.CompanyNotActive:
                    case TerminateReason.KioskAuthKeyChanged:
                    case TerminateReason.UserNotActive:
                    case TerminateReason.CompanyExpired:
                    case TerminateReason.UnsupportedClient:
                    case TerminateReason.NoCredentials:
                    case TerminateReason.UserForcedLogin:
                    case TerminateReason.UserDeleted:
                    case TerminateReason.InvalidCredentials:
                        this.NeedsReconnect = false;
                        return;

                    case TerminateReason.RegisterTimeout:
                    default:
                        NeedsReconnect = true;
                        StartReconnectTimer();
                        break;
                }
            }
        }

        /// <summary>
        /// Unlike a close, an error schedules a reconnect whatever its code, as long as the session
        /// was live or a reconnect was already pending; msg only becomes the failure text when no
        /// close code is given.
        /// </summary>
        void BRIRONOGuiCallbacks.OnWebSocketError(string msg, BRIRONO.Conference.Framework.ClientCommLib.Message origMsg, int? closeStatusCode)
        {
            SetErrorReason(closeStatusCode, msg);

            var oldIsLoggedInValue = IsLoggedIn;
            IsLoggedIn = false;

            if (oldIsLoggedInValue || NeedsReconnect)
            {
                NeedsReconnect = true;
                StartReconnectTimer();
            }
        }

        /// <summary>
        /// Every guard must pass: auto-reconnect enabled in the settings, a reconnect actually
        /// needed, and no countdown already running. A countdown begins at RECONNECT_DELAY and is
        /// shown by the first tick.
        /// </summary>
        private void StartReconnectTimer()
        {
            if (!Setts.AutoReconnect)
            {
                return;
            }
            if (!this.NeedsReconnect)
            {
                return;
            }
            if (IsReloginInProgress)
                return;
            IsReloginInProgress = true;
            SecondsUntilNextReconnect = RECONNECT_DELAY;
            ReconnectTimer.Start();
        }

        /// <summary>
        /// Also clears IsReloginInProgress, so a later close or error can start a new countdown.
        /// </summary>
        private void StopReconnectTimer()
        {
            ReconnectTimer.Stop();
            IsReloginInProgress = false;
        }

        /// <summary>
        /// Runs once a second on the UI thread. Starting at 20 the first tick shows 19 seconds, and
        /// the twentieth tick reaches 0, stops the timer and reconnects. The overlay offers Cancel,
        /// which goes through CancelBusy.
        /// </summary>
        private void ReconnectTimer_Tick(object sender, EventArgs e)
        {
            if (!NeedsReconnect)
            {
                StopReconnectTimer();
                this.SetBusyShowing(false, string.Empty, false);
                return;
            }
            SecondsUntilNextReconnect--;
            this.SetBusyShowing(true, $"Waiting {SecondsUntilNextReconnect} seconds to reconnect...", true);

            if (SecondsUntilNextReconnect <= 0)
            {
                StopReconnectTimer();
                Reconnect(false);
            }
        }


        /// <summary>
        /// Each attempt raises the visible counter, which OnReady resets to zero, and reuses the
        /// login command with the stored credentials in LoginVM.
        /// </summary>
        private void Reconnect(bool ForceLogoffOtherUsers)
        {
            CurrentConnectAttempts++;
            LoginParams lp = new LoginParams()
            {
                DialogMessage = $"Reconnecting... attempt #{CurrentConnectAttempts}",
                ForceOtherUsersLogout = ForceLogoffOtherUsers
            };
            LoginVM.LoginUserCommand.Execute(lp);
        }

        /// <summary>
        /// Closes the settings screen so CurrentVM returns to the logged-in view, where the
        /// incoming call is shown.
        /// </summary>
        void BRIRONOGuiCallbacks.OnIncomingCall(Message m)
        {
            var inParams = m.GetJsonDataObject<IncomingCallParams>();
            this.SettingsShowing = false;
            LoggedInVM.IsCallIncoming = true;
            LoggedInVM.IncomingCallInfo = inParams;
        }

        /// <summary>
        /// The incoming prompt is cleared either way; connected decides whether the call view is
        /// entered.
        /// </summary>
        void BRIRONOGuiCallbacks.OnIncomingCallStatus(bool connected)
        {
            LoggedInVM.IsCallIncoming = false;
            LoggedInVM.IsInCall = connected;
        }

        /// <summary>
        /// At most one notification window exists: any current one is always closed first, so
        /// show=false just dismisses it and show=true replaces it.
        /// </summary>
        internal void ShowIncomingNotification(bool show)
        {
            if (_currentIncomingNotification != null)
            {
                _currentIncomingNotification.Close();
                _currentIncomingNotification = null;
            }
            if (show)
            {
                _currentIncomingNotification = new NotificationWindow(LoggedInVM);
                _currentIncomingNotification.Show();
            }
        }

        /// <summary>
        /// RingMode is set before the player is touched, because the MediaEnded handler reads it to
        /// decide whether to loop. The incoming and outgoing modes load their own sound and play
        /// from the start.
        /// </summary>
        public void SetRinging(RingModes rm)
        {
            this.RingMode = rm;

            if (rm == RingModes.NotRinging)
            {
                m_MediaPlayer.Stop();
            }
            if (rm == RingModes.CallIncoming)
            {
                m_MediaPlayer.Open(new Uri(@"pack://siteoforigin:,,,/sounds/KioCall_Chime.mp3"));
                m_MediaPlayer.Position = TimeSpan.Zero;
                m_MediaPlayer.Play();
            }
            if (rm == RingModes.CallOutgoing)
            {
                m_MediaPlayer.Open(new Uri(@"pack://siteoforigin:,,,/sounds/KioCall_Dialing.mp3"));
                m_MediaPlayer.Position = TimeSpan.Zero;
                m_MediaPlayer.Play();
            }
        }

        /// <summary>
        /// Wraps each new entry and keeps its selection when an old entry with the same name,
        /// compared without case, was selected and the new entry is not on a call. For example, a
        /// selected "alice" stays selected as "Alice" when IsOnCall is null or false, but not when
        /// it is true.
        /// </summary>
        private void AddItemsToGroup(List<UserListEntry> listUle, ObservableCollection<UserListEntryEx> group, List<UserListEntryEx> old)
        {
            UserListEntryEx ulex;
            foreach (UserListEntry ule in listUle)
            {
                ulex = new UserListEntryEx(ule);
                var ulexOld = old.Where(x => string.Compare(x.Entry.Name, ulex.Entry.Name, ignoreCase: true) == 0).FirstOrDefault();

                if (ulexOld != null && ulexOld.IsSelected == true && ulex.Entry.IsOnCall != true)
                    ulex.IsSelected = true;

                group.Add(ulex);
            }
        }


        /// <summary>
        /// Each list is copied with ToList before its collection is replaced, so earlier selections
        /// can be carried over; a new collection is assigned instead of clearing the old one.
        /// </summary>
        void BRIRONOGuiCallbacks.UpdateUserList(BRIRONO.Conference.Framework.ClientCommLib.UserListResponseParams ulp)
        {
            var old = this.LoggedInVM.CachedCallableUsers.ToList();
            this.LoggedInVM.CachedCallableUsers = new ObservableCollection<UserListEntryEx>();
            AddItemsToGroup(ulp.Users, this.LoggedInVM.CachedCallableUsers, old);

            var old2 = this.LoggedInVM.CachedCallableKiosks.ToList();
            this.LoggedInVM.CachedCallableKiosks = new System.Collections.ObjectModel.ObservableCollection<UserListEntryEx>();
            AddItemsToGroup(ulp.Kiosks, this.LoggedInVM.CachedCallableKiosks, old2);

            var old3 = this.LoggedInVM.CachedCallableGroups.ToList();
            this.LoggedInVM.CachedCallableGroups = new System.Collections.ObjectModel.ObservableCollection<UserListEntryEx>();
            AddItemsToGroup(ulp.Groups, this.LoggedInVM.CachedCallableGroups, old3);

            // A full list refresh also corrects a stale in-call flag when the engine reports no
            // active call.
            if (!_api.IsCallActive())
                LoggedInVM.IsInCall = false;
        }

        /// <summary>
        /// Only kiosk and user entries are matched by endpoint id; entries without an id or of any
        /// other type are ignored.
        /// </summary>
        void BRIRONOGuiCallbacks.UpdateUserListEntry(BRIRONO.Conference.Framework.ClientCommLib.UserListEntry ule)
        {
            if (ule == null || ule.EndpointId == null)
                return;

            IEnumerable<UserListEntryEx> lst = null;
            if (ule.Type == EndpointNameType.Kiosk)
                lst = (from L in this.LoggedInVM.CachedCallableKiosks where L.Entry.EndpointId == ule.EndpointId select L);
            else if (ule.Type == EndpointNameType.User)
                lst = (from L in this.LoggedInVM.CachedCallableUsers where L.Entry.EndpointId == ule.EndpointId select L);
            else
                return;


            // Last, update clientside listing
            foreach (var users in this.LoggedInVM.CachedCallableUsers)
            {
                if (users.Entry.GroupMembers != null)
                {
                    // Group members carrying the same endpoint id are wrapped and updated so the
                    // call state shown inside groups follows too.
                    var updateGroupMember = from L in users.Entry.GroupMembers where L.EndpointId == ule.EndpointId select L;
                    List<UserListEntryEx> lstUpdateGroupMember = new List<UserListEntryEx>();
                    foreach (var L in updateGroupMember)
                    {
                        lstUpdateGroupMember.Add(new UserListEntryEx(L));
                    }
                    UpdateUserListEntries(lstUpdateGroupMember, ule);
                }
            }

            UpdateUserListEntries(lst, ule);
        }

        /// <summary>
        /// Copies call state and names from the update onto each matching entry and deselects
        /// anyone now on a call, so they cannot stay picked for a new call.
        /// </summary>
        private void UpdateUserListEntries(IEnumerable<UserListEntryEx> items, UserListEntry uleUpdated)
        {
            foreach (var L in items)
            {
                L.Entry.IsOnCall = uleUpdated.IsOnCall;
                if (L.Entry.IsOnCall.HasValue)
                {
                    if (L.Entry.IsOnCall.Value == true)
                        L.IsSelected = false;
                }
                L.Entry.DisplayName = uleUpdated.DisplayName;
                L.Entry.Name = uleUpdated.Name;
            }
        }

        /// <summary>
        /// Asked for by the engine whenever it needs the native window it draws video into.
        /// </summary>
        IntPtr BRIRONOGuiCallbacks.RenderSurfaceHandle
        {
            get { return MainWindowCallbacks.GetVideoHandle(); }
        }

        bool BRIRONOGuiCallbacks.PreviewGuiState
        {
            set
            {
            }
        }

        /// <summary>
        /// Engine-side volume changes are pushed to the logged-in view's speaker slider.
        /// </summary>
        int BRIRONOGuiCallbacks.SpeakerGuiPercent
        {
            set
            {
                LoggedInVM.SpeakerLevel = value;
            }
        }

        bool BRIRONOGuiCallbacks.MicMuteGuiState
        {
            set
            {
                LoggedInVM.IsMicMuted = value;
            }
        }

        /// <summary>
        /// Stats are created on demand when they come in before OnCallStarted has made a fresh
        /// object.
        /// </summary>
        void BRIRONOGuiCallbacks.OnCallStats(int users, int callSec, int rxBytes, int txBytes)
        {
            if (LoggedInVM.CurrentStats == null)
                LoggedInVM.CurrentStats = new CallStats();

            LoggedInVM.CurrentStats.Users = users;
            LoggedInVM.CurrentStats.CallSeconds = callSec;
            LoggedInVM.CurrentStats.RxBytes = rxBytes;
            LoggedInVM.CurrentStats.TxBytes = txBytes;
        }

        void BRIRONOGuiCallbacks.OnUserJoined(int uid)
        {
            SetRinging(RingModes.NotRinging);
            LoggedInVM.IsInCall = true;
        }

        void BRIRONOGuiCallbacks.OnUpdateGui()
        {
            LoggedInVM.UIStateChanged();
        }

        /// <summary>
        /// Preview size limits handed to the engine: 120 by 100, both marked as pixels by the flags
        /// below.
        /// </summary>
        double BRIRONOGuiCallbacks.PreviewMaxWidth
        {
            get { return 120; }
        }

        double BRIRONOGuiCallbacks.PreviewMaxHeight
        {
            get { return 100; }
        }

        bool BRIRONOGuiCallbacks.PreviewMaxWidthIsPx
        {
            get { return true; }
        }

        bool BRIRONOGuiCallbacks.PreviewMaxHeightIsPx
        {
            get { return true; }
        }

        bool BRIRONOGuiCallbacks.ScreenShareGuiState
        {
            set
            {
            }
        }

        /// <summary>
        /// Points to NoVideo.svg in the folder of the running assembly.
        /// </summary>
        string BRIRONOGuiCallbacks.NoVidSvgPath
        {
            get
            {
                return System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + @"\NoVideo.svg";
            }
        }
        /// <summary>
        /// Built once per view model from the build revision and the Windows application client
        /// type.
        /// </summary>
        ClientInfo BRIRONOGuiCallbacks.ClientInfo { get; } = new ClientInfo { Revision = SVNINFO.RevisionNumber, Type = ClientType.AppWindows };

        /// <summary>
        /// Both video settings are read from Setts on every access, so a saved change applies to
        /// the next request from the engine.
        /// </summary>
        AgoraAPI.VideoProfileType BRIRONOGuiCallbacks.AgoraVideoProfile
        {
            get
            {
                return Setts.AgoraVideoProfile;
            }
        }

        bool BRIRONOGuiCallbacks.SwapVideoProfileWH
        {
            get
            {
                return Setts.SwapVideoProfileWH;
            }
        }


        public double ModalDialogWidth
        {
            get { return _modalDialogWidth; }
            set { Set(ref _modalDialogWidth, value); }
        }

        /// <summary>
        /// Evaluated each time the view rebinds, which the IsLoggedIn and SettingsShowing setters
        /// trigger. Settings win over the logged-in screen, which wins over login, and each branch
        /// resizes the main window and sets the dialog width to match its layout.
        /// </summary>
        public object CurrentVM
        {
            get
            {
                if (SettingsShowing)
                {
                    MainWindowCallbacks.SetWindowSize(700, 600, false);
                    ModalDialogWidth = 400;
                    return SettingsVM;
                }

                if (IsLoggedIn)
                {
                    // While logged in, the camera saved in the settings is applied each time the
                    // screen is chosen.
                    BrironoCFApi.CAPI.SetVideoDeviceById_BrironoCF(_api._p, Setts.SelectedVideoDevice);
                    if (!LoggedInVM.IsInCall)
                        MainWindowCallbacks.SetWindowSize(700, 600, true);
                    else
                        MainWindowCallbacks.SetWindowSize(700, 600, true);
                    ModalDialogWidth = 400;
                    return LoggedInVM;
                }
                MainWindowCallbacks.SetWindowSize(250, 520, false);
                ModalDialogWidth = 220;
                return LoginVM;
            }
        }

        /// <summary>
        /// The setter body runs on every assignment, even to the same value, so it always hides the
        /// busy overlay and re-raises CurrentVM. Logging out also drops the call flag, the endpoint
        /// and all cached lists.
        /// </summary>
        public bool IsLoggedIn
        {
            get
            {
                return _isLoggedIn;
            }
            set
            {
                this.Set(ref _isLoggedIn, value);
                RaisePropertyChanged("CurrentVM");

                this.SetBusyShowing(false,string.Empty,false);

                if (!value)
                {
                    LoggedInVM.IsInCall = false;
                    this.CurrentEndpointInfo = null;
                    LoggedInVM.ClearAllLists();
                }
            }
        }

        /// <summary>
        /// Toggling settings re-raises CurrentVM so the settings screen appears or goes away.
        /// </summary>
        public bool SettingsShowing
        {
            get
            {
                return _settingsShowing;
            }
            set
            {
                this.Set(ref _settingsShowing, value);
                RaisePropertyChanged("CurrentVM");
            }
        }

        bool _settingsShowing;

        private void CloseWindow()
        {
            MainWindowCallbacks.Close();
        }

        List<DeviceObj> _videoDevices;
        List<DeviceObj> _micDevices;
        List<DeviceObj> _speakerDevices;
        /// <summary>
        /// Filled on first read and cached, so later reads return the same list. The first item is
        /// always the system default, and the engine array is read as ID, Name pairs, so four
        /// strings give two devices and three list items.
        /// </summary>
        public List<DeviceObj> VideoDevices
        {
            get
            {
                if (_videoDevices != null)
                    return _videoDevices;
                _videoDevices = new List<DeviceObj>();
                _videoDevices.Add(DeviceObj.SystemDefaultItem);
                var arr = _api.GetAllVideoDevices();
                for (int j = 0; j < arr.Length; j += 2)
                {
                    _videoDevices.Add(new DeviceObj() { ID = arr[j], Name = arr[j + 1] });
                }
                return _videoDevices;
            }
        }

        /// <summary>
        /// Same lazy build as VideoDevices, using the engine's microphone list.
        /// </summary>
        public List<DeviceObj> MicDevices
        {
            get
            {
                if (_micDevices != null)
                    return _micDevices;
                _micDevices = new List<DeviceObj>();
                _micDevices.Add(DeviceObj.SystemDefaultItem);
                var arr = _api.GetAllMicDevices();
                for (int j = 0; j < arr.Length; j += 2)
                {
                    _micDevices.Add(new DeviceObj() { ID = arr[j], Name = arr[j + 1] });
                }
                return _micDevices;
            }
        }

        /// <summary>
        /// Same lazy build as VideoDevices, using the engine's speaker list.
        /// </summary>
        public List<DeviceObj> SpeakerDevices
        {
            get
            {
                if (_speakerDevices != null)
                    return _speakerDevices;
                _speakerDevices = new List<DeviceObj>();
                _speakerDevices.Add(DeviceObj.SystemDefaultItem);
                var arr = _api.GetAllSpeakerDevices();
                for (int j = 0; j < arr.Length; j += 2)
                {
                    _speakerDevices.Add(new DeviceObj() { ID = arr[j], Name = arr[j + 1] });
                }
                return _speakerDevices;
            }
        }
    }
}
