using System.IO;

namespace Melvedex.Express.runtime.io
{
	/// <summary>
	/// A stream that hands every call to the wrapped stream, which subclasses may replace.
	/// </summary>
	public class StreamWrapper : Stream
	{
		protected Stream stream;

		public StreamWrapper(Stream stream)
		{
			this.stream = stream;
		}

		public override bool CanRead { get { return stream.CanRead; } }
		public override bool CanSeek { get { return stream.CanSeek; } }
		public override bool CanWrite { get { return stream.CanWrite; } }

		/// <summary>
		/// A wrapped stream that cannot seek, such as a decompressor, has no length to tell: it
		/// reads as long.MaxValue, so readers that ask for it only size their buffers.
		/// </summary>
		public override long Length { get { return stream.CanSeek ? stream.Length : long.MaxValue; } }

		public override long Position
		{
			get { return stream.Position; }
			set { stream.Position = value; }
		}

		public override void Flush() { stream.Flush(); }
		public override int Read(byte[] buffer, int offset, int count) { return stream.Read(buffer, offset, count); }
		public override long Seek(long offset, SeekOrigin origin) { return stream.Seek(offset, origin); }
		public override void SetLength(long value) { stream.SetLength(value); }
		public override void Write(byte[] buffer, int offset, int count) { stream.Write(buffer, offset, count); }

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				stream.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
