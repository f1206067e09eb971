using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Whisper.net;
using EvtaTec.Transcription.Audio;
using EvtaTec.Transcription.Models;

namespace EvtaTec.Transcription
{
    /// <summary>
    /// Transcribes a call recording with Whisper.
    ///
    /// Stereo recordings are transcribed channel by channel rather than
    /// mixed: each track is one person, so every segment is already
    /// attributed and overlapping speech can never blur together.
    /// </summary>
    public sealed class WhisperTranscriptionService : ITranscriptionService, IDisposable
    {
        private readonly TranscriptionOptions _options;
        private readonly AudioChannelSplitter _splitter;
        private readonly Action<string> _log;

        private WhisperFactory _factory;
        private bool _disposed;

        private readonly SemaphoreSlim _initLock = new SemaphoreSlim(1, 1);

        public WhisperTranscriptionService(TranscriptionOptions options = null, Action<string> log = null)
        {
            _options = options ?? new TranscriptionOptions();
            _splitter = new AudioChannelSplitter();
            _log = log ?? (_ => { });
        }

        public async Task<TranscriptResult> TranscribeAsync(
            string audioPath,
            string meLabel,
            string contactLabel,
            IProgress<int> progress = null,
            CancellationToken cancellationToken = default,
            int? maxAudioSeconds = null)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(WhisperTranscriptionService));

            await EnsureFactoryAsync(cancellationToken).ConfigureAwait(false);

            _log($"Transcribing '{Path.GetFileName(audioPath)}' ...");

            var audio = _splitter.Split(audioPath, maxAudioSeconds);
            cancellationToken.ThrowIfCancellationRequested();

            // Each channel is cut to the limit; audio shortened either by the
            // splitter or here is reported as limited (WasLimited).
            var wasLimited = audio.WasCapped;
            // The channel arrays are replaced in place, so the later mono/stereo branches see the
            // trimmed audio.
            for (int i = 0; i < audio.Channels.Length; i++)
            {
                var clipped = TrimToMaxSeconds(audio.Channels[i], maxAudioSeconds);
                wasLimited |= clipped.Length < audio.Channels[i].Length;
                audio.Channels[i] = clipped;
            }

            if (wasLimited)
                _log($"Free-version limit: transcribing only the first {maxAudioSeconds} s.");

            // Whisper input is 16 kHz here, so samples / 16000 gives seconds: 960000 samples log
            // as 60 s.
            _log($"Audio decoded: {(audio.IsStereo ? "stereo" : "mono")}, {audio.Channels[0].Length / (double)AudioChannelSplitter.SampleRate:0} s.");

            var segments = new List<TranscriptSegment>();

            if (audio.IsStereo)
            {
                _log("Transcribing your side (channel 1 of 2) ...");
                // Channel 0 is attributed to the user and channel 1 to the contact; null labels
                // fall back to "Me" and "Contact".
                segments.AddRange(await TranscribeChannelAsync(audio.Channels[0], meLabel ?? "Me", ChannelProgress(progress, 0, 2), cancellationToken).ConfigureAwait(false));

                cancellationToken.ThrowIfCancellationRequested();

                _log("Transcribing the contact's side (channel 2 of 2) ...");
                segments.AddRange(await TranscribeChannelAsync(audio.Channels[1], contactLabel ?? "Contact", ChannelProgress(progress, 1, 2), cancellationToken).ConfigureAwait(false));
            }
            else
            {
                _log("Transcribing (single channel) ...");
                // Mono segments get no speaker, because one track can't tell the parties apart.
                segments.AddRange(await TranscribeChannelAsync(audio.Channels[0], null, ChannelProgress(progress, 0, 1), cancellationToken).ConfigureAwait(false));
            }

            progress?.Report(100);

            // Both channels' segments are merged into one timeline by start time, so the two sides
            // interleave.
            segments.Sort((a, b) => a.Start.CompareTo(b.Start));
            _log($"Transcription done: {segments.Count} segment(s).");

