/*
 * Gives each test instance its own empty folder under the system temp path, writes text files into
 * it by relative path, and deletes the whole tree on dispose.
 */
using System;
using System.IO;

namespace ClickOnceUtility.Tests
{
    /// <summary>
    /// A new folder for each test, removed after it.
    /// </summary>
    public abstract class TestFolder : IDisposable
    {
        /// <summary>
        /// A fresh GUID without hyphens keeps parallel tests from sharing a folder.
        /// </summary>
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "ClickOnceUtility.Tests", Guid.NewGuid().ToString("N"));

        protected string Write(string relativePath, string content)
        {
            var path = Path.Combine(Dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        public virtual void Dispose()
        {
            // Checked first because Write may never have run, leaving no folder.
            if (Directory.Exists(Dir))
            {
                Directory.Delete(Dir, true);
            }
        }
    }
}
