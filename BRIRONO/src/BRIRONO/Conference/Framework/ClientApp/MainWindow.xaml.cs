/*
 * Main window that hands itself to a new MainViewModel, binds it as the data context, and
 * implements the window callbacks explicitly, so they are reachable only through
 * IMainWindowCallbacks.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Security.Permissions;

namespace BRIRONO.Conference.Framework.ClientApp
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IMainWindowCallbacks
    {
        /// <summary>
        /// Zero until a caller assigns VideoWindowHandle; GetVideoHandle returns whatever was last
        /// stored.
        /// </summary>
        private IntPtr _videoWindowHandle = IntPtr.Zero;
        public IntPtr VideoWindowHandle
        {
            get { return _videoWindowHandle; }
            set { _videoWindowHandle = value; }
        }
        private object vm;

        public MainWindow()
        {
            InitializeComponent();
            vm = new MainViewModel(this);
            this.DataContext = vm;
        }

        private void Window_OnContentRendered(object sender, EventArgs e)
        {
            this.InvalidateVisual();
        }

        IntPtr IMainWindowCallbacks.GetVideoHandle()
        {
            return VideoWindowHandle;
        }

        void IMainWindowCallbacks.Close()
        {
            this.Close();
        }

        void IMainWindowCallbacks.Minimize()
        {
            WindowState = WindowState.Minimized;
        }

        void IMainWindowCallbacks.RestoreAndBringToFront()
        {
            // Queued at ContextIdle priority, so the call returns at once and the restore runs
            // after higher-priority dispatcher work; only a minimized window is set back to
            // Normal, so a maximized one stays maximized.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if(WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }
                Activate();
            }), DispatcherPriority.ContextIdle);
        }

        void IMainWindowCallbacks.SetWindowSize(double dWidth, double dHeight, Boolean IsResizable)
        {
            this.SizeToContent = System.Windows.SizeToContent.Width;
            this.Width = dWidth;
            this.Height = dHeight;
            // When resizable, 800x600 becomes the minimum with no maximum, so the window can grow
            // but never shrink below it; otherwise minimum and maximum are both pinned to the
            // given size.
            if (IsResizable)
            {
                this.MaxHeight = double.PositiveInfinity;
                this.MaxWidth = double.PositiveInfinity;
                this.MinHeight = dHeight;
                this.MinWidth = dWidth;    
            }
            else
            {
                this.MaxHeight = this.MinHeight = dHeight;
                this.MaxWidth = this.MinWidth = dWidth;                        
            }
        }
    }
}
