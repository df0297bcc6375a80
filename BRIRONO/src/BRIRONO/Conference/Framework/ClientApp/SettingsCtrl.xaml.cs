/*
 * Code-behind for the settings control. It only loads the XAML layout.
 */
using BRIRONO.Conference.Framework.ClientCommLib;
using System.Windows;
using System.Windows.Controls;

namespace BRIRONO.Conference.Framework.ClientApp
{
    /// <summary>
    /// Interaction logic for SettingsCtrl.xaml
    /// </summary>
    public partial class SettingsCtrl : UserControl
    {
        public SettingsCtrl()
        {
            InitializeComponent();
        }
    }
}
