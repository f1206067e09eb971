/*
 * Tests that transcription settings survive a Save and Load, and that a missing, blank-named or
 * corrupt file falls back to defaults. FilePath points at a temporary file during the test and is
 * restored in finally. This keeps the user's own settings file untouched and gives later tests the
 * real path back.
 */
using System;
using System.IO;
using Xunit;

namespace EvtaTec.Transcription.Tests
{
    public class TranscriptionSettingsTests
    {
        private static void AssertDefaults(TranscriptionSettings settings)
        {
            Assert.Equal("base", settings.Model);
            Assert.Equal("auto", settings.Language);
            Assert.Equal(new TranscriptionOptions().SnapSegmentsToSpeech, settings.SnapToSpeech);
            Assert.False(settings.AutoTranscribeNewRecordings);
            Assert.Equal(0, settings.ThreadCount);
            Assert.Equal("Me", settings.EffectiveMyName);
        }

        [Fact]
        public void SettingsSurviveSaveAndUnreadableOnesLoadAsDefaults()
        {
            // The EvtaTec subfolder does not exist yet, so Save must create it.
            var path = Path.Combine(TestFiles.TempDir(), "EvtaTec", "settings.json");
            var original = TranscriptionSettings.FilePath;
            TranscriptionSettings.FilePath = () => path;
            try
            {
                // With no file yet, Load returns the defaults.
                AssertDefaults(TranscriptionSettings.Load());

                new TranscriptionSettings
                {
                    Model = "small", Language = "de", SnapToSpeech = false, AutoTranscribeNewRecordings = true,
                    ThreadCount = 3, MyName = "Anna"
                }.Save();
                var loaded = TranscriptionSettings.Load();
                Assert.Equal("small", loaded.Model);
                Assert.Equal("de", loaded.Language);
                Assert.False(loaded.SnapToSpeech);
                Assert.True(loaded.AutoTranscribeNewRecordings);
                Assert.Equal(3, loaded.ThreadCount);
                Assert.Equal("Anna", loaded.EffectiveMyName);

                // A whitespace-only name is saved as it is, yet EffectiveMyName still falls back
                // to Me.
                loaded.MyName = " ";
                loaded.Save();
                Assert.Equal("Me", TranscriptionSettings.Load().EffectiveMyName);

                // Truncated JSON makes deserialisation throw a JsonException, which Load catches
                // and answers with defaults.
                File.WriteAllText(path, "{ \"Model\": ");
                AssertDefaults(TranscriptionSettings.Load());
            }
            finally
            {
                TranscriptionSettings.FilePath = original;
            }
        }
    }
}
