using System;
using System.Collections.Generic;
using EvtaTec.Transcription.Models;

namespace EvtaTec.Transcription.Audio
{
    /// <summary>
    /// Tightens Whisper's segment times to the speech actually heard in the channel: a segment's
    /// start moves forward to where speech begins inside it, and its end back to where speech ends.
    /// </summary>
    public static class SpeechBoundarySnapper
    {
        // 20 ms windows at 16 kHz.
        private const int Window = AudioChannelSplitter.SampleRate / 50;

        // A window is speech when its RMS exceeds this share of the channel's own RMS, so a quiet
        // recording is judged by its own level.
        private const double ThresholdShare = 0.25;

        // Below this RMS a window is silence whatever the channel's level (digital noise).
        private const double SilenceFloor = 1e-4;

        public static List<TranscriptSegment> Snap(List<TranscriptSegment> segments, float[] samples)
        {
            var threshold = Math.Max(SilenceFloor, ThresholdShare * Rms(samples, 0, samples.Length));
            var result = new List<TranscriptSegment>(segments.Count);
            foreach (var segment in segments)
            {
                var from = ToSample(segment.Start, samples.Length);
                var to = ToSample(segment.End, samples.Length);
                long speechStart = -1, speechEnd = -1;
                for (var pos = from; pos < to; pos += Window)
                {
                    var length = (int)Math.Min(Window, to - pos);
                    if (Rms(samples, pos, length) <= threshold)
                        continue;
                    if (speechStart < 0)
                        speechStart = pos;
                    speechEnd = pos + length;
                }

                // No speech in its span: Whisper's own times are the best there is.
                result.Add(speechStart < 0
                    ? segment
                    : new TranscriptSegment
                    {
                        // ToSample rounds down, so the first window may begin a fraction of a
                        // sample before the segment.
                        Start = TimeSpan.FromTicks(Math.Max(segment.Start.Ticks, ToTime(speechStart).Ticks)),
                        End = ToTime(speechEnd),
                        Speaker = segment.Speaker,
                        Text = segment.Text
                    });
            }
            return result;
        }

        private static long ToSample(TimeSpan time, int length)
        {
            return Math.Max(0, Math.Min(length, time.Ticks * AudioChannelSplitter.SampleRate / TimeSpan.TicksPerSecond));
        }

        private static TimeSpan ToTime(long sample)
        {
            return TimeSpan.FromTicks(sample * TimeSpan.TicksPerSecond / AudioChannelSplitter.SampleRate);
        }

        private static double Rms(float[] samples, long start, int length)
        {
            if (length <= 0)
                return 0;
            double sum = 0;
            for (long i = start; i < start + length; i++)
                sum += samples[i] * samples[i];
            return Math.Sqrt(sum / length);
        }
    }
}
