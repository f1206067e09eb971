/*
 * Works as a command-line tool. Given an .srt file, it prints each cue that SrtParser reads. Given
 * a WAV recording, it loads the saved transcription settings, turns them into options, runs
 * WhisperTranscriptionService and prints each segment with its times and speaker. An optional
 * second argument names a model file to load instead of the settings' model. It returns 0 on
 * success and 1 when the arguments are missing or any exception is thrown, and that exception's
 * message goes to standard error.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using EvtaTec.Transcription;
using EvtaTec.Transcription.Srt;

namespace EvtaTec.Transcription.Examples
{
    /// <summary>
    /// Transcribes a recording with the user's transcription settings, or prints an SRT file's cues.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // With no arguments it prints usage to standard error and exits with 1.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Transcribe RECORDING.wav [MODEL.bin]");
                Console.Error.WriteLine("       Transcribe FILE.srt");
                return 1;
            }
            try
            {
                // The extension check ignores case, so .SRT also goes to the parser. Any other
                // extension is treated as a recording.
                if (string.Equals(Path.GetExtension(args[0]), ".srt", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var cue in SrtParser.Parse(args[0]))
                        Print(cue.Start, cue.End, cue.Speaker, cue.Text);
                    return 0;
                }

                var settings = TranscriptionSettings.Load();
                WhisperModels.TryParse(settings.Model, out var modelType);
                var options = new TranscriptionOptions
                {
                    ModelType = modelType,
                    // Without a model file the settings' model is fetched into the default folder.
                    ModelPath = args.Length > 1 ? args[1] : null,
                    Language = settings.Language,
                    ThreadCount = settings.ThreadCount,
                    SnapSegmentsToSpeech = settings.SnapToSpeech
                };
                // The using block disposes the service once printing ends, and also when
                // TranscribeAsync throws.
                using (var service = new WhisperTranscriptionService(options, Console.WriteLine))
                {
                    // On a stereo recording the first channel is labelled with the settings' name
                    // (Me when blank) and the second with Contact. Progress percentages are
                    // printed as they arrive.
                    var result = await service.TranscribeAsync(args[0], settings.EffectiveMyName, "Contact",
                        new Progress<int>(percent => Console.WriteLine($"Progress: {percent}%")));
                    foreach (var segment in result.Segments)
                        Print(segment.Start, segment.End, segment.Speaker, segment.Text);
                    Console.WriteLine(result.IsStereo ? "Stereo recording." : "Mono recording.");
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Failed: " + ex.Message);
                return 1;
            }
        }

        private static void Print(TimeSpan start, TimeSpan end, string speaker, string text)
        {
            // Prints times as hours:minutes:seconds.milliseconds. A null speaker, as on mono
            // recordings, prints no label. Example: 00:00:01.000 --> 00:00:02.500  Me: hello.
            Console.WriteLine($@"{start:hh\:mm\:ss\.fff} --> {end:hh\:mm\:ss\.fff}  {(speaker == null ? "" : speaker + ": ")}{text}");
        }
    }
}
