/*
 * xUnit tests of the audio pipeline. They cover the channel splitter on a stereo 8 kHz file it
 * must resample and cap, the WAV encoder's format and clamping, and the speech boundary snapper on
 * a synthetic tone. Test files and tones come from TestFiles, and whole-array RMS tells tone apart
 * from silence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvtaTec.Transcription.Audio;
using EvtaTec.Transcription.Models;
using NAudio.Wave;
using Xunit;

namespace EvtaTec.Transcription.Tests
{
    public class AudioTests
    {
        private static double Rms(float[] samples)
        {
            return Math.Sqrt(samples.Sum(s => (double)s * s) / samples.Length);
        }

        [Fact]
        public void SplitterDecodesStereo8kIntoTwo16kChannelsAndCapsAtTheLimit()
        {
            // Two seconds at 8 kHz: a tone on the left, silence on the right.
            var wav = TestFiles.WriteWav(Path.Combine(TestFiles.TempDir(), "call.wav"), 8000, 2, 2 * 8000,
                (i, c) => c == 0 ? TestFiles.Tone(i, 8000) : 0f);
            var splitter = new AudioChannelSplitter();

            var whole = splitter.Split(wav, null);
            Assert.True(whole.IsStereo);
            Assert.False(whole.WasCapped);
            // Two seconds at 8 kHz resample to 2 × 16000 = 32000 frames in each channel.
            Assert.All(whole.Channels, channel => Assert.Equal(2 * 16000, channel.Length));
            // A sine of amplitude 0.5 has an RMS of 0.5/√2 ≈ 0.354. That sits inside 0.3–0.4,
            // leaving room for 16-bit rounding and resampling, while the silent right channel
            // stays near 0.
            Assert.InRange(Rms(whole.Channels[0]), 0.3, 0.4);
            Assert.InRange(Rms(whole.Channels[1]), 0, 0.001);

            // A limit longer than the recording leaves WasCapped false.
            Assert.False(splitter.Split(wav, 5).WasCapped);

            // A 1 s limit keeps 1 × 16000 frames per channel and sets WasCapped, because the
            // reading runs past the limit.
            var capped = splitter.Split(wav, 1);
            Assert.True(capped.WasCapped);
            Assert.All(capped.Channels, channel => Assert.Equal(16000, channel.Length));
        }

        [Fact]
        public void WavCodecWritesMono16kPcmAndClampsOverload()
        {
            using (var reader = new WaveFileReader(WavCodec.CreateMono16kWavStream(new[] { 0.5f, 1.5f, -1.5f })))
            {
                Assert.Equal(new WaveFormat(16000, 16, 1), reader.WaveFormat);
                var pcm = new byte[6];
                Assert.Equal(6, reader.Read(pcm, 0, 6));
                // 0.5 × 32767 = 16383.5, which truncates to 16383. The values 1.5 and −1.5 clamp
                // to ±1, giving 32767 and −32767; the result is not −32768 because the scale is
                // short.MaxValue.
                Assert.Equal(new short[] { 16383, 32767, -32767 },
                    new[] { BitConverter.ToInt16(pcm, 0), BitConverter.ToInt16(pcm, 2), BitConverter.ToInt16(pcm, 4) });
            }
        }

        [Fact]
        public void SnapperMovesEdgesToSpeechAndLeavesSilentSegments()
        {
            // Silence, one second of tone from 1 s to 2 s, silence to 3 s.
            var samples = new float[3 * 16000];
            for (int i = 16000; i < 32000; i++)
                samples[i] = TestFiles.Tone(i, 16000);
            var silent = new TranscriptSegment
            {
                Start = TimeSpan.FromSeconds(2.2), End = TimeSpan.FromSeconds(2.8), Speaker = "Contact", Text = "hm"
            };
            var segments = new List<TranscriptSegment>
            {
                new TranscriptSegment { Start = TimeSpan.FromSeconds(0.5), End = TimeSpan.FromSeconds(2.5), Speaker = "Me", Text = "hello" },
                silent
            };

            // The threshold is max(1e-4, 0.25 × channel RMS). The channel RMS is √(0.125/3) ≈
            // 0.204, since the tone fills a third of the array, so the threshold is ≈ 0.051.
            var snapped = SpeechBoundarySnapper.Snap(segments, samples);

            Assert.Equal(2, snapped.Count);
            // The 0.5–2.5 s segment spans samples 8000–40000. Its 320-sample windows line up with
            // the tone's edges at 16000 and 32000, since 8000 = 25 × 320, so the edges land
            // exactly on 1 s and 2 s.
            Assert.Equal(TimeSpan.FromSeconds(1), snapped[0].Start);
            Assert.Equal(TimeSpan.FromSeconds(2), snapped[0].End);
            Assert.Equal("Me", snapped[0].Speaker);
            Assert.Equal("hello", snapped[0].Text);
            // The 2.2–2.8 s segment has no window above the threshold, so the same object comes
            // back unchanged.
            Assert.Same(silent, snapped[1]);
            Assert.Equal(TimeSpan.FromSeconds(2.2), snapped[1].Start);
        }
    }
}
