using System.Collections.Generic;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace EvtaTec.Transcription.Audio
{
    /// <summary>
    /// A recording decoded into one 16 kHz float array per channel.
    /// </summary>
    public sealed class SplitAudio
    {
        public float[][] Channels { get; internal set; }
        public bool IsStereo => Channels.Length == 2;
        /// <summary>
        /// Decoding stopped at the limit because the recording was longer.
        /// </summary>
        public bool WasCapped { get; internal set; }
    }

    /// <summary>
    /// Decodes a WAV recording (16-bit PCM or float, any sample rate) into Whisper's 16 kHz, one
    /// array per channel, so each side of a stereo call can be transcribed on its own.
    /// </summary>
    public sealed class AudioChannelSplitter
    {
        public const int SampleRate = 16000;

        /// <summary>
        /// Without a positive maxSeconds the whole recording is decoded.
        /// </summary>
        public SplitAudio Split(string path, int? maxSeconds)
        {
            using (var reader = new WaveFileReader(path))
            {
                ISampleProvider source = reader.ToSampleProvider();
                if (source.WaveFormat.SampleRate != SampleRate)
                    source = new WdlResamplingSampleProvider(source, SampleRate);

                var channelCount = source.WaveFormat.Channels;
                var maxFrames = maxSeconds > 0 ? maxSeconds.Value * (long)SampleRate : long.MaxValue;
                var channels = new List<float>[channelCount];
                for (int c = 0; c < channelCount; c++)
                    channels[c] = new List<float>();

                var buffer = new float[channelCount * SampleRate];
                long frames = 0;
                var capped = false;
                int read;
                while (!capped && (read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    var count = read / channelCount;
                    // More audio than the limit allows: keep what fits and stop reading.
                    if (frames + count > maxFrames)
                    {
                        count = (int)(maxFrames - frames);
                        capped = true;
                    }
                    for (int i = 0; i < count; i++)
                        for (int c = 0; c < channelCount; c++)
                            channels[c].Add(buffer[i * channelCount + c]);
                    frames += count;
                }

                var result = new float[channelCount][];
                for (int c = 0; c < channelCount; c++)
                    result[c] = channels[c].ToArray();
                return new SplitAudio { Channels = result, WasCapped = capped };
            }
        }
    }
}
