/*
 * Manages package files, which are plain-text manifests where each line holds a file path, a hash
 * and a size separated by single spaces. MakePackageAndDownloadFiles writes such a manifest for
 * local files, and ReadPackage parses one from a stream or an HTTP URL. LocalPackageLookup indexes
 * the files of packages already on disk by hash, so they can be reused instead of downloaded.
 * DownloadPackageContent combines these: it fetches files into a temporary folder under the
 * target, runs a WPF progress dialog on its own STA thread through shared closure variables, and
 * then moves the files into place after checking their paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ClickOnceUtility;
using ClickOnceUtility.UiHelper;
using ClickOnceUtility.View;

namespace Lordalia.Helper
{
    public class PackageManager
    {
        /// <summary>
        /// Parsed manifest: Files has one entry per manifest line, and both public read paths
        /// append one more entry describing the package file itself.
        /// </summary>
        public class Package
        {
            public IEnumerable<PackageFileInfo> Files { get; set; }

            public class PackageFileInfo
            {
                public string Filename { get; set; }
                public string Hash { get; set; }
                public long FileSize { get; set; }
            }
        }

        public const string PackageEnding = ".package";

        /// <summary>
        /// Every hash written to or matched against a manifest goes through here, so writing and
        /// lookup use the same form.
        /// </summary>
        private static string ComputeHash(Stream inputStream)
        {
            return Program.ComputeSHA1HashAsBase64(inputStream);
        }

        /// <summary>
        /// Writes a manifest to outputFilePath that lists each given file by its path relative to
        /// the manifest's directory. It then writes a check file beside each listed file larger
        /// than 33554432 bytes. A file that cannot be opened makes the FileStream constructor throw
        /// before the manifest is created.
        /// </summary>
        public static void MakePackageAndDownloadFiles(string outputFilePath, IEnumerable<string> packageFiles)
        {
            if (string.IsNullOrEmpty(outputFilePath)) throw new ArgumentNullException(nameof(outputFilePath));
            if (packageFiles == null) throw new ArgumentNullException(nameof(packageFiles));

            outputFilePath = Path.GetFullPath(outputFilePath);
            string outputDirectory = Path.GetDirectoryName(outputFilePath);

            // ToList opens, hashes and closes each file exactly once, here. The list is then
            // enumerated twice below without hashing again.
            var hashesAndFiles = packageFiles.Select(Path.GetFullPath)
                .Select(file =>
                {
                    using (var packageFileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        return new
                        {
                            FilePathRelativeToOutputDir = Program.GetRelativeFolderPath(Path.GetFullPath(file), outputDirectory),
                            Hash = ComputeHash(packageFileStream),
                            Size = packageFileStream.Length
                        };
                    }
                }).ToList();

            using (var fileStream = new FileStreamEx(outputFilePath))
            using (var streamWriter = new StreamWriter(new NonClosingStreamWrapper(fileStream)))
            {
                foreach (var item in hashesAndFiles)
                {
                    // Each line is "path hash size". ReadPackage rejects any line that does not
                    // split into exactly three parts on spaces, so a relative path containing a
                    // space cannot be read back.
                    streamWriter.WriteLine(string.Join(" ", item.FilePathRelativeToOutputDir, item.Hash, item.Size.ToString()));
                }
            }

            // Only files above the threshold get a check file, named by appending
            // FileDownloadHelper.CheckFileEnding to the file path; the same number is passed on to
            // GenerateCheckFile.
            foreach (var fileToDownload in hashesAndFiles.Where(f => f.Size > 33554432L))
            {
                var file = Path.Combine(outputDirectory, fileToDownload.FilePathRelativeToOutputDir);
                var downloadStreamFile = file + FileDownloadHelper.CheckFileEnding;

                using (var streamFile = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var writeStream = File.OpenWrite(downloadStreamFile))
                {
                    FileDownloadHelper.GenerateCheckFile(streamFile, writeStream, 33554432);
                }
            }
        }
        
        /// <summary>
        /// Sucht nach Paketen im Verzeichnis und prüft ob Dateien aus anderen
        /// Packeten nutzbar sind um diese im nachfolgenden Package zu nutzen.
        /// Damit muss die jeweilige Datei nicht nochmal runtergeladen werden.
        /// </summary>
        /// <param name="directory">Verzeichnis in dem nach Paketen gesucht werden soll.</param>
        /// <return>Function das für den angegeben Hash den lesbaren Stream eines Package zurückgibt.</return>
        public static Func<string, Func<Stream, bool>, bool> LocalPackageLookup(string directory, 
            bool SearchInAllDirectoriesInParentDirectory = false)
        {
            const string searchPattern = "*" + PackageEnding;
            IEnumerable<string> directories = new []{directory}.AsEnumerable();
            // With the flag set, the search covers every subdirectory of the parent, which is the
            // given directory and its siblings, but not the parent itself; only the top level of
            // each folder is scanned.
            if (SearchInAllDirectoriesInParentDirectory)
            {
                directories = Directory.EnumerateDirectories(Path.Combine(directory, ".."));
            }

            // The index is built eagerly when this method is called, so the returned function
            // never sees packages added later. ToLookup keeps equal hashes from several packages
            // as separate candidates.
            var packageFilesLookup = directories.SelectMany(d => Directory.EnumerateFiles(d, searchPattern,
                    SearchOption.TopDirectoryOnly))
                .SelectMany(filePath =>
                {
                    using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        // The package file itself is added under its own hash, so a whole package
                        // file can be reused as well.
                        var package = ReadPackage(fileStream);
                        package.Files = package.Files.Concat(new[]
                        {
                            new Package.PackageFileInfo()
                            {
                                Filename = Path.GetFileName(filePath),
                                Hash = ComputeHash(fileStream),
                                FileSize = fileStream.Length
                            }
                        }).ToList();
                        
                        foreach (var f in package.Files)
                        {
                            // Manifest paths are relative to the package's own folder and are made
                            // absolute here; e.g. bin\a.dll listed in C:\apps\v1\core.package
                            // becomes C:\apps\v1\bin\a.dll.
                            f.Filename = Path.Combine(Path.GetDirectoryName(filePath), f.Filename);
                        }
                        return package.Files;
                    }
                })
                .ToLookup(f => f.Hash);
            
            // Tries each indexed file with the requested hash in turn and hands its open stream to
            // onResult; the first true result ends the search with true. An unknown hash gives an
            // empty group, and entries whose file no longer exists are skipped; either case ends
            // in false.
            return (string hash, Func<Stream, bool> onResult) =>
            {
                foreach (var file in packageFilesLookup[hash])
                {
                    if (File.Exists(file.Filename))
                    {
                        using (var fileStream = new FileStream(file.Filename, FileMode.Open, FileAccess.Read))
                        {
                            if(onResult(fileStream))
                                return true;
                        }
                    }
                }
                return false;
            };
        }

        /// <summary>
        /// Downloads a manifest over HTTP and adds an entry for the package file itself, named by
        /// the last segment of the URL path. A 404 response yields an empty package; any other web
        /// error is rethrown.
        /// </summary>
        public static Package ReadPackage(Uri uri)
        {
            if (uri == null) throw new ArgumentException(nameof(uri));
            // GetLeftPart drops query and fragment, so ".../core.PACKAGE?x=1" passes; the
            // comparison ignores case.
            if (!uri.GetLeftPart(UriPartial.Path)
                .EndsWith(PackageEnding, StringComparison.InvariantCultureIgnoreCase))
            {
                throw new NotImplementedException("Unsupported file extension for package file");
            }

            Package package = null;
            
            try
            {
                HttpHelper.GetWithCertificateValidation(uri, (r) =>
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        // The response is buffered in memory so the same bytes can be parsed and
                        // then hashed.
                        r.CopyTo(memoryStream);
                        memoryStream.Position = 0;

                        package = ReadPackage(memoryStream);
                        package.Files = package.Files.Concat(new[]
                        {
                            new Package.PackageFileInfo()
                            {
                                Filename = Path.GetFileName(uri.GetLeftPart(UriPartial.Path)),
                                Hash = ComputeHash(memoryStream),
                                FileSize = memoryStream.Length
                            }
                        }).ToList();
                    }
                }, 20000);
            }
            catch (WebException wex)
            {
                var response = wex.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                {
                    package = new Package()
                    {
                        Files = Enumerable.Empty<Package.PackageFileInfo>()   
                    };
                }
                else
                    throw;
            }

            return package;
        }
        
        /// <summary>
        /// ToList runs the lazy parser to completion inside the using block; without it, lines
        /// would be read only after the reader is disposed.
        /// </summary>
        private static Package ReadPackage(Stream stream)
        {
            if (stream == null) throw new ArgumentException(nameof(stream));

            using (var streamReader = new StreamReader(new NonClosingStreamWrapper(stream)))
            {
                var files = ReadPackage(streamReader, stream);

                return new Package()
                {
                    Files = files.ToList()
                };
            }
        }

        private static IEnumerable<Package.PackageFileInfo> ReadPackage(StreamReader streamReader, Stream stream)
        {
            // Parsing stops at the first empty line or at the end of the stream, so nothing after
            // a blank line is read.
            for (var line = streamReader.ReadLine(); !string.IsNullOrEmpty(line); line = streamReader.ReadLine())
            {
                var splitted = line.Split(' ');
                // Two spaces in a row also produce an extra, empty part, which fails this check.
                if (splitted.Length != 3)
                {
                    throw new InvalidDataException(string.Format("Package '{0}' is invalid", stream));
                }

                var fileSize = 0L;
                if (!long.TryParse(splitted.Skip(2).First(), out fileSize))
                {
                    throw new InvalidDataException(string.Format("Package '{0}' is invalid", stream));
                }

                yield return new Package.PackageFileInfo()
                {
                    Filename = splitted.First(),
                    Hash = splitted.Skip(1).First(),
                    FileSize = fileSize
                };
            }
        }

        /// <summary>
        /// Downloads the files of the named package from uri into targetDir. Files are collected in
        /// a "_temp_&lt;name&gt;##" folder under targetDir and reused from local packages in
        /// targetDir or its sibling folders when the hashes match. They are moved into targetDir
        /// only after the whole download has succeeded and every path is shown to stay inside its
        /// folder.
        /// </summary>
        public static void DownloadPackageContent(Uri uri, string packageName, string targetDir)
        {
            if (uri == null) throw new ArgumentException(nameof(uri));
            if (string.IsNullOrEmpty(packageName)) throw new ArgumentException(nameof(packageName));
            if (string.IsNullOrEmpty(targetDir)) throw new ArgumentException(nameof(targetDir));

            string tempFolderName = "_temp_" + packageName + "##";
            var temp_dir = Path.GetFullPath(Path.Combine(targetDir, tempFolderName));
            var cancel = false;
            var prevPackageFilesLookup = LocalPackageLookup(targetDir, true);
            // Per-file order: reuse a local file with the same hash; otherwise try a partial
            // download into a "tmp_<hash>" cache file; otherwise fetch the whole file. onResponse
            // decides whether a stream is accepted, and a rejected full download throws.
            Action<Uri, string, Func<Stream, bool>, Action<long>> downloadFile = (fileUri, hash, onResponse, tmpProgress) =>
            {
                var cacheFileName = Path.Combine(temp_dir, "tmp_" + hash);
                if (!prevPackageFilesLookup(hash, onResponse) &&
                    !FileDownloadHelper.TryPartialDownload(cacheFileName, fileUri, onResponse,
                        (downloadedSize, fileSize) =>
                        {
                            tmpProgress(downloadedSize);
                            // Returning the shared cancel flag lets the dialog's Cancel button
                            // reach the partial download.
                            return cancel;
                        }))
                {
                    HttpHelper.Get(fileUri, (s) =>
                    {
                        if (!onResponse(s))
                            throw new InvalidOperationException("Hash compare failed: " + Path.GetFileName(uri.OriginalString));
                    }, null, -1, 3, true);
                }
            };
            
            // Console version, used until the dialog thread replaces it; e.g. 512 of 2048 bytes
            // prints 25%.
            Action<string, int, int, long, long> showProgress = (file, index, count, actualBytes, totalBytes) =>
            {
                Console.WriteLine("{0}/{1}: {2} - {3}%", index, count, file, actualBytes / (float)totalBytes * 100);
            };

            Func<bool> initializationComplete = () =>
            {
                return false;
            };

            Action finish = () => {};
            
            // The dialog runs on its own STA thread with its own dispatcher loop, which WPF
            // windows require, while the download runs on the calling thread. Because the
            // delegates below are captured locals, the calling thread sees the versions this
            // thread assigns to showProgress, finish and initializationComplete.
            var t = new Thread(() =>
            {
                var wnd = new DialogSetup();
                var command = new CommandViewModel("Cancel", () => { cancel = true; }, null);
                var vm = new ClickOnceUtility.ViewModel.DialogSetupViewModel(
                    string.Format("Downloading Package '{0}'", packageName),
                    string.Format("Downloading Package '{0}'", packageName), 
                    "This process may take several minutes. During the installation you can perform other tasks with the computer.", 
                    new[] { command },
                    new ClickOnceUtility.ViewModel.NameFromViewModel()
                    {
                        Name = packageName,
                        From = uri.GetDisplayName()
                    },
                    new ClickOnceUtility.ViewModel.ProgressViewModel());
                wnd.DataContext = vm;
                // Throws OperationCanceledException once Cancel has been pressed, which stops the
                // download at its next progress report. Updates are posted to the window's
                // dispatcher because this is called from the downloading thread. Integer division
                // rounds down, e.g. 5,500,000 bytes shows as 5 MB.
                showProgress = (file, index, count, actualBytes, totalBytes) =>
                {
                    if (cancel)
                        throw new OperationCanceledException();
                    wnd.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        vm.Progress.Text = $"Downloading: {actualBytes/1024/1024} MB of {totalBytes/1024/1024} MB";
                        vm.Progress.Value = (float)actualBytes / totalBytes * 100;
                    }));
                };

                // Runs on the dialog thread, where CurrentDispatcher is the window's dispatcher,
                // so Dispatcher.Run returns and the thread ends.
                finish = () => wnd.Dispatcher.BeginInvoke((Action)(() =>
                {
                    wnd.Close();
                    Dispatcher.CurrentDispatcher.InvokeShutdown();
                }));

                wnd.Show();
                // Set only after showProgress and finish have been replaced, so the download never
                // starts with the console versions.
                initializationComplete = () => true;
                Dispatcher.Run();
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            while (!initializationComplete())
            {
                Thread.Sleep(100);
            }
            

            var moveFiles = Enumerable.Empty<string>();
            try
            {
                moveFiles = Program.DownloadFilesFromApplicationManifestOrPackageFile(uri, temp_dir, null,
                    new[] {packageName}, false, null, downloadFile, showProgress, false);
            }
            finally
            {
                // Runs in finally, so the dialog thread shuts down even when the download fails or
                // is cancelled; in those cases no files are moved.
                finish();
            }
            

            // The trailing separator makes Replace remove one folder level, e.g.
            // C:\app\_temp_Core##\bin\a.dll becomes C:\app\bin\a.dll.
            tempFolderName += Path.DirectorySeparatorChar;

            var files = moveFiles.Select(f => new
            {
                TempFile = f,
                TargetFile = f.Replace(tempFolderName, "")
            }).ToList();

            // The whole package is rejected, before anything is deleted or moved, if a path leaves
            // the temp folder or its target leaves targetDir.
            var invalidFile = files.FirstOrDefault(f =>
                !IsInsideDirectory(f.TempFile, temp_dir) || !IsInsideDirectory(f.TargetFile, targetDir));
            if (invalidFile != null)
            {
                throw new InvalidDataException(string.Format("Package '{0}' contains an invalid file path: {1}",
                    packageName, invalidFile.TargetFile));
            }
            
            // Remove all files that should be overwritten.
            Program.RemovePathesSafely(
                files.Select(f => f.TargetFile).Where(f => File.Exists(f)).ToList(),true);
            
            // File.Move does not create folders, so each missing target folder is created first.
            foreach (var file in files)
            {
                if(!Directory.Exists(Path.GetDirectoryName(file.TargetFile)))
                    Directory.CreateDirectory(Path.GetDirectoryName(file.TargetFile));
                File.Move(file.TempFile, file.TargetFile);
            }

            // The temp folder, including the partial-download cache files, is removed only after
            // every move has succeeded.
            Program.RemovePathesSafely(new[] {temp_dir}, false);
        }

        /// <summary>
        /// The trailing separator keeps a path such as C:\target2\a.dll from counting as inside
        /// C:\target; the comparison ignores case.
        /// </summary>
        private static bool IsInsideDirectory(string path, string directory)
        {
            var fullDirectory = Path.GetFullPath(directory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(fullDirectory, StringComparison.OrdinalIgnoreCase);
        }
    }
}