            return new TranscriptResult
            {
                Segments = segments,
                IsStereo = audio.IsStereo,
                Language = _options.Language,
                WasLimited = wasLimited
            };
        }

        /// <summary>
        /// Cuts a channel to its first maxSeconds seconds at 16 kHz; without
        /// a positive limit the channel stays whole.
        /// </summary>
        internal static float[] TrimToMaxSeconds(float[] samples, int? maxSeconds)
        {
            if (samples == null || !maxSeconds.HasValue || maxSeconds.Value <= 0)
                return samples ?? Array.Empty<float>();
            // Long multiply so a large limit can't overflow int: 60 s gives 960000 samples.
            var cap = maxSeconds.Value * (long)AudioChannelSplitter.SampleRate;
            if (samples.Length <= cap)
                return samples;
            var clipped = new float[cap];
            Array.Copy(samples, clipped, cap);
            return clipped;
        }

        /// <remarks>
        /// Maps one channel's 0-100 onto its share of the whole run, so that
        /// the second channel continues where the first ended, and drops
        /// values that repeat the last one reported.
        /// </remarks>
        private static Action<int> ChannelProgress(
            IProgress<int> progress,
            int channelIndex,
            int channelCount)
        {
            if (progress == null)
                return null;

            int last = -1;
            return p =>
            {
                // Two channels: channel 1 at 50% maps to (100 + 50) / 2 = 75. Input outside 0..100
                // is clamped first.
                var mapped = (channelIndex * 100 + Math.Max(0, Math.Min(100, p))) / channelCount;
                if (mapped == last)
                    return;
                last = mapped;
                progress.Report(mapped);
            };
        }

        private async Task<List<TranscriptSegment>> TranscribeChannelAsync(float[] samples, string speaker, Action<int> reportProgress, CancellationToken cancellationToken)
        {
            var result = new List<TranscriptSegment>();
            if (samples == null || samples.Length == 0)
            {
                // An empty channel still reports 100, so the overall progress moves past its
                // share.
                reportProgress?.Invoke(100);
                return result;
            }
            var language = _options.Language;

            // Null, empty or "auto" all mean detect the language.
            var builder = string.IsNullOrEmpty(language) || language == "auto"
                ? _factory.CreateBuilder().WithLanguageDetection()
                : _factory.CreateBuilder().WithLanguage(language);
            // 0 leaves the thread count to Whisper's own default.
            if (_options.ThreadCount > 0)
                builder = builder.WithThreads(_options.ThreadCount);
            if (_options.Translate)
                builder = builder.WithTranslate();
            if (reportProgress != null)
                builder = builder.WithProgressHandler(p => reportProgress(p));

            var processor = builder.Build();
            // The processor is released after the WAV stream, once every segment has been read.
            await using (processor.ConfigureAwait(false))
            using (var wav = WavCodec.CreateMono16kWavStream(samples))
            {
                await foreach (var seg in processor.ProcessAsync(wav, cancellationToken))
                {
                    var text = (seg.Text ?? string.Empty).Trim();
                    // Blank segments are dropped so no cue is empty.
                    if (text.Length == 0)
                        continue;

                    result.Add(new TranscriptSegment
                    {
                        Start = seg.Start,
                        End = seg.End,
                        Speaker = speaker,
                        Text = text
                    });
                }
            }

            // Segment edges are snapped to the speech in this channel, once
            // per channel, after the Whisper pass; the speaker is kept.
            if (_options.SnapSegmentsToSpeech)
                result = SpeechBoundarySnapper.Snap(result, samples);

            return result;
        }

        private async Task EnsureFactoryAsync(CancellationToken cancellationToken)
        {
            // Checked without the lock first; the second check below decides under the semaphore.
            if (_factory != null)
                return;

            // Only one caller downloads and loads the model; the others wait and then find
            // _factory set.
            await _initLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_factory != null)
                    return;

                // A model this process cannot run is refused before anything
                // is downloaded or loaded.
                var unsupported = WhisperModels.Get(_options.ModelType)?.UnsupportedReason;
                if (unsupported != null)
                    throw new ModelNotSupportedException(unsupported);

                // Without an explicit model path the model is fetched on
                // demand, so nobody has to go find a model file by hand.
                var modelPath = _options.ModelPath;
                if (string.IsNullOrEmpty(modelPath))
                {
                    // Cancellable: the caller can stop waiting for a
                    // multi-hundred-MB download.
                    modelPath = await WhisperModelProvider.EnsureModelAsync(_options.ModelType, _options.ModelDirectory, _log, cancellationToken).ConfigureAwait(false);
                }

                _log($"Loading Whisper model: {modelPath}");
                _factory = WhisperFactory.FromPath(modelPath);
            }
            finally
            {
                // Released even when the download or load throws, so a later call can retry.
                _initLock.Release();
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            // Dispose is not guarded against a running TranscribeAsync.
            _factory?.Dispose();
            _initLock.Dispose();
        }
    }
}
