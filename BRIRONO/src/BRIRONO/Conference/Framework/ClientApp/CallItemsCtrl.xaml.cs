/*
 * Exposes a header, an item source and a selected-user collection as dependency properties, so the
 * control's XAML and its parent can bind to them. None of them registers metadata, so each
 * defaults to null until set or bound.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using BRIRONO.Conference.Framework.ClientCommLib;

namespace BRIRONO.Conference.Framework.ClientApp
{
    /// <summary>
    /// Interaction logic for CallItemsCtrl.xaml
    /// </summary>
    public partial class CallItemsCtrl : UserControl
    {
        public CallItemsCtrl()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Typed as object, so any header content can be bound.
        /// </summary>
        public static readonly DependencyProperty HeaderTitleProperty =
            DependencyProperty.Register("HeaderTitle", typeof(object), typeof(CallItemsCtrl));
        public object HeaderTitle
        {
            get { return GetValue(HeaderTitleProperty); }
            set { SetValue(HeaderTitleProperty, value); }
        }
        /// <summary>
        /// Typed as object, so any item source can be assigned without a cast.
        /// </summary>
        public static readonly DependencyProperty ExpanderItemsProperty =
            DependencyProperty.Register("ExpanderItems", typeof(object), typeof(CallItemsCtrl));
        public object ExpanderItems
        {
            get { return GetValue(ExpanderItemsProperty); }
            set { SetValue(ExpanderItemsProperty, value); }
        }
        /// <summary>
        /// The property is registered publicly, but its CLR wrapper is internal, so outside code
        /// can reach it only through the dependency property.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.Register("SelectedItems", typeof(ObservableCollection<UserListEntry>), typeof(CallItemsCtrl));
        internal ObservableCollection<UserListEntry> SelectedItems
        {
            get { return (ObservableCollection<UserListEntry>)GetValue(SelectedItemsProperty); }
            set { SetValue(SelectedItemsProperty, value); }
        }
    }
}
