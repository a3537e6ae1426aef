/*
 * Downloads a signed release manifest, stages every listed game file into a fresh staging folder,
 * then adds a launcher archive and a separately signed patcher overlay on top. Prepare drives the
 * flow: it reads the current sequence from the installed copy, fetches and verifies the manifest,
 * and reuses files that are already staged or installed. Missing files go through Fetch, FetchOne
 * and Transfer, and large files are split into byte ranges. All HTTP requests for game files share
 * one process-wide semaphore, so the nested worker pools never run more than Connections requests
 * at once. After the downloads the manifest is fetched again, and if it changed the whole round
 * repeats.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace GarlaVio {
    /// <summary>
    /// Stateless apart from the shared Network semaphore; all methods take the HttpClient and
    /// cancellation token from the caller.
    /// </summary>
    public static class Downloader {
        /// <summary>
        /// The only descriptor URL ReceivePatcher accepts besides content-addressed object URLs.
        /// </summary>
        private const string PatcherLatest = "https://downloads.example/patcher/main/latest.signed.json";
        /// <summary>
        /// Connections is a const, so its value is fixed at compile time and this initializer sees
        /// 4 even though the const is declared below it. Every game-file request, including range
        /// probes and each chunk, waits on this one semaphore.
        /// </summary>
        private static readonly SemaphoreSlim Network = new SemaphoreSlim(Connections);
        private const int Connections = 4;
        /// <summary>
        /// 16 MiB (16,777,216 bytes); files this size or larger may be split into ranges of this
        /// length, and the last range takes the remainder.
        /// </summary>
        private const long ChunkSize = 16L * 1024L * 1024L;

        /// <summary>
        /// Streams one patcher resource into target with bounded size and time. When expected is
        /// null the resource is the small descriptor: 30 s total and 10 s per step. Otherwise it is
        /// an object of exactly expected bytes: 300 s total and 30 s per step.
        /// </summary>
        private static async Task ReceivePatcher(HttpClient client, string url, Stream target, long maximum, long? expected, CancellationToken cancel) {
            // Accepts the fixed descriptor URL, or an objects URL whose name is exactly 64
            // lowercase hex characters followed by .asar. Anything else is rejected before any
            // request is sent.
            if (url != PatcherLatest && !System.Text.RegularExpressions.Regex.IsMatch(url, @"\Ahttps://downloads\.example/patcher/main/objects/[a-f0-9]{64}\.asar\z")) throw new InvalidDataException("Noncanonical patcher URL");
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            using (var operation = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token)) {
                deadline.CancelAfter(expected == null ? 30000 : 300000);
                // The per-step timer is armed here for the headers and re-armed before each read,
                // so it measures stalls rather than total time.
                operation.CancelAfter(expected == null ? 10000 : 30000);
                // Asks for an uncompressed body, so the byte counts checked below match the bytes
                // written.
                request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
                HttpResponseMessage response = null;
                // The lambda captures the variable, not its current null value, so by the time
                // cancellation fires it disposes the real response. That unblocks a body read that
                // would otherwise ignore the token.
                Action abort = () => response.Dispose();
                response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, operation.Token).ConfigureAwait(false);
                using (response) {
                    // The final request URI must equal the one asked for, so any response whose
                    // URI differs from the requested one is refused, and any content encoding is
                    // refused too.
                    if (response.StatusCode != HttpStatusCode.OK || response.RequestMessage.RequestUri.AbsoluteUri != url || response.Content.Headers.ContentEncoding.Count != 0) throw new InvalidDataException("Invalid patcher HTTP response");
                    long? length = response.Content.Headers.ContentLength;
                    // A missing Content-Length is allowed. A declared length is checked against
                    // maximum and, for objects, must equal expected exactly.
                    if (length != null && (length.Value < 0 || length.Value > maximum || (expected != null && length.Value != expected.Value))) throw new InvalidDataException("Invalid patcher HTTP length");
                    using (var abortOnCancel = operation.Token.Register(abort))
                    using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) {
                        var buffer = new byte[64 * 1024];
                        long total = 0;
                        while (true) {
                            operation.CancelAfter(expected == null ? 10000 : 30000);
                            int read = await input.ReadAsync(buffer, 0, buffer.Length, operation.Token).ConfigureAwait(false);
                            if (read == 0) break;
                            total += read;
                            // Checked before writing, so target never receives more than maximum
                            // bytes or, for objects, more than expected bytes.
                            if (total > maximum || (expected != null && total > expected.Value)) throw new InvalidDataException("Oversized patcher body");
                            await target.WriteAsync(buffer, 0, read, operation.Token).ConfigureAwait(false);
                        }
                        // Catches a body that ended early; for the descriptor, where expected is
                        // null, any length up to maximum passes.
                        if (expected != null && total != expected.Value) throw new InvalidDataException("Short patcher body");
                    }
                }
            }
        }

        /// <summary>
        /// Throws unless file resolves strictly inside root and no existing path component from
        /// file up to root is a reparse point.
        /// </summary>
        private static void CheckPatcherPath(string root, string file) {
            // Trimming the separator and re-adding it in the prefix test makes a sibling such as
            // root2 fail the check. The test is case-insensitive.
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            string path = Path.GetFullPath(file);
            if (!path.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Patcher staging path escaped");
            // Walks parent directories until the path is shorter than root; GetDirectoryName
            // returns null above a drive root, which also ends the loop.
            while (path != null && path.Length >= fullRoot.Length) {
                if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked patcher staging path");
                path = Path.GetDirectoryName(path);
            }
        }

        /// <summary>
        /// Installs the latest signed patcher overlay into data/Patcher/resources/app.asar. It
        /// verifies the descriptor, the runtime identity and version succession first, then
        /// downloads the object by hash, replaces app.asar and records the descriptor as both
        /// committed and highest.
        /// </summary>
        internal static async Task OverlayPatcher(string data, HttpClient client, IProgress<Status> progress, CancellationToken cancel) {
            byte[] signed;
            using (var buffer = new MemoryStream()) {
                // The signed descriptor is capped at 65536 bytes and kept in memory; the same
                // bytes are written to the state files later.
                await ReceivePatcher(client, PatcherLatest, buffer, 65536, null, cancel).ConfigureAwait(false);
                signed = buffer.ToArray();
            }
            // Every descriptor field used below, such as version, hash and size, comes from the
            // verified result rather than from the raw bytes.
            var descriptor = LostSelfUpdate.Protocol.Verify(signed, LostSelfUpdate.Protocol.PublicKey);
            if (LostSelfUpdate.Protocol.Version(descriptor.Version) < new Version("0.5.3")) throw new InvalidDataException("Obsolete patcher overlay");
            string resources = Path.Combine(data, "Patcher", "resources");
            string app = Path.Combine(resources, "app.asar");
            string overlay = Path.Combine(resources, "overlay.asar");
            string state = Path.Combine(resources, ".lost-self-update");
            // Checked before any file is read or written under resources, and checked again just
            // before the replace.
            CheckPatcherPath(data, app); CheckPatcherPath(data, overlay); CheckPatcherPath(data, state);
            LostSelfUpdate.Protocol.GameBootstrap(File.ReadAllBytes(Path.Combine(resources, "platform-release.signed.json")));
            // The patcher runtime under Patcher and the bridge executable in data must both hash
            // to the values held by the protocol class, or nothing is installed.
            if (Integrity.Digest(Path.Combine(data, "Patcher", "Lost_patcher.exe")) != LostSelfUpdate.Protocol.Runtime || Integrity.Digest(Path.Combine(data, "Lost_patcher.exe")) != LostSelfUpdate.Protocol.Bridge) throw new InvalidDataException("Runtime/bridge identity mismatch");
            // When a previous highest descriptor exists it is verified, and Successor is called
            // with the new descriptor and the old one.
            if (Directory.Exists(state) && File.Exists(Path.Combine(state, "highest.signed.json"))) LostSelfUpdate.Protocol.Successor(descriptor, LostSelfUpdate.Protocol.Verify(File.ReadAllBytes(Path.Combine(state, "highest.signed.json")), LostSelfUpdate.Protocol.PublicKey));
            // Total is the object size, so the caller can show the expected bytes before the
            // download starts.
            progress.Report(new Status { Name = "LOST Patcher " + descriptor.Version, Total = descriptor.Size });
            // CreateNew fails if an overlay.asar is already present, so an existing file is never
            // overwritten here.
            using (var file = new FileStream(overlay, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                await ReceivePatcher(client, "https://downloads.example/patcher/main/objects/" + descriptor.Hash + ".asar", file, descriptor.Size, descriptor.Size, cancel).ConfigureAwait(false);
                // Flush(true) forces the data to disk before the size and hash are read back from
                // the file.
                file.Flush(true);
            }
            // The object is checked on disk by both length and digest, in addition to the byte
            // count checked during the stream.
            if (new FileInfo(overlay).Length != descriptor.Size || Integrity.Digest(overlay) != descriptor.Hash) throw new InvalidDataException("Patcher overlay hash mismatch");
            // This is the last cancellation point; once the replace starts, the install runs to
            // the end.
            cancel.ThrowIfCancellationRequested();
            CheckPatcherPath(data, app); CheckPatcherPath(data, overlay);
            // File.Replace swaps overlay.asar into app.asar's place and requires app.asar to exist
            // already; the null backup argument means no backup copy is kept.
            File.Replace(overlay, app, null);
            Directory.CreateDirectory(state);
            // Writes the same signed bytes to both state files. CreateNew means neither file may
            // already exist, and each is flushed to disk.
            foreach (var name in new[] { "committed.signed.json", "highest.signed.json" }) using (var file = new FileStream(Path.Combine(state, name), FileMode.CreateNew, FileAccess.Write, FileShare.None)) { file.Write(signed, 0, signed.Length); file.Flush(true); }
            // Re-hashes the replaced app.asar and re-verifies the committed descriptor as read
            // back from disk.
            if (Integrity.Digest(app) != descriptor.Hash) throw new InvalidDataException("Final patcher overlay mismatch");
            LostSelfUpdate.Protocol.Verify(File.ReadAllBytes(Path.Combine(state, "committed.signed.json")), LostSelfUpdate.Protocol.PublicKey);
        }

        /// <summary>
        /// Sets the process-wide ServicePointManager protocol and connection limit, then builds a
        /// client that does not follow redirects. Redirect statuses therefore fail
        /// EnsureSuccessStatusCode or the 200 checks rather than being followed.
        /// </summary>
        public static HttpClient Client() {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = Connections;
            return new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, MaxConnectionsPerServer = Connections }) {
                // This client-wide limit sits above the 60-second stall timers used per request,
                // so it only ends transfers that keep making progress for 30 minutes.
                Timeout = TimeSpan.FromMinutes(30),
                DefaultRequestHeaders = { CacheControl = new CacheControlHeaderValue { NoCache = true } } };
        }

        /// <summary>
        /// Returns null unless uri's host equals the host of InstallerTrust.AlternateOrigin. In
        /// that case it returns uri with its host and port replaced by those of
        /// InstallerTrust.PrincipalOrigin, keeping the path and query.
        /// </summary>
        private static Uri Alternate(Uri uri) {
            if (string.IsNullOrEmpty(InstallerTrust.AlternateOrigin)) return null;
            Uri alternate = new Uri(InstallerTrust.AlternateOrigin);
            if (uri.Host != alternate.Host) return null;
            Uri expected = new Uri(InstallerTrust.PrincipalOrigin);
            return new UriBuilder(uri) { Host = expected.Host, Port = expected.Port }.Uri;
        }

        /// <summary>
        /// Transport failures, I/O errors and cancellations (including timeouts) count as
        /// retryable; anything else fails immediately.
        /// </summary>
        private static bool Retryable(Exception e) {
            return e is IOException || e is HttpRequestException || e is OperationCanceledException;
        }

        /// <summary>
        /// Fetches the signed manifest bytes without verifying them. The ticks query makes every
        /// request URL unique. A retryable failure on the first attempt switches once to
        /// Alternate's URL; a second failure, or one with no alternate, is rethrown.
        /// </summary>
        public static async Task<byte[]> Manifest(HttpClient client, CancellationToken cancel) {
            Uri location = new Uri(InstallerTrust.PrincipalOrigin + "files.signed.json?t=" + DateTime.UtcNow.Ticks);
            for (int attempt = 0; ; attempt++) {
                try {
                    return await ManifestAt(client, location, cancel).ConfigureAwait(false);
                } catch (Exception e) {
                    // A failure caused by the caller's own cancellation surfaces as cancellation
                    // and is never retried.
                    cancel.ThrowIfCancellationRequested();
                    Uri alternate = Alternate(location);
                    // InvalidDataException, such as an oversized manifest, is excluded even though
                    // Retryable would not match it anyway.
                    if (attempt != 0 || alternate == null || !Retryable(e) || e is InvalidDataException) throw;
                    location = alternate;
                }
            }
        }

        /// <summary>
        /// Unlike Transfer, the 60-second limit here is set once and covers the whole request and
        /// body.
        /// </summary>
        private static async Task<byte[]> ManifestAt(HttpClient client, Uri uri, CancellationToken cancel) {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
                timeout.CancelAfter(TimeSpan.FromSeconds(60));
                using (var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false)) {
                    response.EnsureSuccessStatusCode();
                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = new MemoryStream()) {
                        byte[] buffer = new byte[16 * 1024];
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false)) != 0) {
                            // Example: with 2,097,000 bytes already buffered, a 16 KiB read pushes
                            // the total past 2 MiB (2,097,152) and throws before writing.
                            if (output.Length + read > 2 * 1024 * 1024) throw new InvalidDataException("Manifest too large");
                            output.Write(buffer, 0, read);
                        }
                        return output.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Range end is inclusive: start 0 and end 0 request exactly one byte.
        /// </summary>
        private static HttpRequestMessage Request(Uri uri, long? start = null, long? end = null) {
            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.AcceptEncoding.ParseAdd("identity");
            if (start != null) request.Headers.Range = new RangeHeaderValue(start, end);
            return request;
        }

        /// <summary>
        /// Checks the response headers against the request. ranged expects 206 with Content-Range
        /// bytes start-(start+count-1)/size; unranged expects 200 with no Content-Range. Example: a
        /// 40 MiB file's third chunk has start 32 MiB, count 8 MiB, and To must be 41,943,039.
        /// </summary>
        private static void CheckResponse(HttpResponseMessage response, long size, long start, long count, bool ranged) {
            // Identity is the only encoding allowed, because the byte counts are compared against
            // raw file sizes.
            if (response.Content.Headers.ContentEncoding.Any(x => !x.Equals("identity", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Unexpected download encoding");
            if (ranged) {
                var content = response.Content.Headers.ContentRange;
                // The exact message text here is what Fetch matches on to fall back to a full
                // download.
                if (response.StatusCode != HttpStatusCode.PartialContent || content == null || content.Unit != "bytes" || content.From != start || content.To != start + count - 1 || content.Length != size) throw new InvalidDataException("Invalid download byte range");
            } else if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentRange != null) throw new InvalidDataException("Unexpected full download response");
            // A declared Content-Length must equal the expected count. A missing one is tolerated
            // and the body is counted instead.
            if (response.Content.Headers.ContentLength != null && response.Content.Headers.ContentLength.Value != count) throw new InvalidDataException("File size changed during download");
        }

        /// <summary>
        /// Probes with a one-byte range request. A plain 200 or a 416 means ranges are not used. A
        /// valid 206 means they are. Any other outcome throws, and CheckResponse also requires the
        /// reported total length to equal size.
        /// </summary>
        private static async Task<bool> SupportsRanges(HttpClient client, Uri uri, long size, CancellationToken cancel) {
            // The probe holds one of the shared slots too, and finally releases it on every exit
            // path.
            await Network.WaitAsync(cancel).ConfigureAwait(false);
            try {
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                using (var request = Request(uri, 0, 0)) {
                    timeout.CancelAfter(TimeSpan.FromSeconds(60));
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false)) {
                        if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) return false;
                        response.EnsureSuccessStatusCode();
                        CheckResponse(response, size, 0, 1, true);
                    }
                }
                return true;
            } finally { Network.Release(); }
        }

        /// <summary>
        /// Downloads count bytes starting at start into the preallocated partial file, making up to
        /// three attempts. Retries wait 500 ms and then 1000 ms. InvalidDataException is never
        /// retried. On retry progress is reset to 0, and the range is written again from its start.
        /// </summary>
        private static async Task Transfer(HttpClient client, Uri uri, string partial, long size, long start, long count, bool ranged, Action<long> progress, CancellationToken cancel) {
            for (int attempt = 0; ; attempt++) {
                try {
                    cancel.ThrowIfCancellationRequested();
                    // The slot is held for the whole request, so at most Connections ranges or
                    // files transfer at once across all callers.
                    await Network.WaitAsync(cancel).ConfigureAwait(false);
                    try {
                        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                        using (var request = ranged ? Request(uri, start, start + count - 1) : Request(uri))
                        {
                            // Bounds the wait for response headers; the loop below re-arms the
                            // same timer before every read.
                            timeout.CancelAfter(TimeSpan.FromSeconds(60));
                            using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false)) {
                                response.EnsureSuccessStatusCode();
                                CheckResponse(response, size, start, count, ranged);
                                using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                using (var target = new FileStream(partial, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 256 * 1024, true)) {
                                    // For an unranged download the stream already starts at
                                    // position 0.
                                    if (ranged) target.Position = start;
                                    byte[] buffer = new byte[256 * 1024];
                                    long total = 0;
                                    while (true) {
                                        // Stall timeout, not total range deadline: large cable downloads need hours.
                                        timeout.CancelAfter(TimeSpan.FromSeconds(60));
                                        int read = await source.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false);
                                        if (read == 0) break;
                                        total += read;
                                        // A server sending more than the requested range is
                                        // treated as bad data, not as a retryable fault.
                                        if (total > count) throw new InvalidDataException("Oversized download range");
                                        // Writes use the caller's token rather than the stall
                                        // timer, so slow disk writes are not timed out.
                                        await target.WriteAsync(buffer, 0, read, cancel).ConfigureAwait(false);
                                        progress(total);
                                    }
                                    // A short body counts as an IOException, so it is retried like
                                    // a dropped connection.
                                    if (total != count) throw new IOException("Download interrupted before the range completed");
                                }
                            }
                        }
                    } finally { Network.Release(); }
                    return;
                } catch (InvalidDataException) { throw; } catch (Exception e) {
                    cancel.ThrowIfCancellationRequested();
                    // attempt 2 is the third try, so after three failures the last exception
                    // propagates.
                    if (attempt >= 2 || (!(e is IOException) && !(e is HttpRequestException) && !(e is OperationCanceledException))) throw;
                    // Tells the caller this range restarts from zero bytes received.
                    progress(0);
                }
                await Task.Delay(500 * (attempt + 1), cancel).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Downloads one file to destination and verifies it. If the server's range replies are
        /// malformed, the file is fetched once more as a single full request. A retryable failure
        /// on the first attempt then repeats the whole thing once against Alternate's URL.
        /// </summary>
        public static async Task Fetch(HttpClient client, Uri uri, string destination, GameFile row, Action<long> progress, CancellationToken cancel, string temporary = null) {
            for (int attempt = 0; ; attempt++) {
                try {
                    // Only that one message triggers the full-download fallback; every other
                    // InvalidDataException propagates.
                    bool forceFullDownload = false;
                    try { await FetchOne(client, uri, destination, row, progress, cancel, temporary, false).ConfigureAwait(false); }
                    catch (InvalidDataException e) {
                        if (e.Message != "Invalid download byte range") throw;
                        cancel.ThrowIfCancellationRequested();
                        forceFullDownload = true;
                    }
                    // The fallback sits outside the inner catch, so its own failures reach the
                    // outer catch, where Alternate is considered.
                    if (forceFullDownload) {
                        progress(0);
                        await FetchOne(client, uri, destination, row, progress, cancel, temporary, true).ConfigureAwait(false);
                    }
                    return;
                } catch (Exception e) {
                    cancel.ThrowIfCancellationRequested();
                    Uri alternate = Alternate(uri);
                    // The same rules as Manifest: only one switch, only when an alternate exists,
                    // and only for retryable errors.
                    if (attempt != 0 || alternate == null || !Retryable(e) || e is InvalidDataException) throw;
                    progress(0);
                    uri = alternate;
                }
            }
        }

        /// <summary>
        /// Preallocates the partial file, downloads into it, verifies it against row and moves it
        /// over destination. Either one request fills the whole file, or up to four workers take 16
        /// MiB chunks in index order.
        /// </summary>
        private static async Task FetchOne(HttpClient client, Uri uri, string destination, GameFile row, Action<long> progress, CancellationToken cancel, string temporary, bool forceFullDownload) {
            var folder = Path.GetDirectoryName(destination); Directory.CreateDirectory(folder);
            // Without a temporary path the partial file sits beside destination.
            string partial = temporary ?? destination + ".download-part";
            Directory.CreateDirectory(Path.GetDirectoryName(partial));
            // Files under 16 MiB never probe for range support.
            bool parallel = !forceFullDownload && row.Size >= ChunkSize && await SupportsRanges(client, uri, row.Size, cancel).ConfigureAwait(false);
            // FileMode.Create truncates any earlier partial file, so every call starts from an
            // empty file of the final length.
            using (var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None)) {
                file.SetLength(row.Size);
            }
            if (!parallel) {
                await Transfer(client, uri, partial, row.Size, 0, row.Size, false, progress, cancel).ConfigureAwait(false);
            } else {
                // Ceiling division: a 40 MiB file gives 3 chunks of 16, 16 and 8 MiB.
                int chunks = (int)((row.Size + ChunkSize - 1) / ChunkSize);
                const int workers = 4;
                // cursor starts at -1, so the first Interlocked.Increment hands out chunk 0 and
                // each chunk index is claimed by exactly one worker.
                var received = new long[chunks]; var gate = new object(); int cursor = -1;
                using (var stop = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
                    // Each worker keeps claiming chunks until the index passes the last one. If
                    // any worker fails it cancels stop, which ends the others' transfers so
                    // WhenAll finishes promptly.
                    var tasks = Enumerable.Range(0, Math.Min(workers, chunks)).Select(async worker => {
                        try {
                            for (int index; (index = Interlocked.Increment(ref cursor)) < chunks; ) {
                                long start = (long)index * ChunkSize;
                                int slot = index;
                                // slot copies the loop variable so the progress callback keeps
                                // referring to this chunk.
                                await Transfer(client, uri, partial, row.Size, start, Math.Min(ChunkSize, row.Size - start), true, n => {
                                    // Progress is the sum of bytes received across all chunks,
                                    // recomputed under the lock because workers report at the same
                                    // time.
                                    lock (gate) { received[slot] = n; progress(received.Sum()); }
                                }, stop.Token).ConfigureAwait(false);
                            }
                        } catch { stop.Cancel(); throw; }
                    }).ToArray();
                    // WhenAll rethrows the first failure once every worker has stopped.
                    await Task.WhenAll(tasks).ConfigureAwait(false);
                }
            }
            // If the caller cancelled, the partial file is neither verified nor moved.
            cancel.ThrowIfCancellationRequested();
            // Verification uses the exact match against the manifest row; on failure the partial
            // file is left in place.
            if (!Integrity.MatchesExact(partial, row)) throw new InvalidDataException("Game file verification failed: " + row.Name);
            // Deletes any existing destination first, so the move can replace it.
            if (File.Exists(destination)) File.Delete(destination); File.Move(partial, destination);
        }

        /// <summary>
        /// When the release's PlatformEpoch differs from the trusted one, files are addressed by
        /// name with each path segment escaped; otherwise they are addressed by hash. Example:
        /// "config/mouse.cfg" becomes origin + "files/config/mouse.cfg", and a segment "a b"
        /// becomes "a%20b".
        /// </summary>
        public static Uri FileUri(Release release, GameFile row) {
            string origin = InstallerTrust.PrincipalOrigin;
            if (release.PlatformEpoch != InstallerTrust.PlatformEpoch) return new Uri(origin + "files/" + string.Join("/", row.Name.Split('/').Select(Uri.EscapeDataString)));
            return new Uri(origin + "chunks/bundles/" + row.Hash + ".bin");
        }

        /// <summary>
        /// Builds a complete staged installation in stage, which must not already exist. It makes
        /// up to three rounds: verify the manifest, stage the files, then confirm the manifest is
        /// unchanged. Only a round whose manifest matches both before and after the launcher step
        /// writes installation-release.json and returns.
        /// </summary>
        public static async Task Prepare(string stage, string installed, IProgress<Status> progress, CancellationToken cancel, HttpClient suppliedClient = null) {
            stage = Path.GetFullPath(stage);
            installed = Path.GetFullPath(installed);
            // A folder whose main executable exists but lacks either of the two marker files is
            // refused, before anything is created.
            if (File.Exists(Path.Combine(installed, "bin_metin2.exe")) && (!File.Exists(Path.Combine(installed, "pack/root.idx.sig")) || !File.Exists(Path.Combine(installed, "lib/player_modules.inf")))) throw new IOException("Please choose a new folder for this LOST installation.");
            // The staging folder must be new; an existing one is never reused or merged.
            if (Directory.Exists(stage)) throw new IOException("Staging directory already exists");
            Directory.CreateDirectory(stage);
            File.WriteAllText(Path.Combine(stage, "owner.txt"), "MineVik installer staging v2");
            string data = Path.Combine(stage, "data"); Directory.CreateDirectory(data);
            // sequence becomes the highest of the trusted minimum and the sequences of any
            // verified receipts found in the installed folder.
            long sequence = InstallerTrust.MinimumSequence;
            string receiptPath = Path.Combine(installed, "installation-release.json");
            if (File.Exists(receiptPath)) {
                // Receipts that are links or larger than 2 MiB are refused before they are read.
                if ((File.GetAttributes(receiptPath) & FileAttributes.ReparsePoint) != 0 || new FileInfo(receiptPath).Length > 2 * 1024 * 1024L) throw new InvalidDataException("Unsafe installation receipt");
                sequence = Math.Max(sequence, Integrity.Verify(File.ReadAllBytes(receiptPath), InstallerTrust.PublicKey, 0).Sequence);
            }
            Integrity.Child(installed, "lib/player_modules.inf");
            string installedRelease = Path.Combine(installed, ".lost-update-v2", "installed-release.signed.json");
            // The metadata folder itself must not be a link, even when the file inside is missing.
            if (Directory.Exists(Path.GetDirectoryName(installedRelease)) && (File.GetAttributes(Path.GetDirectoryName(installedRelease)) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Unsafe installed release metadata link");
            if (File.Exists(installedRelease)) {
                if ((File.GetAttributes(installedRelease) & FileAttributes.ReparsePoint) != 0 || new FileInfo(installedRelease).Length > 2 * 1024 * 1024L) throw new InvalidDataException("Unsafe installed release metadata");
                sequence = Math.Max(sequence, Integrity.Verify(File.ReadAllBytes(installedRelease), InstallerTrust.PublicKey, 0, false).Sequence);
            }
            using (var client = suppliedClient ?? Client()) {
                // A manifest that keeps changing therefore fails after three rounds with the final
                // IOException.
                const int rounds = 3;
                for (int round = 0; round < rounds; round++) {
                    byte[] manifestData = await Manifest(client, cancel).ConfigureAwait(false);
                    // Each round verifies the manifest with the current sequence value, which is
                    // raised whenever a newer manifest is seen.
                    Release release = Integrity.Verify(manifestData, InstallerTrust.PublicKey, sequence, false);
                    List<GameFile> candidates = release.Files.ToList();
                    // In smoke-only mode just one named file is staged.
                    if (InstallerTrust.SmokeOnly) candidates = candidates.Where(x => x.Name == "config/mouse.cfg").ToList();
                    long total = candidates.Sum(x => x.Size), done = 0;
                    // Files already staged correctly from an earlier round count as preserved and
                    // are not needed in free space again.
                    long preservedBytes = candidates.Where(x => Integrity.Matches(Integrity.Child(data, x.Name), x)).Sum(x => x.Size);
                    // Headroom is 10% of the total, at least 1 MiB and at most 256 MiB. Examples:
                    // 10 GB gives 256 MiB, and 5 MiB gives 1 MiB.
                    long headroom = Math.Max(1048576L, Math.Min(268435456L, total / 10));
                    long largestFile = candidates.Max(x => x.Size);
                    // Covers the missing bytes, one extra copy of the largest file for its
                    // partial, the headroom and two fixed allowances: the installed launcher and
                    // the launcher archive fetched in PrepareLauncher.
                    long required = total - preservedBytes + largestFile + headroom + InstallerTrust.InstalledLauncherSize + LauncherDownloadTrust.Size;
                    // The message rounds the requirement up to whole decimal gigabytes: 12.3e9
                    // bytes reads as 13 GB.
                    if (new DriveInfo(Path.GetPathRoot(stage)).AvailableFreeSpace < required) throw new IOException("Insufficient disk space. Choose a drive with at least " + Math.Ceiling(required / 1000000000.0) + " GB free.");
                    int cursor = -1;
                    var received = new long[candidates.Count]; var gate = new object(); long lastReport = 0;
                    // Records each file's progress and reports the running sum. Reports go out at
                    // most every 1,000,000 ticks (100 ms), plus once whenever a file completes, so
                    // the final state of each file is always shown.
                    Action<int, long> report = (index, n) => {
                        lock (gate) {
                            received[index] = n;
                            long now = DateTime.UtcNow.Ticks;
                            if (n == candidates[index].Size || now - lastReport > 1000000) {
                                progress.Report(new Status { Done = received.Sum(), Total = total, Name = candidates[index].Name });
                                lastReport = now;
                            }
                        }
                    };
                    string transfer = Path.Combine(stage, "transfer");
                    Directory.CreateDirectory(transfer);
                    Exception transferFailure = null;
                    // Cancelled by any worker that fails; the caller's token still controls the
                    // downloads through the link.
                    var stop = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                    try {
                        // Task.Run keeps each worker's synchronous hashing and copying off the
                        // caller's context. worker numbers the temporary paths so concurrent
                        // downloads never share a partial file.
                        var tasks = Enumerable.Range(0, Math.Min(4, candidates.Count)).Select(worker => Task.Run(async () => {
                            try {
                                for (int index; (index = Interlocked.Increment(ref cursor)) < candidates.Count; ) {
                                    stop.Token.ThrowIfCancellationRequested();
                                    int slot = index; var row = candidates[slot]; string local = Integrity.Child(data, row.Name);
                                    // Each file is handled in one of four ways. It is skipped if
                                    // already staged correctly, copied if the installed copy
                                    // matches, downloaded otherwise, or refused when it is a
                                    // preference file that exists locally but differs.
                                    if (!Integrity.Matches(local, row)) {
                                        string current = Integrity.Child(installed, row.Name);
                                        // A local preference file that differs from the manifest
                                        // stops the install instead of being overwritten by a
                                        // download.
                                        if (row.PreferenceFormat != null && File.Exists(current) && !Integrity.Matches(current, row)) throw new InvalidDataException("Invalid local preference: " + row.Name);
                                        if (Integrity.Matches(current, row)) { Directory.CreateDirectory(Path.GetDirectoryName(local)); File.Copy(current, local, true); }
                                        else {
                                            Uri uri = FileUri(release, row);
                                            // The temporary name combines the worker number and
                                            // the file hash, inside the shared transfer folder.
                                            await Fetch(client, uri, local, row, n => report(slot, n), stop.Token, Path.Combine(transfer, worker + "-" + row.Hash)).ConfigureAwait(false);
                                        }
                                    }
                                    // done counts skipped, copied and downloaded files alike; it
                                    // must reach total for the round to pass.
                                    Interlocked.Add(ref done, row.Size); report(slot, row.Size);
                                }
                            } catch { stop.Cancel(); throw; }
                        })).ToArray();
                        try {
                            await Task.WhenAll(tasks).ConfigureAwait(false);
                        } catch {
                            cancel.ThrowIfCancellationRequested();
                            // The first real failure is kept, not a follow-on cancellation of
                            // another worker, so the manifest check below can still run.
                            transferFailure = tasks.Where(x => x.IsFaulted).SelectMany(x => x.Exception.Flatten().InnerExceptions).FirstOrDefault(x => !(x is OperationCanceledException)) ?? new IOException("Download interrupted");
                        }
                    } finally { stop.Dispose(); }
                    // Checked before any transfer failure is rethrown: if the manifest changed,
                    // the failure is dropped and a new round starts with the newer sequence.
                    byte[] currentData = await Manifest(client, cancel).ConfigureAwait(false);
                    Release currentRelease = Integrity.Verify(currentData, InstallerTrust.PublicKey, release.Sequence, false);
                    // Compared byte for byte against the signed bytes of the manifest this round
                    // used.
                    if (!currentRelease.Signed.SequenceEqual(manifestData)) {
                        sequence = currentRelease.Sequence;
                        continue;
                    }
                    if (transferFailure != null) throw transferFailure;
                    if (done != total) throw new IOException("Incomplete game download");
                    // Paths are compared case-insensitively, matching how the Windows file system
                    // treats them.
                    var active = new HashSet<string>(candidates.Select(x => Integrity.Child(data, x.Name)), StringComparer.OrdinalIgnoreCase);
                    // Staged files not in the current manifest, such as leftovers from an earlier
                    // round, are deleted.
                    foreach (var file in Directory.GetFiles(data, "*", SearchOption.AllDirectories)) if (!active.Contains(file)) File.Delete(file);
                    // Every kept file is re-checked after the deletions, covering files that were
                    // reused rather than downloaded.
                    foreach (var row in candidates) if (!Integrity.Matches(Integrity.Child(data, row.Name), row)) throw new InvalidDataException("Staging verification failed");
                    // The launcher files go into the same data folder, so they must not collide
                    // with game paths.
                    await PrepareLauncher(stage, data, candidates, client, progress, cancel).ConfigureAwait(false);
                    // A third manifest check spans the launcher step; a change here also restarts
                    // the round, keeping the staged game files.
                    byte[] latestData = await Manifest(client, cancel).ConfigureAwait(false);
                    Release latestRelease = Integrity.Verify(latestData, InstallerTrust.PublicKey, release.Sequence, false);
                    if (!latestRelease.Signed.SequenceEqual(manifestData)) {
                        sequence = latestRelease.Sequence;
                        continue;
                    }
                    // The receipt holds the exact signed bytes that were verified and checked
                    // twice.
                    File.WriteAllBytes(Path.Combine(stage, "installation-release.json"), manifestData);
                    return;
                }
            }
            throw new IOException("The game was updated during installation. Please run Setup again.");
        }

        /// <summary>
        /// Reads the embedded launcher file list. Names are keyed case-insensitively, so two names
        /// that differ only by case make ToDictionary throw.
        /// </summary>
        public static Dictionary<string, GameFile> LauncherRows() {
            using (var stream = typeof(Downloader).Assembly.GetManifestResourceStream("lost.launcher.inventory"))
            using (var reader = new StreamReader(stream))
            {
                var rows = new JavaScriptSerializer().Deserialize<List<GameFile>>(reader.ReadToEnd());
                return rows.ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Maps a launcher archive entry name to a path under root. Only the launcher executable or
        /// paths under Patcher/ are allowed, with the same containment and link checks as
        /// CheckPatcherPath.
        /// </summary>
        private static string LauncherChild(string root, string name) {
            if (name != "Lost_patcher.exe" && !name.StartsWith("Patcher/", StringComparison.Ordinal)) throw new InvalidDataException("Unexpected launcher path");
            // Rejects backslashes, colons, empty, "." and ".." segments, segments ending in a
            // space or a dot, and two reserved segment names compared case-insensitively.
            if (name.Contains("\\") || name.Contains(":") || name.Split('/').Any(x => x.Length == 0 || x == "." || x == ".." || x.EndsWith(" ") || x.EndsWith(".") || x.Equals("user_data", StringComparison.OrdinalIgnoreCase) || x.Equals("zenaris", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Unsafe launcher path");
            root = Path.GetFullPath(root);
            // Forward slashes become the platform separator before the path is resolved, so the
            // prefix check sees the real location.
            string path = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
            if (!path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Launcher path escaped staging");
            string existing = path;
            while (existing != null && existing.Length >= root.Length) {
                if ((File.Exists(existing) || Directory.Exists(existing)) && (File.GetAttributes(existing) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked launcher staging path");
                existing = Path.GetDirectoryName(existing);
            }
            return path;
        }

        /// <summary>
        /// Verifies the archive's size and digest, then extracts only entries that appear in rows
        /// with matching sizes. Each written file is re-hashed against its row.
        /// </summary>
        public static void ExtractLauncher(string archive, string data, string expectedHash, long expectedSize, IDictionary<string, GameFile> rows, CancellationToken cancel) {
            cancel.ThrowIfCancellationRequested();
            if (new FileInfo(archive).Length != expectedSize || Integrity.Digest(archive) != expectedHash) throw new InvalidDataException("Launcher archive integrity failure");
            using (var package = System.IO.Compression.ZipFile.OpenRead(archive)) {
                // Equal counts, together with the rule that every entry name is unique and listed,
                // mean every listed file is present exactly once.
                if (package.Entries.Count != rows.Count) throw new InvalidDataException("Unexpected launcher member count");
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in package.Entries) {
                    cancel.ThrowIfCancellationRequested();
                    GameFile expected;
                    // The attribute tests reject entries whose external attribute bits match
                    // either mask, as well as duplicates, unknown names and size mismatches.
                    if (!seen.Add(entry.FullName) || !rows.TryGetValue(entry.FullName, out expected) || entry.Length != expected.Size || (entry.ExternalAttributes & 0x400) != 0 || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new InvalidDataException("Unexpected launcher member");
                    string local = LauncherChild(data, entry.FullName);
                    // A file already staged from an earlier run must match exactly and is then
                    // skipped, so repeating extraction into the same folder is allowed.
                    if (File.Exists(local)) { if (!Integrity.MatchesExact(local, expected)) throw new InvalidDataException("Unexpected existing launcher stage file"); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(local));
                    using (var input = entry.Open()) using (var target = new FileStream(local, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        byte[] buffer = new byte[256 * 1024]; long total = 0; int read;
                        // The entry's declared length is not trusted alone; reading stops with an
                        // error as soon as the bytes exceed the row size.
                        while ((read = input.Read(buffer, 0, buffer.Length)) != 0) { cancel.ThrowIfCancellationRequested(); total += read; if (total > expected.Size) throw new InvalidDataException("Oversized launcher member"); target.Write(buffer, 0, read); }
                        if (total != expected.Size) throw new InvalidDataException("Short launcher member");
                    }
                    // The size and hash check runs on the file as written to disk.
                    if (!Integrity.MatchesExact(local, expected)) throw new InvalidDataException("Launcher member hash mismatch");
                }
            }
        }

        /// <summary>
        /// Fetches the launcher archive into the staging root unless a verified copy is already
        /// there, extracts it into data, then applies the patcher overlay.
        /// </summary>
        private static async Task PrepareLauncher(string stage, string data, IEnumerable<GameFile> gameFiles, HttpClient client, IProgress<Status> progress, CancellationToken cancel) {
            var rows = LauncherRows();
            // Launcher paths and game paths must not overlap, or the later deletion pass and the
            // extraction would act on the same files.
            if (gameFiles.Any(x => rows.ContainsKey(x.Name))) throw new InvalidDataException("Game and launcher path collision");
            var row = new GameFile { Name = "launcher-runtime.zip", Size = LauncherDownloadTrust.Size, Hash = LauncherDownloadTrust.Hash };
            string temp = Path.Combine(stage, "launcher-runtime.zip");
            // This progress reports only the archive's own bytes against its own size, separately
            // from the game totals.
            if (!Integrity.MatchesExact(temp, row)) await Fetch(client, new Uri(LauncherDownloadTrust.Url), temp, row, n => progress.Report(new Status { Done = n, Total = row.Size, Name = "LOST Patcher 0.5.2" }), cancel).ConfigureAwait(false);
            ExtractLauncher(temp, data, row.Hash, row.Size, rows, cancel);
            // The overlay needs the extracted runtime and bridge executables, so it runs only
            // after extraction.
            await OverlayPatcher(data, client, progress, cancel).ConfigureAwait(false);
        }
    }
}
