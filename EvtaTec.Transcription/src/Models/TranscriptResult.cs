using System;
using System.Collections.Generic;

namespace EvtaTec.Transcription.Models
{
    public sealed class TranscriptSegment
    {
        public TimeSpan Start { get; set; }
        public TimeSpan End { get; set; }
        /// <summary>
        /// Null on a mono recording, where the parties can't be told apart.
        /// </summary>
        public string Speaker { get; set; }
        public string Text { get; set; }
    }

    public sealed class TranscriptResult
    {
        /// <summary>
        /// Both channels' segments in one timeline, ordered by start.
        /// </summary>
        public IReadOnlyList<TranscriptSegment> Segments { get; set; }
        public bool IsStereo { get; set; }
        public string Language { get; set; }
        /// <summary>
        /// Only the first part of the recording was transcribed.
        /// </summary>
        public bool WasLimited { get; set; }
    }
}
