using System;
using System.IO;

namespace Lordalia.Helper
{
    /// <summary>
    /// Hands every call to the wrapped stream, but leaves it open when the wrapper is closed or
    /// disposed (Stream's own Dispose does nothing more), so a reader or writer on it does not
    /// close the stream its caller goes on using.
    /// </summary>
    public class NonClosingStreamWrapper : Stream
    {
        private readonly Stream _stream;

        public NonClosingStreamWrapper(Stream stream)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        public override bool CanRead => _stream.CanRead;
        public override bool CanSeek => _stream.CanSeek;
        public override bool CanWrite => _stream.CanWrite;
        public override long Length => _stream.Length;

        public override long Position
        {
            get => _stream.Position;
            set => _stream.Position = value;
        }

        public override void Flush() => _stream.Flush();
        public override int Read(byte[] buffer, int offset, int count) => _stream.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => _stream.Seek(offset, origin);
        public override void SetLength(long value) => _stream.SetLength(value);
        public override void Write(byte[] buffer, int offset, int count) => _stream.Write(buffer, offset, count);
    }
}
