/*
 * Code-behind for a transcript panel. It keeps the transcript list scrolled to the line the main
 * view model reports as active or as the current find match. It focuses and selects the edit and
 * find boxes when they appear, and opens the transcription settings dialog. The line handlers are
 * moved from the old view model to the new one when the data context changes, so only the current
 * view model drives scrolling. Scrolling and focusing are queued on the dispatcher rather than run
 * inline.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EvtaTec.RecorderPlayer.ViewModels;

namespace EvtaTec.RecorderPlayer.Views
{
    public partial class TranscriptPanelView
    {
        public TranscriptPanelView()
        {
            InitializeComponent();

            // Move the line handlers along when the view model is swapped.
            DataContextChanged += (_, e) =>
            {
                // Unsubscribing from the previous view model stops it from scrolling this list
                // after it has been replaced.
                if (e.OldValue is MainViewModel oldVm)
                {
                    oldVm.ActiveLineChanged -= OnActiveLineChanged;
                    oldVm.FindCurrentLineChanged -= OnActiveLineChanged;
                }
                if (e.NewValue is MainViewModel newVm)
                {
                    // Both events share one handler, so a find match and an active line scroll the
                    // list the same way.
                    newVm.ActiveLineChanged += OnActiveLineChanged;
                    newVm.FindCurrentLineChanged += OnActiveLineChanged;
                }
            };
        }

        private void OnActiveLineChanged(TranscriptLineViewModel line)
        {
            // Deferred so the list has been updated before scrolling.
            Dispatcher.BeginInvoke(new Action(() => TranscriptListBox.ScrollIntoView(line)));
        }

        private void EditBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only a change to visible on a TextBox acts; hiding the box does nothing.
            if (e.NewValue is bool visible && visible && sender is TextBox box)
            {
                // Deferred until after layout so the focus sticks.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    box.Focus();
                    box.SelectAll();
                }), DispatcherPriority.Input);
            }
        }

        private void FindBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(e.NewValue is bool visible) || !visible || !(sender is TextBox box))
                return;

            var vm = DataContext as MainViewModel;
            // FocusFindOnOpen works as a one-shot request: without it, the find box becoming
            // visible does not take focus.
            if (vm == null || !vm.FocusFindOnOpen)
                return;

            // The flag is cleared before focusing, so a later visibility change needs a new
            // request.
            vm.FocusFindOnOpen = false;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                box.Focus();
                box.SelectAll();
            }), DispatcherPriority.Input);
        }

        private void SettingsLink_Click(object sender, RoutedEventArgs e)
        {
            var owner = Window.GetWindow(this);
            var window = new TranscriptionSettingsWindow();
            // The owner is set only when the panel sits in a window; ShowDialog blocks until the
            // dialog closes.
            if (owner != null) window.Owner = owner; 
            window.ShowDialog();
        }
    }
}
