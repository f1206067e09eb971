/*
 * Tests SrtParser on a single file that mixes cue forms. It holds a numbered cue with a speaker
 * label over two text lines, an unnumbered cue after a stray line, and a cue that uses
 * dot-separated milliseconds.
 */
using System;
using System.IO;
using EvtaTec.Transcription.Srt;
using Xunit;

namespace EvtaTec.Transcription.Tests
{
    public class SrtParserTests
    {
        [Fact]
        public void ParsesNumberedAndUnnumberedCuesWithAndWithoutSpeakers()
        {
            var path = Path.Combine(TestFiles.TempDir(), "call.srt");
            File.WriteAllText(path, string.Join("\n",
                "1",
                "00:00:01,000 --> 00:00:02,500",
                "Me: hello",
                "there",
                "",
                "a stray line",
                "00:00:03,000 --> 00:00:04,000",
                "12:30 is fine",
                "",
                "3",
                "01:02:03.004 --> 01:02:05.000",
                "Contact: bye"));

            var cues = SrtParser.Parse(path);

            // Three time lines give three cues. The stray line and the cue numbers do not become
            // cues.
            Assert.Equal(3, cues.Count);
            Assert.Equal(TimeSpan.FromSeconds(1), cues[0].Start);
            Assert.Equal(TimeSpan.FromSeconds(2.5), cues[0].End);
            Assert.Equal("Me", cues[0].Speaker);
            // The two text lines are joined with a space, and the "Me:" prefix becomes the
            // speaker.
            Assert.Equal("hello there", cues[0].Text);
            Assert.Null(cues[1].Speaker);
            // The text starts with "12:30", yet no speaker is taken from it, and the whole line
            // stays as the text.
            Assert.Equal("12:30 is fine", cues[1].Text);
            Assert.Equal(new TimeSpan(0, 1, 2, 3, 4), cues[2].Start);
            Assert.Equal("Contact", cues[2].Speaker);
            Assert.Equal("bye", cues[2].Text);
        }
    }
}
