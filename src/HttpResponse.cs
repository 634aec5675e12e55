using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Pushphone
{
	abstract class HttpResponse
	{
		static Dictionary<int, string> _reasonPhrases = new Dictionary<int, string>
		{
			{ 200, "OK" }, { 303, "See Other" }, { 304, "Not Modified" }, { 400, "Bad Request" }, { 403, "Forbidden" },
			{ 404, "Not Found" }, { 405, "Method Not Allowed" }, { 409, "Conflict" }, { 500, "Internal Server Error" }
		};

		int _statusCode;

		protected HttpResponse(HttpRequest request, int statusCode)
		{
			Request = request;
			_statusCode = statusCode;
			HeaderFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		}

		public HttpRequest Request { get; private set; }

		public Dictionary<string, string> HeaderFields { get; private set; }

		/// <summary>
		/// A body without Content-Length ends with the connection, so the request is told to close
		/// it afterwards (304 has no body).
		/// </summary>
		protected async Task WriteHeadersAsync()
		{
			if (_statusCode != 304 && !HeaderFields.ContainsKey("Content-Length"))
			{
				Request._closesConnection = true;
				HeaderFields["Connection"] = "close";
			}
			string reasonPhrase;
			_reasonPhrases.TryGetValue(_statusCode, out reasonPhrase);
			var builder = new StringBuilder("HTTP/1.1 ").Append(_statusCode.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(reasonPhrase).Append("\r\n");
			foreach (var headerField in HeaderFields)
				builder.Append(headerField.Key).Append(": ").Append(headerField.Value).Append("\r\n");
			var bytes = Encoding.UTF8.GetBytes(builder.Append("\r\n").ToString());
			await Request._networkStream.WriteAsync(bytes, 0, bytes.Length);
		}

		public abstract Task WriteAsync();
	}

	class EmptyResponse : HttpResponse
	{
		public EmptyResponse(HttpRequest request, int statusCode)
			: base(request, statusCode)
		{
			HeaderFields.Add("Content-Length", "0");
		}

		public override async Task WriteAsync()
		{
			await WriteHeadersAsync();
		}
	}

	class StreamResponse : HttpResponse
	{
		Stream _stream;

		public StreamResponse(HttpRequest request, Stream stream, string contentType)
			: base(request, 200)
		{
			_stream = stream;
			HeaderFields.Add("Content-Type", contentType);
			HeaderFields.Add("Content-Length", stream.Length.ToString(CultureInfo.InvariantCulture));
		}

		public override async Task WriteAsync()
		{
			await WriteHeadersAsync();
			await _stream.CopyToAsync(Request._networkStream);
		}
	}
}
