/*
 * Animates a busy indicator by stepping an integer stage up and down on a 40 ms timer while IsBusy
 * is true. Setting IsBusy runs the static dependency-property callback, which forwards to the
 * instance handler that resets the stage and starts or stops the timer. Each tick changes
 * BusyStage, which raises PropertyChanged so bindings redraw. The timer, direction flag and stage
 * are shared state between the callback and the tick handler.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BRIRONO.Conference.Framework.ClientApp
{
    /// <summary>
    /// Interaction logic for BusyIndicator.xaml
    /// </summary>
    public partial class BusyIndicator : UserControl, INotifyPropertyChanged
    {
        #region Constructor
        public BusyIndicator()
        {
            // Setting the control as its own DataContext makes bindings without an explicit source
            // resolve against BusyStage and IsBusy.
            this.DataContext = this;
            InitializeComponent();
            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(DispatcherTimer_Tick);
            // 40 ms gives 25 ticks per second.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 40);
        }
        #endregion
        private DispatcherTimer dispatcherTimer;
        /// <summary>
        /// Starts false, so the first tick after a start counts down.
        /// </summary>
        private bool IsInc;

        #region Variables
        /// <summary>
        /// Holds 12 until IsBusy first becomes true. Stopping leaves the last stage in place.
        /// </summary>
        private int _BusyStage = 12;
        public int BusyStage
        {
            get { return _BusyStage; }
            set
            {
                _BusyStage = value;
                OnPropertyChanged("BusyStage");
            }
        }
        #endregion

        #region Dependency Properties
        public static readonly DependencyProperty IsBusyProperty =
            DependencyProperty.Register("IsBusy", typeof(bool), typeof(BusyIndicator),
                new PropertyMetadata(false, OnIsBusyPropertyChanged));

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }
        #endregion

        #region Methods
        private void OnIsBusyPropertyChanged(bool NewValue)
        {
            if (NewValue)
            {
                // Starting from 0 with IsInc false, the first tick gives -1 and flips direction.
                // The stage then climbs to 12 and falls back to -1, so it ranges from -1 to 12.
                BusyStage = 0;
                dispatcherTimer.Start();
            }
            else
            {
                dispatcherTimer.Stop();
            }
        }

        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (IsInc)
            {
                BusyStage++;
                if (BusyStage > 11)
                    IsInc = false;
            }
            else
            {
                BusyStage--;
                if (BusyStage < 0)
                    IsInc = true;
            }
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        private static void OnIsBusyPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // WPF passes the new value boxed, so it is converted back to bool here.
            var value = Convert.ToBoolean(e.NewValue);
            var busyIndicator = (BusyIndicator)sender;
            busyIndicator.OnIsBusyPropertyChanged(value);
        }
    }
}
