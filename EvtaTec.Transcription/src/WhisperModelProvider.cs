using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Whisper.net.Ggml;

namespace EvtaTec.Transcription
{
    /// <summary>
    /// Lets the app stay small: the model is fetched on demand the first
    /// time it is needed, instead of being preinstalled.
    /// </summary>
    public static class WhisperModelProvider
    {
        private static readonly string BaseUrl = Environment.GetEnvironmentVariable("EVTATEC_MODEL_BASE_URL") ?? "https://download.example/transcribe/";

        // Throttle progress: the read loop runs per ~64 KB chunk and a busy
        // window must not get a UI update for each one.
        private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// ONE shared, process-wide gate keyed by the effective path, so two
        /// callers never download the same model twice or race on the same
        /// .download file.
        /// A Task held per in-flight path: every caller awaits the SAME task,
        /// so a second request joins the download instead of racing it. The
        /// lock is only held for the dictionary lookup; the download runs
        /// outside it, so different models download concurrently.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Keyed by the full path returned by GetModelPath and compared ignoring case, so the same
        /// file reached through different casing shares one entry.
        /// </summary>
        private static readonly Dictionary<string, InFlight> Downloads = new Dictionary<string, InFlight>(StringComparer.OrdinalIgnoreCase);

        #region live progress / status (read-only, for a UI poking at it)

        // One instance per running download, shared by every caller that
        // joins it:
        //   { type, path, origin   } immutable identity
        //   { bytesRead            } Interlocked, raw (not a rate)
        //   { totalBytes           } the Content-Length, null when unknown
        private sealed class InFlight
        {
            public GgmlType Type;
            public string Path;
            public DownloadOrigin Origin;
            /// <summary>
            /// Written with Interlocked.Exchange by the download and read with Interlocked.Read, so
            /// a reader never sees a torn 64-bit value.
            /// </summary>
            public long BytesRead;
            public long? TotalBytes;
            /// <summary>
            /// Assigned inside the gate straight after the entry is added, so a caller that finds
            /// the entry under the lock always sees a task.
            /// </summary>
            public Task<string> Task;
        }

        /// <summary>
        /// Raised on a background thread, once per download, not once per
        /// caller that joined it. Handlers that touch UI are responsible for
        /// their own dispatch.
        /// </summary>
        public static event EventHandler<ModelDownloadEventArgs> DownloadStarted;
        public static event EventHandler<ModelDownloadEventArgs> DownloadProgress;
        public static event EventHandler<ModelDownloadEventArgs> DownloadCompleted;
        public static event EventHandler<ModelDownloadEventArgs> DownloadFailed;

        #endregion

        /// <summary>
        /// Unknown values map to the base file, so every type yields some file name and the path
        /// key is never empty.
        /// </summary>
        public static string GetModelFileName(GgmlType type)
        {
            switch (type)
            {
                case GgmlType.Tiny: return "ggml-tiny.bin";
                case GgmlType.Base: return "ggml-base.bin";
                case GgmlType.Small: return "ggml-small.bin";
                case GgmlType.Medium: return "ggml-medium.bin";
                case GgmlType.LargeV3: return "ggml-large-v3.bin";
                case GgmlType.LargeV3Turbo: return "ggml-large-v3-turbo.bin";
                // Safe fallback.
                default: return "ggml-base.bin";
            }
        }

        /// <summary>
        /// Where a model lives in the given directory. GetFullPath normalises
        /// the separators, so the in-flight lookup always sees one key per file.
        /// </summary>
        public static string GetModelPath(GgmlType type, string directory)
        {
            return Path.GetFullPath(Path.Combine(directory, GetModelFileName(type)));
        }

        /// <summary>
        /// Whether a download of this model is running right now.
        /// </summary>
        public static bool IsDownloading(GgmlType type, string directory)
        {
            return GetInFlight(type, directory) != null;
        }

        /// <summary>
        /// The download for this model, for a caller to JOIN rather than start
        /// a second one.
        ///
        /// Returns the task only while a download is actually running; otherwise
        /// null. This never starts a download itself.
        /// </summary>
        public static Task<string> GetInFlight(GgmlType type, string directory)
        {
            var path = GetModelPath(type, directory);
            // Only the lookup is locked; the task returned may finish at any moment after this.
            lock (Gate)
                return Downloads.TryGetValue(path, out var f) ? f.Task : null;
        }

        /// <summary>
        /// Where a download has got to — zeros and null if nothing is in
        /// flight.
        /// </summary>
        public static bool TryGetProgress(GgmlType type, string directory, out long bytesRead, out long? totalBytes)
        {
            var path = GetModelPath(type, directory);
            lock (Gate)
            {
                if (Downloads.TryGetValue(path, out var f))
                {
                    bytesRead = Interlocked.Read(ref f.BytesRead);
                    totalBytes = f.TotalBytes;
                    return true;
                }
            }
            bytesRead = 0;
            totalBytes = null;
            return false;
        }

