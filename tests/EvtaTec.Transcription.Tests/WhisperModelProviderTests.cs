/*
 * Tests the model download path by running WhisperModelProvider.EnsureModelCoreAsync against a
 * fake HTTP handler that serves queued responses and counts requests. Ensure points every call at
 * the base model, the test base URL and that handler, so each test decides what the server answers
 * and in what order. The tests check four things: concurrent callers share one request, cancelling
 * one waiter leaves the download running, failed or truncated downloads save no model file, and
 * the static download events fire in order. Handlers added to those static events are removed in
 * finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Whisper.net.Ggml;

namespace EvtaTec.Transcription.Tests
{
    public class WhisperModelProviderTests
    {
        private const string BaseUrl = "http://models.test/";
        /// <summary>
        /// 1 MiB plus 4096, that is 1,052,672 bytes. This is just above the 1 MiB that
        /// WhisperModelsTests shows a model file must exceed to count as downloaded.
        /// </summary>
        private const int OverOneMegabyte = 1024 * 1024 + 4096;

        /// <summary>
        /// Answers each request with the next response in line, counting them.
        /// </summary>
        private sealed class ModelServer : HttpMessageHandler
        {
            /// <summary>
            /// Each entry builds one response when it is called, so a response can wait on a task
            /// the test controls. Once the queue is empty, Dequeue throws, so any request beyond
            /// those planned fails the call.
            /// </summary>
            private readonly Queue<Func<Task<HttpResponseMessage>>> _responses;
            public int Requests;

            public ModelServer(params Func<Task<HttpResponseMessage>>[] responses)
            {
                _responses = new Queue<Func<Task<HttpResponseMessage>>>(responses);
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Interlocked.Increment(ref Requests);
                // Every request must target the base model file under BaseUrl; any other URL fails
                // the test from inside the handler.
                Assert.Equal(BaseUrl + "ggml-base.bin", request.RequestUri.ToString());
                // Locked so that sends running at the same time each take a different response.
                lock (_responses)
                    return _responses.Dequeue()();
            }
        }

        private static Task<HttpResponseMessage> Body(int length, long? contentLength = null)
        {
            var content = new ByteArrayContent(new byte[length]);
            // A contentLength larger than length makes the header promise more bytes than the body
            // holds, which simulates a cut-off transfer.
            content.Headers.ContentLength = contentLength ?? length;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
        }

        private static Task<string> Ensure(string dir, ModelServer server, CancellationToken cancellationToken = default)
        {
            return WhisperModelProvider.EnsureModelCoreAsync(
                GgmlType.Base, dir, null, cancellationToken, DownloadOrigin.OnDemand, BaseUrl, server);
        }

        [Fact]
        public async Task DownloadIsSharedByCallersAndOutlivesACancelledWait()
        {
            var dir = TestFiles.TempDir();
            var expected = WhisperModelProvider.GetModelPath(GgmlType.Base, dir);
            var release = new TaskCompletionSource<bool>();
            // The single response waits for release, so the download stays in flight while both
            // callers wait and the first is cancelled.
            var server = new ModelServer(async () =>
            {
                await release.Task;
                return await Body(OverOneMegabyte);
            });
            var events = new List<string>();
            EventHandler<ModelDownloadEventArgs> Record(string name) => (_, e) =>
            {
                // The events are static, so only events for this test's model path are recorded.
                // The lock is there because handlers may run on other threads.
                if (e.ModelPath == expected)
                    lock (events)
                        events.Add(name);
            };
            var started = Record("started");
            var progress = Record("progress");
            var completed = Record("completed");
            WhisperModelProvider.DownloadStarted += started;
            WhisperModelProvider.DownloadProgress += progress;
            WhisperModelProvider.DownloadCompleted += completed;
            try
            {
                using (var cancel = new CancellationTokenSource())
                {
                    var first = Ensure(dir, server, cancel.Token);
                    var second = Ensure(dir, server);
                    // Checked while the response is still held back, so the download is known to
                    // be in progress.
                    Assert.True(WhisperModelProvider.IsDownloading(GgmlType.Base, dir));
                    Assert.True(WhisperModelProvider.TryGetProgress(GgmlType.Base, dir, out _, out _));

                    // Cancelling the first caller's token must end only its own wait; the second
                    // caller still receives the finished file.
                    cancel.Cancel();
                    await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first);

                    release.SetResult(true);
                    Assert.Equal(expected, await second);
                }
            }
            finally
            {
                WhisperModelProvider.DownloadStarted -= started;
                WhisperModelProvider.DownloadProgress -= progress;
                WhisperModelProvider.DownloadCompleted -= completed;
            }

            // One request for two callers shows the download was shared. The file size and the
            // absent .download file show the data landed at the model path. The server's queue is
            // now empty, so the final Ensure would throw if it sent a request.
            Assert.Equal(1, server.Requests);
            Assert.Equal(OverOneMegabyte, new FileInfo(expected).Length);
            Assert.False(File.Exists(expected + ".download"));
            Assert.False(WhisperModelProvider.IsDownloading(GgmlType.Base, dir));
            Assert.Equal("started", events[0]);
            Assert.Contains("progress", events);
            Assert.Equal("completed", events[events.Count - 1]);
            // Present now: no second request.
            Assert.Equal(expected, await Ensure(dir, server));
        }

        [Fact]
        public async Task FailedDownloadsSaveNothingAndCanBeRetried()
        {
            var shortDir = TestFiles.TempDir();
            // Content-Length claims 2,105,344 bytes but the body holds 1,052,672, so the download
            // must fail with IOException and leave no model file.
            await Assert.ThrowsAsync<IOException>(() => Ensure(shortDir, new ModelServer(() => Body(OverOneMegabyte, OverOneMegabyte * 2L))));
            Assert.False(File.Exists(WhisperModelProvider.GetModelPath(GgmlType.Base, shortDir)));

            var dir = TestFiles.TempDir();
            var path = WhisperModelProvider.GetModelPath(GgmlType.Base, dir);
            var failures = new List<ModelDownloadEventArgs>();
            EventHandler<ModelDownloadEventArgs> failed = (_, e) =>
            {
                if (e.ModelPath == path)
                    failures.Add(e);
            };
            // A 404 comes first, then a good body, so the failed attempt must not block a later
            // retry through the same handler.
            var server = new ModelServer(
                () => Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound)),
                () => Body(OverOneMegabyte));
            WhisperModelProvider.DownloadFailed += failed;
            try
            {
                await Assert.ThrowsAsync<HttpRequestException>(() => Ensure(dir, server));
            }
            finally
            {
                WhisperModelProvider.DownloadFailed -= failed;
            }
            // DownloadFailed fires exactly once for this path and carries the HttpRequestException
            // that the caller also saw.
            Assert.IsType<HttpRequestException>(Assert.Single(failures).Error);
            Assert.False(File.Exists(path));
            Assert.Equal(path, await Ensure(dir, server));
            // Two requests in total: the 404 and the successful retry.
            Assert.Equal(2, server.Requests);

            // A file where the model folder should be.
            var blocked = Path.Combine(TestFiles.TempDir(), "models");
            // An empty file named models sits where the model directory would be created, so
            // preparing the folder fails and surfaces as ModelFileException.
            File.WriteAllText(blocked, "");
            await Assert.ThrowsAsync<ModelFileException>(() => Ensure(blocked, new ModelServer(() => Body(OverOneMegabyte))));
        }
    }
}
