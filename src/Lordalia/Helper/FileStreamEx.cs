using System.IO;

namespace Lordalia.Helper
{
    /// <summary>
    /// A file stream that creates the file or replaces its content.
    /// </summary>
    public class FileStreamEx : FileStream
    {
        public FileStreamEx(string path)
            : base(path, FileMode.Create, FileAccess.Write, FileShare.Read)
        {
        }
    }
}
