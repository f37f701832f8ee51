using Landedex.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Landedex.BuildAgent.Api.Utils
{
    /// <summary>
    /// Streams files to and from URLs. Progress callbacks get (total bytes, bytes done, percent)
    /// each time the percent changes, and 100% once at the end.
    /// </summary>
    public static class WebTransferUtility
    {
        /// <summary>
        /// PUTs the file to a signed cloud storage URL (Google Cloud Storage, Amazon S3).
        /// </summary>
        public static async Task UploadWithProgress(string path, string url, int timeout, IDictionary<string, string> headers, Action<long, long, int> progress)
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeout) })
            using (var request = new HttpRequestMessage(HttpMethod.Put, url) { Content = new FileProgressContent(path, progress) })
            {
                AddHeaders(request, headers);
                using (var response = await client.SendAsync(request))
                {
                    response.EnsureSuccessStatusCode();
                }
            }
        }

        /// <summary>
        /// PUTs the file to an Azure Blob SAS URL as a block blob.
        /// </summary>
        public static Task UploadWithProgressAzure(string path, string url, int timeout, IDictionary<string, string> headers, Action<long, long, int> progress)
        {
            var blobHeaders = new Dictionary<string, string>(headers ?? new Dictionary<string, string>()) { ["x-ms-blob-type"] = "BlockBlob" };
            return UploadWithProgress(path, url, timeout, blobHeaders, progress);
        }

        /// <summary>
        /// Posts the file as a multipart form upload to the Landedex server's own storage.
        /// </summary>
        public static async Task UploadAsFile(string url, string path)
        {
            using (var client = new WebUploadClient())
            {
                await client.UploadFileTaskAsync(url, path);
            }
        }

        /// <summary>
        /// Saves the URL's content to fileName. A fileSize of 0 takes the size from the response.
        /// </summary>
        public static async Task DownloadWithProgress(string url, long fileSize, string fileName, int timeout, IDictionary<string, string> headers, Action<long, long, int> progress)
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeout) })
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                AddHeaders(request, headers);
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    long total = fileSize > 0 ? fileSize : response.Content.Headers.ContentLength ?? 0;
                    using (var source = await response.Content.ReadAsStreamAsync())
                    using (var target = File.Create(fileName))
                    {
                        await CopyWithProgress(source, target, total, progress);
                    }
                }
            }
        }

        private static void AddHeaders(HttpRequestMessage request, IDictionary<string, string> headers)
        {
            if (headers == null)
                return;

            foreach (var header in headers)
            {
                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    request.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        private static async Task CopyWithProgress(Stream source, Stream target, long total, Action<long, long, int> progress)
        {
            var buffer = new byte[81920];
            long done = 0;
            int lastPercent = -1, read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await target.WriteAsync(buffer, 0, read);
                done += read;
                int percent = total > 0 ? (int)Math.Min(100, done * 100 / total) : 0;
                if (percent != lastPercent)
                {
                    lastPercent = percent;
                    progress?.Invoke(total, done, percent);
                }
            }
            if (lastPercent != 100)
                progress?.Invoke(done, done, 100);
        }

        private class FileProgressContent : HttpContent
        {
            private readonly string path;
            private readonly Action<long, long, int> progress;

            public FileProgressContent(string path, Action<long, long, int> progress)
            {
                this.path = path;
                this.progress = progress;
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                using (var file = File.OpenRead(path))
                {
                    await CopyWithProgress(file, stream, file.Length, progress);
                }
            }

            protected override bool TryComputeLength(out long length)
            {
                length = new FileInfo(path).Length;
                return true;
            }
        }
    }
}
