using System.Text;
using System.Globalization;
using System.Threading.Tasks;

namespace Pushphone
{
	/// <summary>
	/// Plain text UTF-8 response with a known length.
	/// </summary>
	class StringResponse : HttpResponse
	{
		private byte[] _buffer;

		public StringResponse(HttpRequest request, int statusCode, string s)
			: base(request, statusCode)
		{
			_buffer = Encoding.UTF8.GetBytes(s);

			HeaderFields.Add("Content-Type", "text/plain; charset=utf-8");
			// Length is the UTF-8 byte count, not the character count, e.g. "é" is 2 bytes.
			HeaderFields.Add("Content-Length", _buffer.Length.ToString(CultureInfo.InvariantCulture));
		}

		public override async Task WriteAsync()
		{
			await WriteHeadersAsync();

			await Request._networkStream.WriteAsync(_buffer, 0, _buffer.Length);
		}
	}
}
