/*
 * Downloads files from the site through one shared HttpClient and sends every response through a
 * single streaming copy loop that counts bytes and stops at a limit. Read collects a small answer
 * in memory. Download writes to a file and also requires the exact expected size, so both a body
 * that is too long and one that is too short fail. Relative paths resolve against the client's
 * base address, and Dispose releases the client for all later calls.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BRITENEX
{
    /// <summary>
    /// Fetches files from the BRITENEX site over HTTP. The environment setting BRITENEX_SITE, when
    /// set, replaces the site's base address.
    /// </summary>
    public sealed class WebTransport : ITransport, IDisposable
    {
        /// <summary>
        /// Every request shares this client until Dispose. Relative paths resolve against
        /// BaseAddress by URI rules, so the base needs a trailing '/' for a path to be added after
        /// it rather than replace its last segment.
        /// </summary>
        readonly HttpClient client;

        public WebTransport(string site)
        {
            string configured = Environment.GetEnvironmentVariable("BRITENEX_SITE");
            // A base address that is not a valid absolute URI throws UriFormatException here, at
            // construction, before any request is made.
            client = new HttpClient { BaseAddress = new Uri(string.IsNullOrEmpty(configured) ? site : configured) };
        }

        public async Task<byte[]> Read(string relative, int limit, CancellationToken token)
        {
            using (var memory = new MemoryStream())
            {
                // The limit caps the memory held. No progress callback is passed, so these reads
                // report nothing.
                await Copy(relative, memory, limit, null, token).ConfigureAwait(false);
                return memory.ToArray();
            }
        }

        public async Task Download(string relative, string target, long size, Action<int> progress, CancellationToken token)
        {
            // FileMode.Create truncates an existing target. Copy refuses a longer body, and this
            // check refuses a shorter one: with size 1000, a 900-byte answer throws
            // InvalidDataException here.
            using (var file = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                if (await Copy(relative, file, size, progress, token).ConfigureAwait(false) != size)
                    throw new InvalidDataException("Файл загружен не полностью: " + relative);
        }

        /// <summary>
        /// Streams the answer into target and refuses a body longer than limit. Progress gets each
        /// chunk's byte count.
        /// </summary>
        async Task<long> Copy(string relative, Stream target, long limit, Action<int> progress, CancellationToken token)
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // instead of buffered whole, and the limit check can stop an oversized body early.
            using (var response = await client.GetAsync(relative, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                // A status code other than success throws before any byte reaches target.
                response.EnsureSuccessStatusCode();
                using (var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    var buffer = new byte[81920];
                    long total = 0;
                    int read;
                    while ((read = await body.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                    {
                        total += read;
                        // The check runs before the write, so a chunk that crosses the limit is
                        // never written. With limit 100 and chunks of 80 and 30, the total reaches
                        // 110 and throws while target holds 80 bytes.
                        if (total > limit) throw new InvalidDataException("Ответ сайта больше допустимого: " + relative);
                        await target.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                        // Each call passes this chunk's count, not the running total, so callers
                        // sum the values themselves.
                        if (progress != null) progress(read);
                    }
                    return total;
                }
            }
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
