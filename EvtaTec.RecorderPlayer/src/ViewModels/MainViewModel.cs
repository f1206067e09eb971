using System;

namespace EvtaTec.RecorderPlayer.ViewModels
{
    /// <summary>
    /// One line of the transcript list.
    /// </summary>
    public sealed class TranscriptLineViewModel
    {
    }

    public sealed class MainViewModel
    {
        // Raised by playback and find, which these views leave to the rest of the program.
#pragma warning disable CS0067
        /// <summary>
        /// The line being played changed; the transcript view scrolls to it.
        /// </summary>
        public event Action<TranscriptLineViewModel> ActiveLineChanged;

        /// <summary>
        /// Find moved to another matching line; the transcript view scrolls to it.
        /// </summary>
        public event Action<TranscriptLineViewModel> FindCurrentLineChanged;
#pragma warning restore CS0067

        /// <summary>
        /// Set when the find box is opened on purpose, so the view focuses it once.
        /// </summary>
        public bool FocusFindOnOpen { get; set; }
    }
}
