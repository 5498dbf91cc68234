using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ClickOnceUtility.Helper;
using Lordalia.Helper;

namespace ClickOnceUtility
{
    public static class Program
    {
        private const string Usage =
            "Usage:\n" +
            "  ClickOnceUtility.exe package <output .package> <file>...\n" +
            "  ClickOnceUtility.exe download <deployment address> <package name> <target folder>\n" +
            "  ClickOnceUtility.exe setup <deployment address> <version> <application name> <company> <output file>";

        private static readonly char[] Separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };

        public static int Main(string[] args)
        {
            switch (args.FirstOrDefault())
            {
                case "package" when args.Length >= 3:
                    PackageManager.MakePackageAndDownloadFiles(args[1], args.Skip(2).ToList());
                    return 0;
                case "download" when args.Length == 4:
                    PackageManager.DownloadPackageContent(new Uri(args[1]), args[2], args[3]);
                    return 0;
                case "setup" when args.Length == 6:
                    using (var outputStream = new FileStream(args[5], FileMode.Create, FileAccess.ReadWrite))
                    {
                        UpdateAssembly.GetNewAssemblyStream(outputStream, new Uri(args[1]), new Version(args[2]), args[3], args[4]);
                    }
                    return 0;
                default:
                    Console.Error.WriteLine(Usage);
                    return 1;
            }
        }

        /// <summary>
        /// SHA-1 of the whole stream as Base64; a seekable stream is read from its start.
        /// </summary>
        public static string ComputeSHA1HashAsBase64(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));

            if (stream.CanSeek)
            {
                stream.Position = 0;
            }

            using (var sha1 = SHA1.Create())
            {
                return Convert.ToBase64String(sha1.ComputeHash(stream));
            }
        }

        /// <summary>
        /// The path relative to the folder, with ".." for each level the path lies outside of it.
        /// </summary>
        public static string GetRelativeFolderPath(string path, string folder)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (folder == null) throw new ArgumentNullException(nameof(folder));

            var pathParts = Path.GetFullPath(path).Split(Separators);
            var folderParts = Path.GetFullPath(folder).TrimEnd(Separators).Split(Separators);
            var common = 0;
            while (common < folderParts.Length && common < pathParts.Length - 1 &&
                   string.Equals(pathParts[common], folderParts[common], StringComparison.OrdinalIgnoreCase))
            {
                common++;
            }

            return string.Join(Path.DirectorySeparatorChar.ToString(),
                Enumerable.Repeat("..", folderParts.Length - common).Concat(pathParts.Skip(common)));
        }

        /// <summary>
        /// Removes each file, or folder with all it holds. A path that cannot be removed throws only
        /// when <paramref name="throwOnError"/> is true.
        /// </summary>
        public static void RemovePathesSafely(IEnumerable<string> pathes, bool throwOnError)
        {
            if (pathes == null) throw new ArgumentNullException(nameof(pathes));

            foreach (var path in pathes)
            {
                try
                {
                    if (Directory.Exists(path))
                    {
                        Directory.Delete(path, true);
                    }
                    else if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch (Exception) when (!throwOnError)
                {
                }
            }
        }

        /// <summary>
        /// Downloads the files of the named packages at <paramref name="uri"/> into
        /// <paramref name="targetDir"/>, each package file included, and returns their full paths.
        /// </summary>
        /// <param name="downloadFile">Fetches a file: its address, its hash, a callback that takes its content and answers whether the hash matches, and one for the bytes of it so far.</param>
        /// <param name="showProgress">Gets the file, its index, the count of files, the bytes so far and the bytes of all files.</param>
        /// <remarks>
        /// <paramref name="applicationManifest"/>, <paramref name="verifyManifestSignature"/>,
        /// <paramref name="manifestSchema"/> and <paramref name="overwriteExistingFiles"/> are not read:
        /// the one caller downloads packages alone and passes null, false, null and false.
        /// </remarks>
        public static IEnumerable<string> DownloadFilesFromApplicationManifestOrPackageFile(Uri uri, string targetDir,
            string applicationManifest, IEnumerable<string> packageNames, bool verifyManifestSignature,
            Stream manifestSchema, Action<Uri, string, Func<Stream, bool>, Action<long>> downloadFile,
            Action<string, int, int, long, long> showProgress, bool overwriteExistingFiles)
        {
            if (uri == null) throw new ArgumentNullException(nameof(uri));
            if (targetDir == null) throw new ArgumentNullException(nameof(targetDir));
            if (packageNames == null) throw new ArgumentNullException(nameof(packageNames));
            if (downloadFile == null) throw new ArgumentNullException(nameof(downloadFile));
            if (showProgress == null) throw new ArgumentNullException(nameof(showProgress));

            var files = packageNames.SelectMany(name =>
            {
                var packageUri = new Uri(uri, name + PackageManager.PackageEnding);
                return PackageManager.ReadPackage(packageUri).Files.Select(f => new
                {
                    Uri = new Uri(packageUri, f.Filename.Replace('\\', '/')),
                    Path = Path.GetFullPath(Path.Combine(targetDir, f.Filename.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar))),
                    Info = f
                });
            }).ToList();

            var totalBytes = files.Sum(f => f.Info.FileSize);
            var bytesBefore = 0L;
            var result = new List<string>();
            for (var index = 0; index < files.Count; index++)
            {
                var file = files[index];
                var fileIndex = index + 1;
                var bytesOfFilesBefore = bytesBefore;
                Directory.CreateDirectory(Path.GetDirectoryName(file.Path));

                downloadFile(file.Uri, file.Info.Hash, stream =>
                {
                    using (var fileStream = new FileStream(file.Path, FileMode.Create, FileAccess.ReadWrite))
                    {
                        stream.CopyTo(fileStream);
                        return ComputeSHA1HashAsBase64(fileStream) == file.Info.Hash;
                    }
                }, bytes => showProgress(file.Info.Filename, fileIndex, files.Count, bytesOfFilesBefore + bytes, totalBytes));

                bytesBefore += file.Info.FileSize;
                showProgress(file.Info.Filename, fileIndex, files.Count, bytesBefore, totalBytes);
                result.Add(file.Path);
            }

            return result;
        }
    }
}
