using System;
using System.IO;
using NAudio.Utils;
using NAudio.Wave;

namespace EvtaTec.Transcription.Audio
{
    public static class WavCodec
    {
        /// <summary>
        /// A 16 kHz mono 16-bit PCM WAV of the samples, positioned at its start, as Whisper reads it.
        /// </summary>
        public static Stream CreateMono16kWavStream(float[] samples)
        {
            // Clamped first: resampled or float audio can go past full scale, and a cast alone would
            // wrap around.
            var pcm = new short[samples.Length];
            for (int i = 0; i < samples.Length; i++)
                pcm[i] = (short)(Math.Clamp(samples[i], -1f, 1f) * short.MaxValue);
            var stream = new MemoryStream();
            // The writer finishes the header on dispose; the memory stream must stay open for the reader.
            using (var writer = new WaveFileWriter(new IgnoreDisposeStream(stream), new WaveFormat(AudioChannelSplitter.SampleRate, 16, 1)))
                writer.WriteSamples(pcm, 0, pcm.Length);
            stream.Position = 0;
            return stream;
        }
    }
}
