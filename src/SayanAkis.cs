/*
 * A write-only pass-through stream that forwards each write to the wrapped stream and adds the
 * byte count to Yazilan. All read, seek and length members throw NotSupportedException, so it
 * works only as a sequential output target.
 */
using System;
using System.IO;

namespace Zaldatix.Guncelleyici
{
    // Alttaki akışa yazılan baytları sayar.
    internal sealed class SayanAkis : Stream
    {
        private readonly Stream ic;
        /// <summary>
        /// A public running total, updated only after the inner Write returns, so a write that
        /// throws is not counted.
        /// </summary>
        public long Yazilan;
        /// <summary>
        /// Dispose is not overridden, so disposing this wrapper leaves the inner stream open.
        /// </summary>
        public SayanAkis(Stream ic) { this.ic = ic; }
        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { ic.Flush(); }
        public override int Read(byte[] b, int o, int n) { throw new NotSupportedException(); }
        public override long Seek(long o, SeekOrigin k) { throw new NotSupportedException(); }
        public override void SetLength(long v) { throw new NotSupportedException(); }
        /// <summary>
        /// Adds n, the requested count, because the inner Write either takes all n bytes or throws.
        /// </summary>
        public override void Write(byte[] b, int o, int n) { ic.Write(b, o, n); Yazilan += n; }
    }
}
