using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvtaTec.Transcription
{
    /// <summary>
    /// The user's transcription choices, kept as a small JSON file in the app's folder of the
    /// user's application data.
    /// </summary>
    public sealed class TranscriptionSettings
    {
        /// <summary>
        /// A replaceable delegate so tests can keep the file out of the user's own folder.
        /// </summary>
        internal static Func<string> FilePath = () => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvtaTec", "RecorderPlayer", "transcription.json");

        /// <summary>
        /// A WhisperModels catalog id.
        /// </summary>
        public string Model { get; set; } = "base";
        public string Language { get; set; } = "auto";
        public bool SnapToSpeech { get; set; } = new TranscriptionOptions().SnapSegmentsToSpeech;
        public bool AutoTranscribeNewRecordings { get; set; }
        /// <summary>
        /// 0 means Auto.
        /// </summary>
        public int ThreadCount { get; set; }
        public string MyName { get; set; }

        /// <summary>
        /// The label of the user's own channel.
        /// </summary>
        [JsonIgnore]
        public string EffectiveMyName => string.IsNullOrWhiteSpace(MyName) ? "Me" : MyName;

        /// <summary>
        /// The saved settings, or the defaults when there are none or they cannot be read.
        /// </summary>
        public static TranscriptionSettings Load()
        {
            try
            {
                var path = FilePath();
                if (File.Exists(path))
                    return JsonSerializer.Deserialize<TranscriptionSettings>(File.ReadAllText(path)) ?? new TranscriptionSettings();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
            }
            return new TranscriptionSettings();
        }

        public void Save()
        {
            var path = FilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
