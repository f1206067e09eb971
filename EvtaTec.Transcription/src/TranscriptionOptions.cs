using System;
using System.IO;
using Whisper.net.Ggml;

namespace EvtaTec.Transcription
{
    public sealed class TranscriptionOptions
    {
        public GgmlType ModelType { get; set; } = GgmlType.Base;

        /// <summary>
        /// A model file to load; null fetches ModelType on demand into ModelDirectory.
        /// </summary>
        public string ModelPath { get; set; }

        public string ModelDirectory { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvtaTec", "RecorderPlayer", "Models");

        /// <summary>
        /// A Whisper language code, or "auto" to detect it.
        /// </summary>
        public string Language { get; set; } = "auto";

        /// <summary>
        /// 0 leaves the thread count to Whisper.
        /// </summary>
        public int ThreadCount { get; set; }

        public bool Translate { get; set; }

        public bool SnapSegmentsToSpeech { get; set; } = true;
    }
}
