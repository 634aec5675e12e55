using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Pushphone
{
	public enum HttpRequestMethod
	{
		Get, Post, Put, Delete, Trace, Options, Connect, Patch, Unknown
	}

	public enum WebSocketFrameType
	{
		Continuation = 0, Text = 1, Binary = 2, Close = 8, Ping = 9, Pong = 10
	}

	/// <summary>
	/// Serves one connection: HTTP requests one after another, or a WebSocket after an upgrade.
	/// </summary>
	abstract class HttpRequest
	{
		internal TcpClient _tcpClient;
		internal NetworkStream _networkStream;
		internal byte[] _buffer = new byte[4096];
		internal int _bufferPosition, _bufferLength;
		internal Dictionary<string, string> _headerFields;
		internal bool _closesConnection;
		CancellationToken _cancellationToken;
		SemaphoreSlim _sendSemaphore = new SemaphoreSlim(1);

		protected HttpListener HttpListener { get; private set; }

		internal async Task ServeAsync(HttpListener httpListener, TcpClient tcpClient, CancellationToken cancellationToken)
		{
			HttpListener = httpListener;
			_tcpClient = tcpClient;
			_networkStream = tcpClient.GetStream();
			_cancellationToken = cancellationToken;
			while (true)
			{
				string line;
				// Empty lines before a request line are allowed (RFC 7230, 3.5).
				do
					line = await ReadLineAsync();
				while (line == "");
				HttpRequestLine requestLine;
				if (line == null)
					return;
				if (!HttpRequestLine.TryParse(line, out requestLine))
					throw new HttpRequestException("Malformed request line");
				_headerFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				while ((line = await ReadLineAsync()) != "")
				{
					int colonIndex;
					if (line == null || (colonIndex = line.IndexOf(':')) <= 0)
						throw new HttpRequestException("Malformed header field");
					string name = line.Substring(0, colonIndex), value = line.Substring(colonIndex + 1).Trim(), previousValue;
					_headerFields[name] = _headerFields.TryGetValue(name, out previousValue) ? previousValue + ", " + value : value;
				}
				var body = new HttpRequestBodyStream(this);
				body.ParseContentLength();
				string upgrade, key, protocols;
				if (_headerFields.TryGetValue("Upgrade", out upgrade) && upgrade.Equals("websocket", StringComparison.OrdinalIgnoreCase) &&
					_headerFields.TryGetValue("Sec-WebSocket-Key", out key))
				{
					_headerFields.TryGetValue("Sec-WebSocket-Protocol", out protocols);
					string protocol = ShouldAcceptWebSocketUpgrade((protocols ?? "").Split(',').Select(p => p.Trim()).Where(p => p.Length != 0));
					if (protocol == null)
					{
						await new EmptyResponse(this, 400).WriteAsync();
						return;
					}
					string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
					var response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept +
						"\r\nSec-WebSocket-Protocol: " + protocol + "\r\n\r\n");
					await _networkStream.WriteAsync(response, 0, response.Length);
					await UpgradeToWebSocketAsync(protocol);
					return;
				}
				_closesConnection = false;
				if (!await ProcessAsync(requestLine, _headerFields, body, _cancellationToken) || _closesConnection)
					return;
				await body.ReadToEndAsync(_cancellationToken);
			}
		}

		/// <summary>
		/// Returns the next line of the header without its line end, or null at the end of the
		/// connection; the buffer grows when a line doesn't fit.
		/// </summary>
		async Task<string> ReadLineAsync()
		{
			while (true)
			{
				int index = Array.IndexOf(_buffer, (byte)'\n', _bufferPosition, _bufferLength - _bufferPosition);
				if (index != -1)
				{
					int end = _bufferPosition < index && _buffer[index - 1] == '\r' ? index - 1 : index;
					string line = Encoding.UTF8.GetString(_buffer, _bufferPosition, end - _bufferPosition);
					_bufferPosition = index + 1;
					return line;
				}
				if (0 < _bufferPosition)
				{
					Array.Copy(_buffer, _bufferPosition, _buffer, 0, _bufferLength -= _bufferPosition);
					_bufferPosition = 0;
				}
				else if (_bufferLength == _buffer.Length)
					Array.Resize(ref _buffer, _buffer.Length * 2);
				int count = await _networkStream.ReadAsync(_buffer, _bufferLength, _buffer.Length - _bufferLength, _cancellationToken);
				if (count == 0)
					return null;
				_bufferLength += count;
			}
		}

		protected abstract Task<bool> ProcessAsync(HttpRequestLine requestLine, IReadOnlyDictionary<string, string> headerFields, HttpRequestBodyStream stream, CancellationToken cancellationToken);

		/// <summary>
		/// Returns the chosen sub-protocol, or null to refuse the upgrade.
		/// </summary>
		protected virtual string ShouldAcceptWebSocketUpgrade(IEnumerable<string> protocols)
		{
			return null;
		}

		/// <summary>
		/// previousLength is the length of the message's earlier frames; a refused frame closes
		/// the socket.
		/// </summary>
		protected virtual bool ShouldAcceptWebSocketFrame(bool isFinal, WebSocketFrameType frameType, int length, byte[] maskingKey, int previousLength)
		{
			return maskingKey != null;
		}

		/// <summary>
		/// Reads frames until a close frame, a refused frame or a malformed message, or until the
		/// connection fails or ends.
		/// </summary>
		protected virtual async Task UpgradeToWebSocketAsync(string protocol)
		{
			// The frames are read like a body with no length limit: the bytes left in the buffer
			// first, then the socket's.
			var frames = new HttpRequestBodyStream(this) { ContentLength = long.MaxValue };
			var header = new byte[8];
			var message = new MemoryStream();
			var messageType = WebSocketFrameType.Continuation;
			try
			{
				while (true)
				{
					await frames.ReadExactlyAsync(header, 0, 2, _cancellationToken);
					bool isFinal = (header[0] & 0x80) != 0, isMasked = (header[1] & 0x80) != 0;
					var frameType = (WebSocketFrameType)(header[0] & 0x0F);
					ulong length = (ulong)(header[1] & 0x7F);
					if (126 <= length)
					{
						int count = length == 126 ? 2 : 8;
						await frames.ReadExactlyAsync(header, 0, count, _cancellationToken);
						length = 0;
						for (int i = 0; i < count; i++)
							length = length << 8 | header[i];
						if (int.MaxValue < length)
							return;
					}
					byte[] maskingKey = null;
					if (isMasked)
						await frames.ReadExactlyAsync(maskingKey = new byte[4], 0, 4, _cancellationToken);
					bool isControl = ((int)frameType & 8) != 0;
					if (!ShouldAcceptWebSocketFrame(isFinal, frameType, (int)length, maskingKey, isControl ? 0 : (int)message.Length))
						return;
					var payload = new byte[length];
					await frames.ReadExactlyAsync(payload, 0, payload.Length, _cancellationToken);
					if (isMasked)
						for (int i = 0; i < payload.Length; i++)
							payload[i] ^= maskingKey[i & 3];
					switch (frameType)
					{
						case WebSocketFrameType.Close:
							await SendFrameAsync(WebSocketFrameType.Close, payload, payload.Length);
							return;

						case WebSocketFrameType.Ping:
							await SendFrameAsync(WebSocketFrameType.Pong, payload, payload.Length);
							break;

						case WebSocketFrameType.Pong:
							break;

						case WebSocketFrameType.Continuation:
						case WebSocketFrameType.Text:
						case WebSocketFrameType.Binary:
							// A continuation needs a message in progress and a new message needs none.
							if ((frameType == WebSocketFrameType.Continuation) == (messageType == WebSocketFrameType.Continuation))
								return;
							if (frameType != WebSocketFrameType.Continuation)
								messageType = frameType;
							message.Write(payload, 0, payload.Length);
							if (isFinal)
							{
								if (messageType == WebSocketFrameType.Binary)
								{
									object obj;
									try
									{
										obj = Serialization.Deserialize(new MemoryStream(message.GetBuffer(), 0, (int)message.Length));
									}
									catch (Exception)
									{
										return;
									}
									OnReceivedBinaryFromWebSocket(obj);
								}
								message = new MemoryStream();
								messageType = WebSocketFrameType.Continuation;
							}
							break;

						default:
							return;
					}
				}
			}
			catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is OperationCanceledException)
			{
			}
		}

		async Task SendFrameAsync(WebSocketFrameType frameType, byte[] payload, int length)
		{
			var header = new byte[10];
			int headerLength = 2;
			header[0] = (byte)(0x80 | (int)frameType);
			if (length < 126)
				header[1] = (byte)length;
			else
			{
				header[1] = (byte)(length < 0x10000 ? 126 : 127);
				headerLength = length < 0x10000 ? 4 : 10;
				for (int i = headerLength - 1, shift = 0; 2 <= i; i--, shift += 8)
					header[i] = (byte)((long)length >> shift);
			}
			await _sendSemaphore.WaitAsync();
			try
			{
				await _networkStream.WriteAsync(header, 0, headerLength);
				await _networkStream.WriteAsync(payload, 0, length);
			}
			finally
			{
				_sendSemaphore.Release();
			}
		}

		/// <summary>
		/// Sends the object as one binary message; sends from several tasks do not interleave.
		/// </summary>
		public async Task SendObjectToWebSocketAsync(object obj)
		{
			var memoryStream = new MemoryStream();
			Serialization.Serialize(memoryStream, obj);
			await SendFrameAsync(WebSocketFrameType.Binary, memoryStream.GetBuffer(), (int)memoryStream.Length);
		}

		protected virtual void OnReceivedBinaryFromWebSocket(object obj)
		{
		}

		protected internal virtual void AfterClose()
		{
		}
	}
}
