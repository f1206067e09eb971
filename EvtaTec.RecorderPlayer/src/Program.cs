/*
 * Starts a WPF application showing the transcript panel view, bound to a fresh main view model,
 * inside a single window.
 */
using System;
using System.Windows;
using EvtaTec.RecorderPlayer.ViewModels;
using EvtaTec.RecorderPlayer.Views;

namespace EvtaTec.RecorderPlayer
{
    public static class Program
    {
        /// <summary>
        /// WPF needs its UI thread to run in a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            new Application().Run(new Window
            {
                Title = "EvtaTec Recorder Player",
                Width = 480,
                Height = 600,
                Content = new TranscriptPanelView { DataContext = new MainViewModel() }
            });
        }
    }
}
