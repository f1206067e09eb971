// Stand-in for the MahApps.Metro controls the recorder-player views use, since the package
// registry does not serve MahApps.Metro. Built on WPF's own Window and CheckBox: no Metro styling,
// only the members the views call.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A Window whose system title bar can be hidden for a title bar of the window's own.
    /// </summary>
    public class MetroWindow : Window
    {
        private bool _showTitleBar = true;

        public bool ShowTitleBar
        {
            get => _showTitleBar;
            set
            {
                _showTitleBar = value;
                // Without the title bar there is no system close button either.
                WindowStyle = value ? WindowStyle.SingleBorderWindow : WindowStyle.None;
            }
        }

        public bool ShowCloseButton { get; set; } = true;
    }

    /// <summary>
    /// An on/off switch: a CheckBox whose Header is its label and which raises Toggled whenever
    /// IsOn flips.
    /// </summary>
    public class ToggleSwitch : CheckBox
    {
        public event RoutedEventHandler Toggled;

        public object Header
        {
            get => Content;
            set => Content = value;
        }

        public bool IsOn
        {
            get => IsChecked == true;
            set => IsChecked = value;
        }

        protected override void OnChecked(RoutedEventArgs e)
        {
            base.OnChecked(e);
            Toggled?.Invoke(this, e);
        }

        protected override void OnUnchecked(RoutedEventArgs e)
        {
            base.OnUnchecked(e);
            Toggled?.Invoke(this, e);
        }
    }
}
