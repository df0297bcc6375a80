using System.Windows;

namespace BRIRONO.Conference.Framework.ClientApp
{
    /// <summary>
    /// The incoming-call window: who calls, with answer and decline.
    /// </summary>
    public partial class NotificationWindow : Window
    {
        internal NotificationWindow(LoggedInViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
