using System;
using System.Threading;
using System.Threading.Tasks;
using EvtaTec.Transcription.Models;

namespace EvtaTec.Transcription
{
    public interface ITranscriptionService
    {
        /// <summary>
        /// Transcribes a recording; on a stereo one the first channel is meLabel's and the second
        /// contactLabel's. maxAudioSeconds, when set, limits how much of it is transcribed.
        /// </summary>
        Task<TranscriptResult> TranscribeAsync(
            string audioPath,
            string meLabel,
            string contactLabel,
            IProgress<int> progress = null,
            CancellationToken cancellationToken = default,
            int? maxAudioSeconds = null);
    }
}
