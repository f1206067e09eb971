using System.Windows;
using System.Windows.Input;
using MahApps.Metro.Controls;

namespace EvtaTec.RecorderPlayer.Views
{
    /// <summary>
    /// Hosts the transcription settings panel in its own dialog with a draggable title bar and close buttons.
    /// </summary>
    public partial class TranscriptionSettingsWindow : MetroWindow
    {
        public TranscriptionSettingsWindow()
        {
            InitializeComponent();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Lets the custom title bar move the window since the standard title bar is hidden.
        /// </summary>
        private void OnTitleBarDrag(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // DragMove throws if the left button is no longer down by the time it runs.
            try { DragMove(); } catch { /* button already released */ }
        }
    }
}
