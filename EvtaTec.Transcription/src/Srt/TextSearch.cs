/*
 * Value types for a match against transcript cues. A TranscriptCueMatch ties a cue and its index
 * to a list of matched ranges, each a start and a length, stored exactly as given.
 */
using System.Collections.Generic;

namespace EvtaTec.Transcription.Srt
{
    public readonly struct TextMatchRange
    {
        public TextMatchRange(int start, int length)
        {
            Start = start;
            Length = length;
        }

        public int Start { get; }
        public int Length { get; }
    }

    public sealed class TranscriptCueMatch
    {
        public TranscriptCueMatch(int cueIndex, SrtCue cue, IReadOnlyList<TextMatchRange> ranges)
        {
            CueIndex = cueIndex;
            Cue = cue;
            Ranges = ranges;
        }

        public int CueIndex { get; }
        public SrtCue Cue { get; }
        public IReadOnlyList<TextMatchRange> Ranges { get; }
    }
}
