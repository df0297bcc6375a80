/*
 * Backs a settings screen whose edits go to TempSetts. SaveCommand hands that object to MainVM as
 * its Setts, persists it and hides the screen. CancelCommand only hides the screen.
 */
using BRIRONO.Conference.Framework.ClientCommLib;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace BRIRONO.Conference.Framework.ClientApp
{
    /// <summary>
    /// The settings screen. It edits TempSetts, a copy of the settings; saving makes the copy the
    /// settings.
    /// </summary>
    public class SettingsViewModel : ObservableObject
    {
        public SettingsViewModel(MainViewModel vm)
        {
            MainVM = vm;
        }

        public MainViewModel MainVM { get; }

        private Settings _tempSetts;
        public Settings TempSetts
        {
            get { return _tempSetts; }
            set { Set(ref _tempSetts, value); }
        }

        private RelayCommand _saveCommand;
        public RelayCommand SaveCommand
        {
            // The command is created on first read and then reused, so every binding gets the same
            // instance.
            get { return _saveCommand ?? (_saveCommand = new RelayCommand(Save)); }
        }

        private RelayCommand _cancelCommand;
        public RelayCommand CancelCommand
        {
            // Cancel assigns and saves nothing, so MainVM.Setts keeps whatever it held before.
            get { return _cancelCommand ?? (_cancelCommand = new RelayCommand(() => MainVM.SettingsShowing = false)); }
        }

        private void Save()
        {
            MainVM.Setts = TempSetts;
            // Save runs after the assignment, so it is called on the edited settings, not on the
            // ones they replace.
            MainVM.Setts.Save();
            MainVM.SettingsShowing = false;
        }
    }
}
