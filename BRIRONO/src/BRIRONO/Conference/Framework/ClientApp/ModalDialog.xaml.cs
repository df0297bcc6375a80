/*
 * Dialog control whose text and box size are dependency properties, so callers can bind the
 * message and dimensions.
 */
using System.Windows;
using System.Windows.Controls;

namespace BRIRONO.Conference.Framework.ClientApp
{
    /// <summary>
    /// Interaction logic for ModalDialog.xaml
    /// </summary>
    public partial class ModalDialog : UserControl
    {
        public static readonly DependencyProperty DialogTextProperty =
            DependencyProperty.Register("DialogText", typeof(string), typeof(ModalDialog), new PropertyMetadata(string.Empty));
        public string DialogText
        {
            get { return (string)GetValue(DialogTextProperty); }
            set { SetValue(DialogTextProperty, value); }
        }
        public static readonly DependencyProperty BoxSizeProperty =
            DependencyProperty.Register("BoxSize", typeof(double), typeof(ModalDialog));
        public double BoxSize
        {
            get { return (double)GetValue(BoxSizeProperty); }
            set { SetValue(BoxSizeProperty, value); }
        }
        public ModalDialog()
        {
            InitializeComponent();
        }
    }
}
