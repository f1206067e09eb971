using System;
using Whisper.net.Ggml;

namespace EvtaTec.Transcription
{
    /// <summary>
    /// Who asked for a model download: the transcription itself, or the user from the settings.
    /// </summary>
    public enum DownloadOrigin
    {
        OnDemand,
        UserInitiatedBestEffortOnly
    }

    /// <summary>
    /// What WhisperModelProvider's download events report about one download.
    /// </summary>
    public sealed class ModelDownloadEventArgs : EventArgs
    {
        public GgmlType ModelType { get; internal set; }
        public string ModelFileName { get; internal set; }
        public string ModelPath { get; internal set; }
        public DownloadOrigin Origin { get; internal set; }
        public long BytesRead { get; internal set; }
        /// <summary>
        /// The Content-Length, null when the server sent none.
        /// </summary>
        public long? TotalBytes { get; internal set; }
        /// <summary>
        /// Set on DownloadFailed only.
        /// </summary>
        public Exception Error { get; internal set; }

        /// <summary>
        /// Capped at 100 in case more bytes arrive than the reported total; null when the total is
        /// unknown or 0.
        /// </summary>
        public int? Percent => TotalBytes > 0 ? (int?)Math.Min(100, BytesRead * 100 / TotalBytes.Value) : null;
    }
}
