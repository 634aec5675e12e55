/*
 * Exposes an HTTP request body as a read-only-by-length stream over the request's connection.
 * Reads first drain bytes already held in the request's shared _buffer between _bufferPosition and
 * _bufferLength. Only then do they refill that buffer from the network stream. Every read is
 * capped at ContentLength, so bytes past the body stay in the buffer. ParseContentLength must run
 * before reading. Writes and flushes pass straight to the network stream.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Pushphone
{
	internal class HttpRequestBodyStream: Stream
	{
		HttpRequest _request;

		/// <summary>
		/// Set by ParseContentLength and returned by Length; it is zero until that runs, so reads
		/// before it return 0 bytes.
		/// </summary>
		public long ContentLength;
		long _position;

		internal HttpRequestBodyStream(HttpRequest request)
		{
			_request = request;
		}

		/// <summary>
		/// A missing Content-Length header means an empty body. A value that isn't a non-negative
		/// integer in invariant format throws instead of returning.
		/// </summary>
		internal void ParseContentLength()
		{
			string contentLengthString;
			if (_request._headerFields.TryGetValue("Content-Length", out contentLengthString))
			{
				if (!Int64.TryParse(contentLengthString, NumberStyles.Integer, CultureInfo.InvariantCulture, out ContentLength) ||
					ContentLength < 0L)
					throw new Exception("Illegal content-length");
			}
			else
				ContentLength = 0L;
		}

		public override bool CanRead
		{
			get { return _request._networkStream.CanRead; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override bool CanWrite
		{
			get { return _request._networkStream.CanWrite; }
		}

		public override long Length
		{
			get { return ContentLength; }
		}

		public override long Position
		{
			get { return _position; }
			// Position only counts body bytes consumed; the stream can't seek, so setting it is
			// refused.
			set { throw new NotSupportedException(); }
		}

		public override void Flush()
		{
			_request._networkStream.Flush();
		}

		public override async Task FlushAsync(CancellationToken cancellationToken)
		{
			await _request._networkStream.FlushAsync(cancellationToken);
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// Clamps the request to what is left of the body: with ContentLength 100, _position 40
			// and count 4096, count becomes 60.
			count = (int)Math.Min(count, ContentLength - _position);

			// Bytes already in the request's buffer are served first, and only up to what remains
			// there, so one call never mixes buffered and freshly read data.
			if (_request._bufferPosition < _request._bufferLength)
			{
				Array.Copy(_request._buffer, _request._bufferPosition, buffer, offset, count = Math.Min(count, _request._bufferLength - _request._bufferPosition));
				_position += count;
				_request._bufferPosition += count;
				return count;
			}

			// Reached only with an empty buffer; a zero count here means the body is fully
			// consumed, so the network isn't touched.
			if (count == 0)
				return 0;

			_request._bufferPosition = 0;

			// Refills the whole shared buffer rather than just the body remainder, so bytes past
			// the body stay after _bufferPosition. Zero bytes read means the peer ended the
			// stream.
			if ((_request._bufferLength = _request._networkStream.Read(_request._buffer, 0, _request._buffer.Length)) == 0)
				return 0;

			Array.Copy(_request._buffer, 0, buffer, offset, count = Math.Min(count, _request._bufferLength));
			_position += count;
			_request._bufferPosition += count;

			return count;
		}

		/// <summary>
		/// Same steps as Read, with the network read awaited and cancellable.
		/// </summary>
		public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			count = (int)Math.Min(count, ContentLength - _position);

			if (_request._bufferPosition < _request._bufferLength)
			{
				Array.Copy(_request._buffer, _request._bufferPosition, buffer, offset, count = Math.Min(count, _request._bufferLength - _request._bufferPosition));
				_position += count;
				_request._bufferPosition += count;
				return count;
			}

			if (count == 0)
				return 0;

			_request._bufferPosition = 0;

			if ((_request._bufferLength = await _request._networkStream.ReadAsync(_request._buffer, 0, _request._buffer.Length, cancellationToken)) == 0)
				return 0;

			Array.Copy(_request._buffer, 0, buffer, offset, count = Math.Min(count, _request._bufferLength));
			_position += count;
			_request._bufferPosition += count;

			return count;
		}

		public async Task ReadToEndAsync()
		{
			await ReadToEndAsync(CancellationToken.None);
		}

		/// <summary>
		/// Consumes and discards the rest of the body without copying it, leaving _bufferPosition
		/// at the first byte after the body. It stops early if the network stream ends.
		/// </summary>
		public async Task ReadToEndAsync(CancellationToken cancellationToken)
		{
			// Optimization.
			if (_request._bufferPosition < _request._bufferLength)
			{
				int count;
				// Skips only the buffered bytes that belong to the body: with ContentLength 100,
				// _position 90 and 30 buffered bytes, 10 are taken and 20 remain for later use.
				_position += count = (int)Math.Min(_request._bufferLength - _request._bufferPosition, ContentLength - _position);
				_request._bufferPosition += count;
			}

			if (_position < ContentLength)
			{
				do
				{
					_request._bufferPosition = 0;

					if ((_request._bufferLength = await _request._networkStream.ReadAsync(_request._buffer, 0, _request._buffer.Length, cancellationToken)) == 0)
						return;

					int count;
					_position += count = (int)Math.Min(ContentLength - _position, _request._bufferLength);
					_request._bufferPosition += count;
				}
				while (_position < ContentLength);
			}
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			_request._networkStream.Write(buffer, offset, count);
		}

		public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			await _request._networkStream.WriteAsync(buffer, offset, count, cancellationToken);
		}
	}
}
