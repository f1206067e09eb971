/*
 * Runs WhisperTranscriptionService end to end on a generated stereo WAV with a test model. It also
 * checks that a model needing a 64-bit process is refused before its folder is created. Recorder
 * collects every progress report so the final value can be checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using Whisper.net.Ggml;

namespace EvtaTec.Transcription.Tests
{
    public class WhisperTranscriptionServiceTests
    {
        private sealed class Recorder : IProgress<int>
        {
            public readonly List<int> Values = new List<int>();

            /// <summary>
            /// Locked because progress may be reported from another thread.
            /// </summary>
            public void Report(int value)
            {
                lock (Values)
                    Values.Add(value);
            }
        }

        [Fact]
        public async Task StereoRecordingIsTranscribedAndCanBeLimited()
        {
            var dir = TestFiles.TempDir();
            // Three seconds: a tone on the user's side, silence on the contact's.
            var wav = TestFiles.WriteWav(Path.Combine(dir, "call.wav"), 16000, 2, 3 * 16000,
                (i, c) => c == 0 ? TestFiles.Tone(i, 16000) : 0f);
            var log = new List<string>();
            using (var service = new WhisperTranscriptionService(
                new TranscriptionOptions { ModelPath = TestFiles.TestModel, ModelDirectory = dir }, log.Add))
            {
                var progress = new Recorder();
                var result = await service.TranscribeAsync(wav, "Me", "Contact", progress);

                Assert.True(result.IsStereo);
                Assert.False(result.WasLimited);
                Assert.Equal("auto", result.Language);
                // The test model has no weights, so it hears nothing.
                Assert.Empty(result.Segments);
                // The last progress report must be 100 even though no speech was found.
                Assert.Equal(100, progress.Values[progress.Values.Count - 1]);
                Assert.Contains(log, line => line.StartsWith("Audio decoded: stereo, 3 s"));

                // Limiting to one second must set WasLimited and shorten the decoded length
                // reported in the log to 1 s.
                var limited = await service.TranscribeAsync(wav, "Me", "Contact", maxAudioSeconds: 1);
                Assert.True(limited.WasLimited);
                Assert.Contains(log, line => line.StartsWith("Audio decoded: stereo, 1 s"));
            }
        }

        [Fact]
        public async Task ModelNeedingSixtyFourBitsIsRefusedBeforeAnyDownload()
        {
            var modelDir = Path.Combine(TestFiles.TempDir(), "models");
            // Is64BitProcess is a static hook, so it is replaced here to simulate a 32-bit process
            // and restored in finally for other tests.
            WhisperModels.Is64BitProcess = () => false;
            try
            {
                using (var service = new WhisperTranscriptionService(
                    new TranscriptionOptions { ModelType = GgmlType.LargeV3Turbo, ModelDirectory = modelDir }))
                {
                    var ex = await Assert.ThrowsAsync<ModelNotSupportedException>(
                        () => service.TranscribeAsync("call.wav", null, null));
                    Assert.Contains("large-v3-turbo", ex.Message);
                }
                // The model directory must not exist afterwards, which shows the refusal came
                // before any download step could create it.
                Assert.False(Directory.Exists(modelDir));
            }
            finally
            {
                WhisperModels.Is64BitProcess = () => Environment.Is64BitProcess;
            }
        }
    }
}
