using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Mono.Cecil;
using Xunit;

namespace ClickOnceUtility.Tests
{
    public class ProgramTests : TestFolder
    {
        private static string Sha1(byte[] content) => Convert.ToBase64String(SHA1.Create().ComputeHash(content));

        [Fact]
        public void PackageListsFilesAndWritesCheckFileForLargeFileOnly()
        {
            var one = Write("app/one.txt", "one");
            var two = Write("app/b/two.txt", "two!");
            var large = Path.Combine(Dir, "app", "b", "large.bin");
            using (var stream = File.Create(large))
            {
                stream.SetLength(33554432L + 10);
            }

            var package = Path.Combine(Dir, "app", "app.package");
            Assert.Equal(0, Program.Main(new[] { "package", package, one, two, large }));

            var sep = Path.DirectorySeparatorChar;
            Assert.Equal(new[]
            {
                "one.txt " + Sha1(Encoding.UTF8.GetBytes("one")) + " 3",
                $"b{sep}two.txt " + Sha1(Encoding.UTF8.GetBytes("two!")) + " 4",
                $"b{sep}large.bin " + Sha1(new byte[33554432L + 10]) + " 33554442",
            }, File.ReadAllLines(package));
            Assert.Equal(new[] { large + ".download" }, Directory.GetFiles(Dir, "*.download", SearchOption.AllDirectories));
            Assert.Equal(new[] { "33554432", "33554442", Sha1(new byte[33554432]), Sha1(new byte[10]) }, File.ReadAllLines(large + ".download"));
        }

        [Fact]
        public void SetupWritesRebrandedSignedCopy()
        {
            Directory.CreateDirectory(Dir);
            var output = Path.Combine(Dir, "setup.exe");
            Assert.Equal(0, Program.Main(new[] { "setup", "http://127.0.0.1:8080/app/", "2.3.4.5", "My App", "ACME", output }));

            using (var assembly = AssemblyDefinition.ReadAssembly(output))
            {
                string Argument(Type type, int index = 0) => assembly.CustomAttributes
                    .Single(a => a.AttributeType.FullName == type.FullName && (type != typeof(AssemblyMetadataAttribute) || (string)a.ConstructorArguments[0].Value == "URL"))
                    .ConstructorArguments[index].Value as string;

                Assert.Equal(new Version(2, 3, 4, 5), assembly.Name.Version);
                Assert.Equal("ACME", Argument(typeof(AssemblyCompanyAttribute)));
                Assert.Equal("My App", Argument(typeof(AssemblyProductAttribute)));
                Assert.Equal("2.3.4.5", Argument(typeof(AssemblyFileVersionAttribute)));
                Assert.Equal("http://127.0.0.1:8080/app/", Argument(typeof(AssemblyMetadataAttribute), 1));
                Assert.Equal($"Copyright © ACME {DateTime.Now.Year}", Argument(typeof(AssemblyCopyrightAttribute)));
                Assert.Equal(typeof(Program).Assembly.GetName().GetPublicKey(), assembly.Name.PublicKey);
                Assert.True(assembly.MainModule.Attributes.HasFlag(ModuleAttributes.StrongNameSigned));
            }
        }

        [Fact]
        public void UnknownCommandGivesUsage()
        {
            Assert.Equal(1, Program.Main(new[] { "unknown" }));
        }

        [Fact]
        public void RemovePathesSafelyRemovesFilesAndFoldersAndThrowsOnlyWhenAsked()
        {
            var file = Write("file.txt", "x");
            Write("tree/sub/file.txt", "y");
            // Not even root may remove a file of /proc.
            const string undeletable = "/proc/version";

            Program.RemovePathesSafely(new[] { undeletable, file, Path.Combine(Dir, "tree") }, false);
            Assert.Empty(Directory.GetFileSystemEntries(Dir));

            Assert.ThrowsAny<Exception>(() => Program.RemovePathesSafely(new[] { undeletable }, true));
        }
    }
}