        /// <summary>
        /// Returns the local path to the model, downloading it first if it
        /// is not already there. Downloaded to a temp name and renamed on
        /// success, so an interrupted download never masquerades as a
        /// present model — whoever calls this next just downloads again.
        /// </summary>
        /// <remarks>
        /// ONE download per effective path at a time, shared by every
        /// caller: a second request for the same model joins the SAME task
        /// instead of racing on the same .download temp file. Different
        /// models still download concurrently. The first caller's log
        /// receives the download's lines; the others only log that they are
        /// waiting. The "already downloaded?" check is repeated inside the
        /// gate because a download that just finished may already have
        /// produced the file.
        /// </remarks>
        public static Task<string> EnsureModelAsync(
            GgmlType type,
            string directory,
            Action<string> log = null,
            CancellationToken cancellationToken = default,
            DownloadOrigin origin = DownloadOrigin.OnDemand)
        {
            return EnsureModelCoreAsync(type, directory, log, cancellationToken, origin, BaseUrl, null);
        }

        // baseUrl/handler are seams for the tests — production calls never
        // set them.
        internal static async Task<string> EnsureModelCoreAsync(
            GgmlType type,
            string directory,
            Action<string> log,
            CancellationToken cancellationToken,
            DownloadOrigin origin,
            string baseUrl,
            HttpMessageHandler handler)
        {
            log = log ?? (_ => { });
            var path = GetModelPath(type, directory);
            // Fast path taken without the lock; a file over 1 MB counts as present, so a short
            // leftover never passes.
            if (IsComplete(path))
                return path;

            Task<string> task;
            lock (Gate)
            {
                if (Downloads.TryGetValue(path, out var existing))
                {
                    log($"Model '{GetModelFileName(type)}' is already downloading; waiting for it ...");
                }
                else
                {
                    // Checked again under the gate: a download that finished between the first
                    // check and here has already renamed its file and left the dictionary.
                    if (IsComplete(path))
                        return path;
                    var f = new InFlight { Type = type, Path = path, Origin = origin };
                    Downloads[path] = f;
                    // Task.Run starts the download off the caller's context and only after the
                    // entry is in the dictionary, so Finish always has an entry to remove.
                    f.Task = Task.Run(() => DownloadAsync(f, baseUrl, handler, log));
                    existing = f;
                }
                task = existing.Task;
            }
            // Only this caller's wait is cancelled; the shared task keeps running for the others.
            return await WaitAsync(task, cancellationToken).ConfigureAwait(false);
        }

        private static bool IsComplete(string path)
        {
            // The 1 MB floor rejects a truncated or placeholder file; it matches the check in
            // WhisperModels.IsDownloaded, so both sides agree on "downloaded".
            return File.Exists(path) && new FileInfo(path).Length > 1024 * 1024;
        }

        // A cancelled caller stops waiting, but the download itself keeps
        // going: the next request for this model joins it instead of
        // starting over. The download's own Finish removes it from the gate
        // whichever way it ends.
        private static async Task<string> WaitAsync(Task<string> task, CancellationToken cancellationToken)
        {
            // A token that can never fire needs no registration; await the task directly.
            if (!cancellationToken.CanBeCanceled)
                return await task.ConfigureAwait(false);

            // RunContinuationsAsynchronously keeps the cancelling thread from running this
            // method's continuation inline inside Register's callback.
            var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (cancellationToken.Register(() => cancelled.TrySetResult(true)))
            {
                // When cancellation wins, the download task is left running unobserved; its
                // failure is still reported through DownloadFailed.
                if (await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false) != task)
                    throw new OperationCanceledException(cancellationToken);
            }
            // Awaited again so a faulted download rethrows its own exception here.
            return await task.ConfigureAwait(false);
        }

