using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using ClickOnceUtility.UiHelper;
using Lordalia.Helper;
using Xunit;

namespace ClickOnceUtility.Tests
{
    public class DownloadTests : TestFolder
    {
        private readonly TestServer _server;

        public DownloadTests()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "server"));
            _server = new TestServer(Path.Combine(Dir, "server"));
        }

        public override void Dispose()
        {
            _server.Dispose();
            base.Dispose();
        }

        private void Publish(params string[] files)
        {
            PackageManager.MakePackageAndDownloadFiles(Path.Combine(Dir, "server", "app.package"),
                files.Select(f => Path.Combine(Dir, "server", f)));
        }

        /// <summary>
        /// Downloads the package as DownloadPackageContent does, short of its dialog and the move
        /// out of the temporary folder.
        /// </summary>
        private List<string> Download(string targetDir, List<long> progress = null)
        {
            Directory.CreateDirectory(targetDir);
            var lookup = PackageManager.LocalPackageLookup(targetDir, true);
            return Program.DownloadFilesFromApplicationManifestOrPackageFile(_server.Address, targetDir, null,
                new[] { "app" }, false, null, (fileUri, hash, onResponse, tmpProgress) =>
                {
                    if (!lookup(hash, onResponse) &&
                        !FileDownloadHelper.TryPartialDownload(Path.Combine(Dir, "cache", "tmp_" + hash), fileUri, onResponse,
                            (downloadedSize, fileSize) =>
                            {
                                tmpProgress(downloadedSize);
                                return false;
                            }))
                    {
                        HttpHelper.Get(fileUri, s =>
                        {
                            if (!onResponse(s))
                                throw new InvalidOperationException("Hash compare failed");
                        }, null, -1, 3, true);
                    }
                }, (file, index, count, actualBytes, totalBytes) => progress?.Add(actualBytes * 100 / totalBytes), false).ToList();
        }

        [Fact]
        public void DownloadWritesEveryFileAndThePackage()
        {
            Write("server/one.txt", "one");
            Write("server/b/two.txt", "two!");
            Publish("one.txt", "b/two.txt");
            var target = Path.Combine(Dir, "app", "1.0");
            var progress = new List<long>();

            var files = Download(target, progress);

            Assert.Equal(new[] { "one.txt", "b/two.txt", "app.package" }.Select(f => Path.Combine(target, f)), files);
            foreach (var file in new[] { "one.txt", "b/two.txt", "app.package" })
            {
                Assert.Equal(File.ReadAllText(Path.Combine(Dir, "server", file)), File.ReadAllText(Path.Combine(target, file)));
            }
            Assert.Equal(100, progress.Last());
        }

        [Fact]
        public void DownloadReusesFilesOfSiblingFolder()
        {
            Write("server/one.txt", "one");
            Write("server/b/two.txt", "two!");
            Publish("one.txt", "b/two.txt");
            Download(Path.Combine(Dir, "app", "1.0"));
            Write("server/b/two.txt", "two, changed");
            Publish("one.txt", "b/two.txt");
            while (_server.Requests.TryDequeue(out _))
            {
            }

            var target = Path.Combine(Dir, "app", "1.1");
            Download(target);

            Assert.Equal("one", File.ReadAllText(Path.Combine(target, "one.txt")));
            Assert.Equal("two, changed", File.ReadAllText(Path.Combine(target, "b", "two.txt")));
            Assert.DoesNotContain("/one.txt", _server.RequestedPaths);
            Assert.Contains("/b/two.txt", _server.RequestedPaths);
        }

        [Fact]
        public void PartialDownloadFetchesOnlyMissingAndBadBlocks()
        {
            var content = Enumerable.Range(0, 10 * 1024).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(Path.Combine(Dir, "server", "large.bin"), content);
            var fileUri = new Uri(_server.Address, "large.bin");
            var cache = Path.Combine(Dir, "cache", "tmp_ab", "cd=");
            Func<Stream, bool> onResponse = s => new BinaryReader(s).ReadBytes(content.Length + 1).SequenceEqual(content);

            Assert.False(FileDownloadHelper.TryPartialDownload(cache, fileUri, onResponse, (done, size) => false));

            using (var file = new MemoryStream(content))
            using (var checkFile = File.Create(Path.Combine(Dir, "server", "large.bin.download")))
            {
                FileDownloadHelper.GenerateCheckFile(file, checkFile, 1024);
            }
            var cached = content.Take(5 * 1024).ToArray();
            cached[4 * 1024] ^= 0xff;
            Directory.CreateDirectory(Path.GetDirectoryName(cache));
            File.WriteAllBytes(cache, cached);
            while (_server.Requests.TryDequeue(out _))
            {
            }

            Assert.True(FileDownloadHelper.TryPartialDownload(cache, fileUri, onResponse, (done, size) => false));
            Assert.Equal(Enumerable.Range(4, 6).Select(b => $"bytes={b * 1024}-{b * 1024 + 1023}"),
                _server.Requests.Where(r => r.Headers["Range"] != null).Select(r => r.Headers["Range"]));
            Assert.Equal(content, File.ReadAllBytes(cache));

            File.Delete(cache);
            Assert.Throws<OperationCanceledException>(() =>
                FileDownloadHelper.TryPartialDownload(cache, fileUri, onResponse, (done, size) => true));
            _server.IgnoreRange = true;
            Assert.False(FileDownloadHelper.TryPartialDownload(cache, fileUri, onResponse, (done, size) => false));
        }

        [Fact]
        public void DownloadErrors()
        {
            Assert.Empty(PackageManager.ReadPackage(new Uri(_server.Address, "missing.package")).Files);

            Write("server/broken.package", "one.txt hash\n");
            Assert.Throws<InvalidDataException>(() => PackageManager.ReadPackage(new Uri(_server.Address, "broken.package")));

            Write("server/one.txt", "one");
            Publish("one.txt");
            Write("server/one.txt", "changed");
            Assert.Throws<InvalidOperationException>(() => Download(Path.Combine(Dir, "app", "1.0")));
        }

        [Fact]
        public void HttpHelperSendsCredentialsAsHeaderAndFallsBackToDeployFile()
        {
            Write("server/setup.exe.deploy", "deployed");
            var address = new Uri($"http://user:secret@127.0.0.1:{_server.Address.Port}/setup.exe");
            string content = null;

            HttpHelper.Get(address, s => content = new StreamReader(s).ReadToEnd(), null, -1, 0, true);

            Assert.Equal("deployed", content);
            var request = _server.Requests.Last();
            Assert.Equal("/setup.exe.deploy", request.Url.AbsolutePath);
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:secret")), request.Headers["Authorization"]);
            Assert.DoesNotContain("secret", request.RawUrl + request.Url);
        }

        [Fact]
        public void CancelCommandRunsItsAction()
        {
            var cancel = false;
            new CommandViewModel("Cancel", () => { cancel = true; }, null).Command.Execute(null);
            Assert.True(cancel);
        }
    }
}
