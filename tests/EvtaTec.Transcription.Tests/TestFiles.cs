/*
 * Helpers shared by the tests. They provide a fresh temporary folder per call, the path of a small
 * Whisper model kept beside the checkout, a writer for 16-bit PCM WAV files and a 300 Hz test
 * tone.
 */
using System;
using System.IO;
using NAudio.Wave;

namespace EvtaTec.Transcription.Tests
{
    internal static class TestFiles
    {
        public static string TempDir()
        {
            // A new GUID per call keeps tests from sharing or overwriting each other's files.
            var dir = Path.Combine(Path.GetTempPath(), "evtatec-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// whisper.cpp's weightless test model in ../shared/models beside the checkout.
        /// </summary>
        public static string TestModel
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                // Walks up from the test binaries to the folder holding EvtaTec.sln. The model
                // folder is found beside that folder, under its parent.
                while (!File.Exists(Path.Combine(dir.FullName, "EvtaTec.sln")))
                    dir = dir.Parent;
                return Path.Combine(dir.Parent.FullName, "shared", "models", "for-tests-ggml-tiny.bin");
            }
        }

        /// <summary>
        /// A 16-bit PCM WAV of the given length, sample(frame, channel) giving each value.
        /// </summary>
        public static string WriteWav(string path, int sampleRate, int channels, int frames, Func<int, int, float> sample)
        {
            // Frames are written interleaved, with every channel of one frame before the next
            // frame, as WAV stores them. The writer converts each float to 16-bit.
            using (var writer = new WaveFileWriter(path, new WaveFormat(sampleRate, 16, channels)))
                for (int i = 0; i < frames; i++)
                    for (int c = 0; c < channels; c++)
                        writer.WriteSample(sample(i, c));
            return path;
        }

        public static float Tone(int frame, int sampleRate)
        {
            // The tone has amplitude 0.5 at 300 Hz, so frame 0 gives 0. The RMS of a whole tone is
            // about 0.354.
            return 0.5f * (float)Math.Sin(2 * Math.PI * 300 * frame / sampleRate);
        }
    }
}