        private static async Task<string> DownloadAsync(InFlight f, string baseUrl, HttpMessageHandler handler, Action<string> log)
        {
            var fileName = GetModelFileName(f.Type);
            var url = baseUrl + fileName;
            // The temp name sits beside the final file, so the later File.Move stays on one
            // volume.
            var tmp = f.Path + ".download";

            Raise(DownloadStarted, f, null);
            try
            {
                log($"Downloading Whisper model '{fileName}' from {url} ...");

                // Creating the folder is a file write like any other — when
                // it is refused, that refusal must come out as the named file
                // error, not a bare network failure.
                FileStep(() => Directory.CreateDirectory(Path.GetDirectoryName(f.Path)));

                // Some hosts refuse TLS 1.0/1.1 — make sure 1.2 is on before
                // connecting. ServicePointManager is process-wide; adding a
                // flag never removes a protocol someone else enabled.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }

                // A supplied handler is not disposed with the client (false), so a test can reuse
                // it.
                using (var http = handler == null ? new HttpClient() : new HttpClient(handler, false))
                {
                    // The default is 100 s and the response is the whole
                    // model (~140 MB even for "base").
                    http.Timeout = TimeSpan.FromMinutes(60);
                    using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                    {
                        // A non-success status throws before the temp file is created, so an error
                        // page is never saved as a model.
                        response.EnsureSuccessStatusCode();
                        // Null when the server sends no Content-Length; then no length check is
                        // made after the copy.
                        f.TotalBytes = response.Content.Headers.ContentLength;

                        // Copied in a loop rather than stream.CopyTo: CopyTo
                        // moves everything before returning, with no hook to
                        // report progress through.
                        using (var src = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var dst = FileStep(() => new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true)))
                            await CopyWithProgressAsync(f, src, dst).ConfigureAwait(false);
                    }
                }

                FileStep(() =>
                {
                    // A stale file under the final name (e.g. an aborted run
                    // that left a short one) would make this an overwrite
                    // instead of a clean rename.
                    if (File.Exists(f.Path)) File.Delete(f.Path);
                    File.Move(tmp, f.Path);
                });
                // Removed from the gate before the completed event, so a handler calling
                // IsDownloading already sees false.
                Finish(f);

                log($"Model ready: {f.Path}");
                Raise(DownloadCompleted, f, null);
                return f.Path;
            }
            catch (Exception ex)
            {
                // Finish runs before rethrowing, so a failed path can be requested again at once
                // and starts a new download.
                Finish(f);
                Raise(DownloadFailed, f, ex);
                throw;
            }
        }

        /// <summary>
        /// Streams src into dst in 64 KB chunks, counting as it goes, with at
        /// most one progress event per ProgressInterval plus a final one.
        /// When the server sent a Content-Length, a stream that ends short
        /// throws rather than handing over a truncated model.
        /// </summary>
        private static async Task CopyWithProgressAsync(InFlight f, Stream src, Stream dst)
        {
            var buffer = new byte[1 << 16];
            var sinceReport = System.Diagnostics.Stopwatch.StartNew();
            long read = 0;
            int n;
            while ((n = await src.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
            {
                await FileStepAsync(() => dst.WriteAsync(buffer, 0, n)).ConfigureAwait(false);
                read += n;
                // Exchange rather than Increment: only this loop writes the field, and readers
                // just need the latest total.
                Interlocked.Exchange(ref f.BytesRead, read);
                if (sinceReport.Elapsed >= ProgressInterval)
                {
                    sinceReport.Restart();
                    Raise(DownloadProgress, f, null);
                }
            }
            // A stream that ends short of the announced length throws here, so the temp file is
            // never renamed into place.
            if (f.TotalBytes.HasValue && read != f.TotalBytes.Value)
                throw new IOException($"The download ended early ({read} of {f.TotalBytes.Value} bytes received).");
            await FileStepAsync(() => dst.FlushAsync()).ConfigureAwait(false);
            Raise(DownloadProgress, f, null);
        }

        private static void Finish(InFlight f)
        {
            lock (Gate)
            {
                // Removes only this download's own entry, so a newer download of the same path
                // started afterwards is left in place.
                if (Downloads.TryGetValue(f.Path, out var current) && ReferenceEquals(current, f))
                    Downloads.Remove(f.Path);
            }
        }

        private static bool IsFileError(Exception ex)
        {
            return ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException;
        }

        private static string SaveFailedMessage(Exception ex)
        {
            return "Could not save the model file: " + ex.Message;
        }

        private static void FileStep(Action step)
        {
            FileStep(() => { step(); return 0; });
        }

        // Wraps a file step so a file-system failure comes out as a
        // ModelFileException, told apart from a network failure.
        private static T FileStep<T>(Func<T> step)
        {
            try { return step(); }
            catch (Exception ex) when (IsFileError(ex) && !(ex is ModelFileException))
            {
                throw new ModelFileException(SaveFailedMessage(ex), ex);
            }
        }

        private static async Task FileStepAsync(Func<Task> step)
        {
            try { await step().ConfigureAwait(false); }
            catch (Exception ex) when (IsFileError(ex) && !(ex is ModelFileException))
            {
                throw new ModelFileException(SaveFailedMessage(ex), ex);
            }
        }

        /// <summary>
        /// Invokes each handler with a null sender (the payload says what it
        /// was about); one throwing handler must not starve the rest.
        /// </summary>
        private static void Raise(EventHandler<ModelDownloadEventArgs> handler, InFlight f, Exception error)
        {
            if (handler == null)
                return;
            var args = new ModelDownloadEventArgs
            {
                ModelType = f.Type,
                ModelFileName = GetModelFileName(f.Type),
                ModelPath = f.Path,
                Origin = f.Origin,
                BytesRead = Interlocked.Read(ref f.BytesRead),
                TotalBytes = f.TotalBytes,
                Error = error
            };
            foreach (EventHandler<ModelDownloadEventArgs> h in handler.GetInvocationList())
            {
                // Sender is always null; everything a handler needs is in args.
                try { h(null, args); }
                catch { }
            }
        }
    }
}
