/*
 * Runs the logged-in screen. LoggedInViewModel keeps lists of users, kiosks and groups that can be
 * called, places and answers calls, and tracks in-call state such as mute, speaker level and video
 * source. A one-second DispatcherTimer copies each Cached list into a new collection and assigns
 * it to the matching Callable list, and Call reads selections from those Callable lists. When a
 * call starts, CallStarted takes a copy of the settings as InCallSettings, and device changes made
 * on that copy are forwarded to the native API through MainVM.api._p. Flags such as IsInCall and
 * IsCallIncoming also drive ringing, notifications and dialogs on MainVM. MainCtrl hands its video
 * window's handle to the hosting MainWindow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using BRIRONO.Conference.Framework.ClientCommLib;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.ComponentModel;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Windows.Media.Animation;

namespace BRIRONO.Conference.Framework.ClientApp
{
    internal class LoggedInViewModel : ObservableObject
    {
        /// <summary>
        /// The timer is created and started in the constructor; as a DispatcherTimer it ticks on
        /// the thread that created it, so the list copies are made there.
        /// </summary>
        private DispatcherTimer ListUpdateTimer;
        private CallStats _currentStats = new CallStats();

        private MainViewModel _mainVM;
        /// <summary>
        /// The Cached lists are the working copies; the Callable lists are what Call reads, and
        /// each timer tick replaces them from these.
        /// </summary>
        private ObservableCollection<UserListEntryEx> _cachedCallableUsers = new ObservableCollection<UserListEntryEx>();
        /// <summary>
        /// Empties only the Cached lists; the Callable lists keep their old entries until the next
        /// tick replaces them with empty copies, at most about one second later.
        /// </summary>
        internal void ClearAllLists()
        {
            CachedCallableUsers.Clear();
            CachedCallableKiosks.Clear();
            CachedCallableGroups.Clear();
        }
        private ObservableCollection<UserListEntryEx> _cachedCallableKiosks = new ObservableCollection<UserListEntryEx>();

        private ObservableCollection<UserListEntryEx> _cachedCallableGroups = new ObservableCollection<UserListEntryEx>();

        private ObservableCollection<UserListEntryEx> _callableUsers = new ObservableCollection<UserListEntryEx>();
        public ObservableCollection<UserListEntryEx> CachedCallableUsers
        {
            get { return _cachedCallableUsers; }
            set { Set(ref _cachedCallableUsers, value); }
        }

        public ObservableCollection<UserListEntryEx> CachedCallableKiosks
        {
            get { return _cachedCallableKiosks; }
            set { Set(ref _cachedCallableKiosks, value); }
        }

        public ObservableCollection<UserListEntryEx> CachedCallableGroups
        {
            get { return _cachedCallableGroups; }
            set { Set(ref _cachedCallableGroups, value); }
        }
        public ObservableCollection<UserListEntryEx> CallableUsers
        {
            get { return _callableUsers; }
            set { Set(ref _callableUsers, value); }
        }

        private ObservableCollection<UserListEntryEx> _callableKiosks = new ObservableCollection<UserListEntryEx>();
        public ObservableCollection<UserListEntryEx> CallableKiosks
        {
            get { return _callableKiosks; }
            set { Set(ref _callableKiosks, value); }
        }

        private ObservableCollection<UserListEntryEx> _callableGroups = new ObservableCollection<UserListEntryEx>();
        public ObservableCollection<UserListEntryEx> CallableGroups
        {
            get { return _callableGroups; }
            set { Set(ref _callableGroups, value); }
        }

        public LoggedInViewModel(MainViewModel vm)
        {
            MainVM = vm;

            ListUpdateTimer = new DispatcherTimer();
            // TimeSpan(0, 0, 1) is one second, which is the most a change to a Cached list waits
            // before it shows up in the matching Callable list.
            ListUpdateTimer.Interval = new TimeSpan(0, 0, 1);
            ListUpdateTimer.Tick += new EventHandler(ListUpdateTimer_Tick);
            ListUpdateTimer.Start();
        }

        /// <summary>
        /// Each tick builds new collections, so every setter sees a new reference and raises
        /// PropertyChanged even when nothing changed. The copies hold the same UserListEntryEx
        /// objects as the Cached lists, so an IsSelected flag set on a shown entry survives the
        /// refresh as long as that object stays in its Cached list.
        /// </summary>
        void ListUpdateTimer_Tick(object sender, EventArgs e)
        {
            CallableKiosks = new ObservableCollection<UserListEntryEx>(CachedCallableKiosks);
            CallableUsers = new ObservableCollection<UserListEntryEx>(CachedCallableUsers);
            CallableGroups = new ObservableCollection<UserListEntryEx>(CachedCallableGroups);
        }

        public Settings Setts
        {
            get { return MainVM.Setts; }
        }

        public MainViewModel MainVM
        {
            get { return _mainVM; }
            set { Set(ref _mainVM, value); }
        }

        public Settings _inCallSettings;
        /// <summary>
        /// The three dependent properties are raised here because their values come from this
        /// object or from the API, not from fields of their own.
        /// </summary>
        public Settings InCallSettings
        {
            get { return _inCallSettings; }
            set 
            { 
                Set(ref _inCallSettings, value); 
                RaisePropertyChanged("IsSelfViewEnabled");
                RaisePropertyChanged("IsSendingVideo");
                RaisePropertyChanged("IsShareScreenEnabled");
            }
        }

        #region Current Call Properties
        private bool _isInCall;
        /// <summary>
        /// Everything after Set runs on every assignment, even when the value is unchanged. The
        /// busy overlay, ringing and incoming notification are turned off, the same flag is passed
        /// to both arguments of SetThreadExecutionState, and the screen saver is disabled for true
        /// and restored for false.
        /// </summary>
        public bool IsInCall
        {
            get { return _isInCall; }
            set 
            { 
                Set(ref _isInCall, value);

                MainVM.SetBusyShowing(false);
                MainVM.SetRinging(MainViewModel.RingModes.NotRinging);
                MainVM.ShowIncomingNotification(false);

                WinAPI.SetThreadExecutionState(value, value);
                if (value)
                {
                    WinAPI.ScreenSaverHelper.DisableScreenSaver();
                }
                else
                {
                    WinAPI.ScreenSaverHelper.RestoreScreenSaverState();
                }


            }
        }

        public CallStats CurrentStats
        {
            get { return _currentStats; }
            set { Set(ref _currentStats, value); }
        }
        #endregion

        private bool _isCallIncoming;
        /// <summary>
        /// The incoming notification is shown or hidden to match the value. True starts the
        /// incoming ring and false stops any ringing; as with IsInCall, these calls run even when
        /// the value is unchanged.
        /// </summary>
        public bool IsCallIncoming
        {
            get { return _isCallIncoming; }
            set 
            { 
                Set(ref _isCallIncoming, value);

                MainVM.ShowIncomingNotification(value);
                if (value)
                {
                    MainVM.SetRinging(MainViewModel.RingModes.CallIncoming);
                    //Make sure there's no pending 'busy' message
                    MainVM.ShowModalDialog(false,"");
                }
                else
                {
                    MainVM.SetRinging(MainViewModel.RingModes.NotRinging);
                }
            }
        }

        private bool _showInCallSettings;

        public bool ShowInCallSettings
        {
            get { return _showInCallSettings; }
            set { Set(ref _showInCallSettings, value); }
        }
        private int _speakerLevel;

        public int SpeakerLevel
        {
            get { return _speakerLevel; }
            set 
            {
                // The early return stops an unchanged value from being sent to the speaker again.
                if (_speakerLevel == value)
                    return;

                Set(ref _speakerLevel, value); 
                // No range check is made here, so the value as set is what SetSpeakerVolume
                // receives.
                MainVM.api.SetSpeakerVolume(_speakerLevel);
            }
        }

        #region Mic Mute

        /// <summary>
        /// Raises change for the four mute and video properties, so the view re-reads them after
        /// their state changes outside these setters.
        /// </summary>
        internal void UIStateChanged()
        {
            RaisePropertyChanged("IsSelfViewEnabled");
            RaisePropertyChanged("IsShareScreenEnabled");
            RaisePropertyChanged("IsMicMuted");
            RaisePropertyChanged("IsSendingVideo");
        }

        private bool _isMicMuted;

        public bool IsMicMuted
        {
            get { return _isMicMuted; }
            set 
            { 
                // Because unchanged values are skipped, MuteMic is called only on a real change;
                // the field is updated before that call.
                if (_isMicMuted == value)
                    return;
                Set(ref _isMicMuted, value); 
                MainVM.api.MuteMic(value);
            }
        }

        /// <summary>
        /// This property has no backing field: reading asks the API and writing sets the preview
        /// there. The setter raises no PropertyChanged, so the view refreshes it only through
        /// UIStateChanged or the InCallSettings setter.
        /// </summary>
        public bool IsSelfViewEnabled
        {
            get { return MainVM.api.IsPreviewEnabled(); }
            set { MainVM.api.SetPreview(value); }
        }

        public bool IsShareScreenEnabled
        {
            get
            {
                if (InCallSettings == null)
                    return false;

                // The check matches either the primary-monitor or the all-monitors device,
                // ignoring case, so a device stored as either one counts as screen sharing.
                return String.Compare(InCallSettings.SelectedVideoDevice, BrironoCFApi.VIDDEVICE_PRIMARY_MONITOR, true) == 0 || String.Compare(InCallSettings.SelectedVideoDevice, BrironoCFApi.VIDDEVICE_ALL_MONITORS, true) == 0;
            }
            set
            {
                // Turning sharing on always picks the primary monitor, never all monitors; turning
                // it off goes back to LastSelectedCamera. If InCallSettings raises PropertyChanged
                // for SelectedVideoDevice, InCallSettings_PropertyChanged also applies the device
                // to the API.
                InCallSettings.SelectedVideoDevice = value ? BrironoCFApi.VIDDEVICE_PRIMARY_MONITOR : InCallSettings.LastSelectedCamera;
                RaisePropertyChanged("IsShareScreenEnabled");
                RaisePropertyChanged("IsSendingVideo");
            }
        }

        public bool IsSendingVideo
        {
            get
            {
                if (InCallSettings == null)
                {
                    // Before any in-call settings exist, video counts as being sent.
                    return true;
                }
                else
                {
                    return (String.Compare(InCallSettings.SelectedVideoDevice, BrironoCFApi.VIDDEVICE_NONE, true) != 0);
                }
            }
            set
            {
                // True writes an empty string and false writes VIDDEVICE_NONE. Both dependent
                // properties are raised because each reads SelectedVideoDevice.
                InCallSettings.SelectedVideoDevice = value ? "" : BrironoCFApi.VIDDEVICE_NONE;
                RaisePropertyChanged("IsShareScreenEnabled");
                RaisePropertyChanged("IsSendingVideo");
            }
        }
        #endregion

        private IncomingCallParams _incomingCallInfo;
        public IncomingCallParams IncomingCallInfo
        {
            get { return _incomingCallInfo; }
            set 
            { 
                // The two text properties are derived from this value, so they are raised together
                // with it.
                Set(ref _incomingCallInfo, value);
                RaisePropertyChanged("IncomingCallInfoMsg");
                RaisePropertyChanged("IncomingCallInfoDesc");
            }
        }

        public string IncomingCallInfoMsg
        {
            get
            {
                // A null IncomingCallInfo falls through to Normal, giving the text Incoming Call
                // from:; the description below gives an empty string in that case.
                switch (IncomingCallInfo?.CallType ?? IncomingCallType.Normal)
                {
                    case IncomingCallType.Conference:
                        return "Conference Call from:";
                    case IncomingCallType.Queue:
                        return "Queue Call from:";
                    case IncomingCallType.Normal:
                    default:
                        return "Incoming Call from:";
                }
            }
        }
        
        public string IncomingCallInfoDesc
        {
            get 
            {
                if (IncomingCallInfo == null)
                    return String.Empty;

                return IncomingCallInfo.RemoteDisplayName;
            }
        }


        private RelayCommand _callCommand;
        public RelayCommand CallCommand
        {
            get
            {
                if (_callCommand != null)
                    return _callCommand;

                _callCommand = new RelayCommand(Call);
                return _callCommand;
            }
        }
        private void ShowSettings()
        {
            MainVM.SettingsVM.TempSetts = Setts.GetDeepCopy();
            MainVM.SettingsShowing = true;
        }

        private void Call()
        {
            // endpointList and displayList grow in step, one pair per selected entry, taken from
            // the Callable lists in this order: kiosks, then users, then groups.
            List<EndpointName> endpointList = new List<EndpointName>();
            List<String> displayList = new List<string>();

            foreach (UserListEntryEx uleint in CallableKiosks)
            {
                if (uleint.IsSelected == true)
                {
                    endpointList.Add(new EndpointName() { Type = uleint.Entry.Type, Name = uleint.Entry.Name });
                    displayList.Add(uleint.Entry.DisplayName);
                }
            }

            foreach (UserListEntryEx uleu in CallableUsers)
            {
                if (uleu.IsSelected == true)
                {
                    endpointList.Add(new EndpointName() { Type = uleu.Entry.Type, Name = uleu.Entry.Name });
                    displayList.Add(uleu.Entry.DisplayName);
                }
            }

            foreach (UserListEntryEx uleg in CallableGroups)
            {
                if (uleg.IsSelected == true)
                {
                    endpointList.Add(new EndpointName() { Type = uleg.Entry.Type, Name = uleg.Entry.Name });
                    displayList.Add(uleg.Entry.DisplayName);
                }
            }

            //Make sure there are some endpoints
            if (endpointList.Count == 0)
                return;

            // The current call is left only after a selection is confirmed, so pressing Call with
            // nothing selected keeps the current call going.
            MainVM.api.Leave();

            string sDisplayNames;
            // The count covers every selected entry, so three selections show Calling 3 others and
            // two show Calling 2 others.
            if (displayList.Count == 1)
                sDisplayNames = displayList[0];
            else
                sDisplayNames = displayList.Count + " others";

            MainVM.SetBusyShowing(true,
                "Calling " + sDisplayNames,
                allowCancel: true);

            // The second argument is true unless Setts.IsQueueCall is set.
            bool ret = BrironoCFApi.WebSocket.Call(endpointList, !Setts.IsQueueCall);
            if (ret == false)
            {
                // When the send fails, ringing is not started; the socket's error that follows logs
                // off, which closes the busy dialog and shows the reason on the log-on screen.
                MainVM.LogErr("Web socket send failed");
                return;
            }

            // Outgoing ringing starts only after the send has returned true.
            MainVM.SetRinging(MainViewModel.RingModes.CallOutgoing);
            return;
        }

        private RelayCommand _hangupCommand;
        public RelayCommand HangupCommand
        {
            get
            {
                if (_hangupCommand != null)
                    return _hangupCommand;

                _hangupCommand = new RelayCommand(Hangup);
                return _hangupCommand;
            }
        }

        private RelayCommand _logoutCommand;
        public RelayCommand LogoutCommand
        {
            get
            {
                if (_logoutCommand != null)
                    return _logoutCommand;

                _logoutCommand = new RelayCommand(Logout);
                return _logoutCommand;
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

        private RelayCommand<bool> _handleIncomingCallCommand;
        public RelayCommand<bool> HandleIncomingCallCommand
        {
            get
            {
                if (_handleIncomingCallCommand != null)
                    return _handleIncomingCallCommand;

                _handleIncomingCallCommand = new RelayCommand<bool>(HandleIncomingCall);
                return _handleIncomingCallCommand;
            }
        }

        private void HandleIncomingCall(bool Answered)
        {
            // IsCallIncoming is cleared first, which stops the ring and hides the notification
            // before the answer or rejection is passed to the web socket.
            IsCallIncoming = false;
            BrironoCFApi.WebSocket.HandleIncomingCall(Answered);
            if (Answered)
            {
                // Only an answered call brings the main window to the front.
                MainVM.MainWindowCallbacks.RestoreAndBringToFront();
            }
        }

        private void Hangup()
        {
            MainVM.api.Leave();
        }

        private void Logout()
        {
            // The fields are cleared before IsLoggedIn turns false, and the API log-out runs last.
            MainVM.LoginVM.ClearFields();
            MainVM.IsLoggedIn = false;
            MainVM.api.LogOut();
        }

        internal void CallStarted()
        {
            // The handler is removed from the previous copy first, so repeated calls leave a
            // single subscription and the old copy stops pushing device changes. Assigning through
            // the property raises the three dependent properties.
            if (InCallSettings != null)
                InCallSettings.PropertyChanged -= InCallSettings_PropertyChanged;

            InCallSettings = Setts.GetDeepCopy();

            InCallSettings.PropertyChanged += InCallSettings_PropertyChanged;
        }

        /// <summary>
        /// Pushes device changes made during a call to the native API. Mic and speaker changes are
        /// skipped when the new value is null, and properties not listed here are ignored.
        /// </summary>
        void InCallSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "SelectedVideoDevice":
                    BrironoCFApi.CAPI.SetVideoDeviceById_BrironoCF(MainVM.api._p, InCallSettings.SelectedVideoDevice);
                    RaisePropertyChanged("IsShareScreenEnabled");
                    RaisePropertyChanged("IsSendingVideo");
                    break;

                case "SelectedMicDevice":
                    if (InCallSettings.SelectedMicDevice != null)
                    {
                        BrironoCFApi.CAPI.SetMicDeviceById_BrironoCF(MainVM.api._p, InCallSettings.SelectedMicDevice);
                    }
                    break;

                case "SelectedSpeakerDevice":
                    if (InCallSettings.SelectedSpeakerDevice != null)
                    {
                        BrironoCFApi.CAPI.SetSpeakerDeviceById_BrironoCF(MainVM.api._p, InCallSettings.SelectedSpeakerDevice);
                    }
                    break;

            }
        }

        RelayCommand _toggleInCallSettingsCommand;
        public RelayCommand ToggleInCallSettingsCommand
        {
            get 
            { 
                // Each run flips ShowInCallSettings; the command is made on first read and reused
                // after that.
                return (_toggleInCallSettingsCommand = _toggleInCallSettingsCommand ?? new RelayCommand(() => ShowInCallSettings = !ShowInCallSettings)); 
            }
        }
    }

    /// <summary>
    /// Wraps a UserListEntry with a selection flag; Call reads Entry.Type, Entry.Name and
    /// Entry.DisplayName from the entries whose flag is true.
    /// </summary>
    internal class UserListEntryEx : ObservableObject
    {
        public UserListEntryEx(UserListEntry ule)
        {
            Entry = ule;
        }
        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                Set(ref _isSelected, value);
            }
        }

        private UserListEntry _entry;
        public UserListEntry Entry
        {
            get { return _entry; }
            set { Set(ref _entry, value); }
        }

    }

    /// <summary>
    /// Call counters the view can bind to; through Set, each setter raises PropertyChanged only
    /// when the value actually changes.
    /// </summary>
    internal class CallStats : ObservableObject
    {
        private int _callSeconds;
        public int CallSeconds
        {
            get { return _callSeconds; }
            set { Set(ref _callSeconds, value); }
        }

        private int _users;
        public int Users
        {
            get { return _users; }
            set { Set(ref _users, value); }
        }

        private int _rxBytes;
        public int RxBytes
        {
            get { return _rxBytes; }
            set { Set(ref _rxBytes, value); }
        }

        private int _txBytes;
        public int TxBytes
        {
            get { return _txBytes; }
            set { Set(ref _txBytes, value); }
        }
    }

    /// <summary>
    /// Interaction logic for MainCtrl.xaml
    /// </summary>
    public partial class MainCtrl : UserControl
    {
        public MainCtrl()
        {
            // The handler is attached in the constructor, so the handle is passed on whenever
            // VideoWindow creates it.
            InitializeComponent();

            VideoWindow.HandleCreated += new EventHandler(VideoWindow_HandleCreated);
        }

        void VideoWindow_HandleCreated(object sender, EventArgs e)
        {
            // Window.GetWindow returns null when the control is not in a window, and the as cast
            // gives null for any window that is not a MainWindow; in both cases the handle is not
            // passed on.
            MainWindow Wnd = Window.GetWindow(this) as MainWindow;
            if (Wnd == null)
                return;

            Wnd.VideoWindowHandle = VideoWindow.Handle;
        }
    }
}
