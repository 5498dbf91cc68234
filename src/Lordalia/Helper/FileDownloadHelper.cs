using System;
using System.Globalization;
using System.IO;
using System.Net;
using ClickOnceUtility;

namespace Lordalia.Helper
{
    /// <summary>
    /// Check files for large files, and the download of such a file block by block, which resumes
    /// from the blocks that an earlier try left in its cache file.
    /// </summary>
    public static class FileDownloadHelper
    {
        public const string CheckFileEnding = ".download";

        /// <summary>
        /// Writes the check file of <paramref name="file"/>: a line with the block size, one with
        /// the file's length, then one line for each block with its SHA-1 as Base64.
        /// </summary>
        public static void GenerateCheckFile(Stream file, Stream checkFile, int blockSize)
        {
            if (file == null) throw new ArgumentNullException(nameof(file));
            if (checkFile == null) throw new ArgumentNullException(nameof(checkFile));
            if (blockSize <= 0) throw new ArgumentOutOfRangeException(nameof(blockSize));

            var buffer = new byte[blockSize];
            using (var writer = new StreamWriter(new NonClosingStreamWrapper(checkFile)))
            {
                writer.WriteLine(blockSize.ToString(CultureInfo.InvariantCulture));
                writer.WriteLine(file.Length.ToString(CultureInfo.InvariantCulture));
                for (int read; (read = ReadBlock(file, buffer, blockSize)) > 0;)
                {
                    writer.WriteLine(ComputeHash(buffer, read));
                }
            }
        }

        /// <summary>
        /// Downloads the file block by block, as its check file lists them, into
        /// <paramref name="cacheFileName"/>, keeping the blocks that are already there, and answers
        /// <paramref name="onResponse"/> on the cache file. Answers false when the file has no check
        /// file or the server does not serve ranges.
        /// </summary>
        /// <param name="progress">Gets the bytes of the file so far and its size after each block; true cancels.</param>
        public static bool TryPartialDownload(string cacheFileName, Uri fileUri, Func<Stream, bool> onResponse,
            Func<long, long, bool> progress)
        {
            if (cacheFileName == null) throw new ArgumentNullException(nameof(cacheFileName));
            if (fileUri == null) throw new ArgumentNullException(nameof(fileUri));
            if (onResponse == null) throw new ArgumentNullException(nameof(onResponse));
            if (progress == null) throw new ArgumentNullException(nameof(progress));

            string[] lines = null;
            try
            {
                HttpHelper.Get(new Uri(fileUri.GetLeftPart(UriPartial.Path) + CheckFileEnding), s =>
                {
                    using (var reader = new StreamReader(s))
                    {
                        lines = reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    }
                }, null, -1, 0, false);
            }
            catch (WebException wex) when ((wex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }

            if (lines.Length < 2 ||
                !int.TryParse(lines[0], NumberStyles.None, CultureInfo.InvariantCulture, out var blockSize) || blockSize <= 0 ||
                !long.TryParse(lines[1], NumberStyles.None, CultureInfo.InvariantCulture, out var fileSize) ||
                lines.Length < 2 + (fileSize + blockSize - 1) / blockSize)
            {
                throw new InvalidDataException("Check file of '" + fileUri.AbsolutePath + "' is invalid");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(cacheFileName)));
            using (var cache = new FileStream(cacheFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite))
            {
                if (cache.Length > fileSize)
                {
                    cache.SetLength(fileSize);
                }

                var buffer = new byte[blockSize];
                for (var offset = 0L; offset < fileSize; offset += blockSize)
                {
                    var size = (int)Math.Min(blockSize, fileSize - offset);
                    var hash = lines[2 + offset / blockSize];
                    cache.Position = offset;
                    if (ReadBlock(cache, buffer, size) != size || ComputeHash(buffer, size) != hash)
                    {
                        var request = HttpHelper.CreateWebRequestWithCreadetialsFromUrl(fileUri);
                        request.AddRange(offset, offset + size - 1);
                        using (var response = (HttpWebResponse)request.GetResponse())
                        using (var responseStream = response.GetResponseStream())
                        {
                            if (response.StatusCode != HttpStatusCode.PartialContent ||
                                ReadBlock(responseStream, buffer, size) != size || ComputeHash(buffer, size) != hash)
                            {
                                return false;
                            }
                        }

                        cache.Position = offset;
                        cache.Write(buffer, 0, size);
                        cache.Flush();
                    }

                    if (progress(offset + size, fileSize))
                    {
                        throw new OperationCanceledException();
                    }
                }

                cache.Position = 0;
                return onResponse(cache);
            }
        }

        private static int ReadBlock(Stream stream, byte[] buffer, int count)
        {
            var total = 0;
            for (int read; total < count && (read = stream.Read(buffer, total, count - total)) > 0;)
            {
                total += read;
            }

            return total;
        }

        private static string ComputeHash(byte[] buffer, int count)
        {
            return Program.ComputeSHA1HashAsBase64(new MemoryStream(buffer, 0, count));
        }
    }
}
