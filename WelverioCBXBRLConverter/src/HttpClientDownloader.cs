/*
 * Downloads a URL over HTTP either into a file or into a byte array, building a new HttpClient for
 * each call with the current Proxy. Both public methods reset ShouldGoOn to true and check the
 * status code. Only when Content-Length is positive do they copy the body in 8192-byte chunks
 * through ProcessContentStream, which raises ProgressChanged every 100 chunks and once at end of
 * stream. Setting ShouldGoOn to false during a copy stops the loop after the current chunk; the
 * file path then deletes the partial file and the data path returns an empty array.
 */
using log4net;
using Welverio.CB.XBRL_Converter.Log;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Welverio.CB.XBRL_Converter
{
    public class HttpClientDownloader
    {
        #region Public Properties

        /// <summary>
        /// Read each time a client is built, so a change applies from the next download call
        /// onward.
        /// </summary>
        public IWebProxy Proxy { get; set; }

        /// <summary>
        /// Должен ли процесс продолжаться.
        /// </summary>
        public bool ShouldGoOn { get; set; }

        #endregion

        #region Events

        /// <summary>
        /// Occurs when progress is changed.
        /// </summary>
        public event ProgressChangedHandler ProgressChanged;

        #endregion

        public HttpClientDownloader()
        {
            ShouldGoOn = true;
        }

        #region Public Methods

        /// <summary>
        /// Downloads the specified URL and save as the specified file name.
        /// </summary>
        public async Task DownloadAsync(string downloadUrl, string destinationFilePath)
        {
            // Resetting here means a false value set before the call is discarded; only a change
            // made while the copy loop runs stops it.
            ShouldGoOn = true;

            using (var httpClient = CreateHttpClientInstance())
            {
                // Replaces HttpClient's default 100-second timeout.
                httpClient.Timeout = TimeSpan.FromDays(1);
                // ResponseHeadersRead lets GetAsync return once headers arrive, so the body is
                // streamed to disk instead of being buffered first.
                using (var response = await httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    await DownloadFileFromHttpResponseMessage(response, destinationFilePath);
                }
            }
        }

        /// <summary>
        /// Downloads the data with the specified URI asynchronously and returns it as a byte array.
        /// </summary>
        public async Task<Byte[]> DownloadDataAsync(Uri uri)
        {
            ShouldGoOn = true;

            using (var httpClient = CreateHttpClientInstance())
            {
                httpClient.Timeout = TimeSpan.FromDays(1);
                // Without ResponseHeadersRead, GetAsync buffers the whole body before returning,
                // so progress events here track copying from that buffer.
                using (var response = await httpClient.GetAsync(uri))
                {
                    return await DownloadDataFromHttpResponseMessage(response);
                }
            }
        }

        #endregion

        #region Private Instance Methods

        private HttpClient CreateHttpClientInstance()
        {
            return new HttpClient(new HttpClientHandler { Proxy = Proxy });
        }

        /// <summary>
        /// Downloads the file from specified HTTP response message.
        /// </summary>
        private async Task<Byte[]> DownloadDataFromHttpResponseMessage(HttpResponseMessage response)
        {
            // Throws HttpRequestException for any non-success status, before anything is read.
            response.EnsureSuccessStatusCode();
            var totalFileSize = response.Content.Headers.ContentLength;
            // A missing or zero Content-Length returns an empty array without reading, since
            // ProcessContentStream rejects sizes of zero or less.
            if (totalFileSize.HasValue && totalFileSize.Value > 0)
            {
                using (var stream = await response.Content.ReadAsStreamAsync())
                {
                    Byte[] result;
                    using (var memStream = new MemoryStream())
                    {
                        await ProcessContentStream(totalFileSize.Value, stream, memStream);
                        // A stopped copy discards the partial bytes, so callers see the same empty
                        // array as for an empty response.
                        result = ShouldGoOn ? memStream.ToArray() : new Byte[0];
                    }
                    stream.Close();
                    return result;
                }
            }
            else
            {
                return new byte[0];
            }
        }

        /// <summary>
        /// Downloads the file from specified HTTP response message.
        /// </summary>
        private async Task DownloadFileFromHttpResponseMessage(HttpResponseMessage response, string destinationFilePath)
        {
            response.EnsureSuccessStatusCode();

            var totalFileSize = response.Content.Headers.ContentLength;

            // With no usable Content-Length no file is created or overwritten.
            if (totalFileSize.HasValue && totalFileSize.Value > 0)
            {
                using (var stream = await response.Content.ReadAsStreamAsync())
                {
                    // FileMode.Create overwrites any existing file; the final true requests
                    // asynchronous file I/O.
                    using (var fileStream = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                    {
                        await ProcessContentStream(totalFileSize.Value, stream, fileStream);
                    }
                    stream.Close();
                }
                // Checked after the file stream is disposed, so the handle is released before
                // deletion; a failed delete is only logged and the partial file remains.
                if (!ShouldGoOn)
                {
                    try
                    {
                        File.Delete(destinationFilePath);
                    }
                    catch (Exception ex2)
                    {
                        Logger.Log.Error(string.Format("Ошибка при удалении загруженного файла. Путь к файлу: {0}", destinationFilePath), ex2);
                    }
                }
            }
            else
            {
                return;
            }
        }

        /// <summary>
        /// Processes the content stream.
        /// </summary>
        private async Task ProcessContentStream(long totalDownloadSize, Stream inputStream, Stream outputStream)
        {
            // Both callers pass only positive sizes, so this guard matters only for new callers.
            if (totalDownloadSize <= 0)
            {
                throw new ArgumentException("Значение аргумента должно быть больше ноля.", nameof(totalDownloadSize));
            }

            if (inputStream == null)
            {
                throw new ArgumentNullException(nameof(inputStream));
            }

            if (outputStream == null)
            {
                throw new ArgumentNullException(nameof(outputStream));
            }

            var totalBytesRead = 0L;
            var readCount = 0L;
            var buffer = new Byte[8192];
            var isMoreDataToRead = true;

            do
            {
                // ReadAsync may return fewer than 8192 bytes, so progress is counted in reads, not
                // in fixed byte amounts.
                var bytesRead = await inputStream.ReadAsync(buffer, 0, buffer.Length);
                // End of stream raises one final event with the full count; continue then reaches
                // the loop test, which is now false.
                if (bytesRead == 0)
                {
                    isMoreDataToRead = false;
                    TriggerProgressChanged(totalDownloadSize, totalBytesRead);
                    continue;
                }

                await outputStream.WriteAsync(buffer, 0, bytesRead);

                totalBytesRead += bytesRead;
                readCount += 1;

                // Example: after 100 full reads, 819200 bytes of a 1638400-byte body are reported
                // as 50%.
                if (readCount % 100 == 0)
                {
                    TriggerProgressChanged(totalDownloadSize, totalBytesRead);
                }
            }
            while (isMoreDataToRead && ShouldGoOn);
        }

        /// <summary>
        /// Triggers the progress changed.
        /// </summary>
        private void TriggerProgressChanged(Int64? totalDownloadSize, Int64 totalBytesRead)
        {
            // With no subscribers the percentage is not computed at all.
            if (ProgressChanged == null)
            {
                return;
            }

            double? progressPercentage = null;
            if (totalDownloadSize.HasValue)
            {
                // Example: 819200 / 1638400 * 100 = 50.0, rounded to two decimals; a null total
                // leaves the percentage null.
                progressPercentage = Math.Round((double)totalBytesRead / totalDownloadSize.Value * 100, 2);
            }

            ProgressChanged(totalDownloadSize, totalBytesRead, progressPercentage);
        }

        #endregion

        #region Nested Types

        /// <summary>
        /// Progress changed event handler.
        /// </summary>
        public delegate void ProgressChangedHandler(Int64? totalFileSize, Int64 totalBytesDownloaded, double? progressPercentage);

        #endregion
    }
}
