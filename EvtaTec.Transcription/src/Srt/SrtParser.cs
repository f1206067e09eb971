/*
 * Reads a subtitle file into SrtCue objects holding start and end times, an optional speaker and
 * one line of text. Parse walks the lines with a single index. For each cue it skips blank lines
 * and an optional number line, then needs a line that TimeLine matches. Any other line is dropped.
 * The text lines that follow, up to the next blank one, are trimmed and joined with spaces. A
 * short leading "Name:" is split off as the speaker. ToTimeSpan turns each run of four regex
 * groups into a TimeSpan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace EvtaTec.Transcription.Srt
{
    public sealed class SrtCue
    {
        public TimeSpan Start { get; set; }
        public TimeSpan End { get; set; }
        public string Speaker { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// Parses the app's own SRT output — a tolerant parser rather than the
    /// strict kind that expects every cue numbered and well formed,
    /// so a hand-edited file still loads.
    /// </summary>
    public static class SrtParser
    {
        /// <summary>
        /// Groups 1-4 hold the start and 5-8 the end, each as hours, minutes, seconds and
        /// milliseconds, with a comma or dot before the milliseconds. Hours must be exactly two
        /// digits, so a line with 100 or more hours does not match.
        /// </summary>
        private static readonly Regex TimeLine = new Regex(
            @"^\s*(\d{2}):(\d{2}):(\d{2})[,.](\d{3})\s*-->\s*(\d{2}):(\d{2}):(\d{2})[,.](\d{3})\s*$",
            RegexOptions.Compiled);

        public static List<SrtCue> Parse(string path)
        {
            var cues = new List<SrtCue>();
            var lines = File.ReadAllLines(path);

            int i = 0;
            while (i < lines.Length)
            {
                if (string.IsNullOrWhiteSpace(lines[i]))
                {
                    i++;
                    continue;
                }

                // The cue number is optional, so a cue that opens straight on its timing line
                // still parses.
                if (i < lines.Length && int.TryParse(lines[i].Trim(), out _))
                    i++;

                if (i >= lines.Length)
                    break;

                var m = TimeLine.Match(lines[i]);
                // A line that is not a timing line is skipped on its own, so stray text between
                // cues is lost rather than joined to a cue.
                if (!m.Success)
                {
                    i++;
                    continue;
                }
                i++;

                var start = ToTimeSpan(m, 1);
                var end = ToTimeSpan(m, 5);

                var text = new List<string>();
                while (i < lines.Length && !string.IsNullOrWhiteSpace(lines[i]))
                    text.Add(lines[i++].Trim());

                var joined = string.Join(" ", text);
                string speaker = null;
                var sep = joined.IndexOf(':');
                // sep > 0 rules out a leading colon. The 40-character cap keeps a colon late in a
                // sentence from being read as a speaker.
                if (sep > 0 && sep <= 40)
                {
                    var candidate = joined.Substring(0, sep).Trim();
                    bool looksLikeName = false;
                    foreach (var c in candidate)
                        if (char.IsLetter(c))
                        {
                            looksLikeName = true;
                            break;
                        }

                    // Example: "Anna Lee: hi" gives speaker "Anna Lee" and text "hi". "10:30
                    // meeting" stays text, because "10" has no letter.
                    if (looksLikeName && candidate.Split(' ').Length <= 3)
                    {
                        speaker = candidate;
                        joined = joined.Substring(sep + 1).Trim();
                    }
                }

                cues.Add(new SrtCue { Start = start, End = end, Speaker = speaker, Text = joined });
            }

            return cues;
        }

        /// <summary>
        /// group is the first of four consecutive groups, and days are always 0. TimeSpan carries
        /// overlarge fields over, so "00:75:00,000" becomes 1 h 15 min.
        /// </summary>
        private static TimeSpan ToTimeSpan(Match m, int group)
        {
            var h = int.Parse(m.Groups[group].Value, CultureInfo.InvariantCulture);
            var min = int.Parse(m.Groups[group + 1].Value, CultureInfo.InvariantCulture);
            var s = int.Parse(m.Groups[group + 2].Value, CultureInfo.InvariantCulture);
            var ms = int.Parse(m.Groups[group + 3].Value, CultureInfo.InvariantCulture);
            return new TimeSpan(0, h, min, s, ms);
        }
    }
}
