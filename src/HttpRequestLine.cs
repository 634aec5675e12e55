/*
 * Holds the three parts of an HTTP request line and parses them from a string. TryParse splits at
 * the first two spaces. For example, "GET /index.html HTTP/1.1" gives Get, "/index.html" and
 * "HTTP/1.1". It fails only when fewer than two spaces exist.
 */
using System;
using System.Net;

namespace Pushphone
{
	public struct HttpRequestLine
	{
		public HttpRequestLine(HttpRequestMethod method, string uri, string httpVersion)
			: this()
		{
			Method = method;
			Uri = uri;
			HttpVersion = httpVersion;
		}

		public HttpRequestMethod Method { get; private set; }
		public string Uri { get; private set; }
		public string HttpVersion { get; private set; }

		public static bool TryParse(string requestLine, out HttpRequestLine result)
		{
			HttpRequestMethod method;

			int startIndex;
			int endIndex = requestLine.IndexOf(' ');
			if (endIndex == -1)
			{
				result = new HttpRequestLine();
				return false;
			}
			// Method names are matched case-sensitively; an unrecognised one yields Unknown
			// instead of failing the parse.
			switch (requestLine.Substring(0, endIndex))
			{
				case "GET":
					method = HttpRequestMethod.Get;
					break;

				case "POST":
					method = HttpRequestMethod.Post;
					break;

				case "PUT":
					method = HttpRequestMethod.Put;
					break;

				case "DELETE":
					method = HttpRequestMethod.Delete;
					break;

				case "TRACE":
					method = HttpRequestMethod.Trace;
					break;

				case "OPTIONS":
					method = HttpRequestMethod.Options;
					break;

				case "CONNECT":
					method = HttpRequestMethod.Connect;
					break;

				case "PATCH":
					method = HttpRequestMethod.Patch;
					break;

				default:
					method = HttpRequestMethod.Unknown;
					break;
			}
			startIndex = endIndex + 1;
			endIndex = requestLine.IndexOf(' ', startIndex);
			if (endIndex == -1)
			{
				result = new HttpRequestLine();
				return false;
			}
			// Everything after the second space becomes the version, so any further spaces end up
			// inside it.
			result = new HttpRequestLine(method, requestLine.Substring(startIndex, endIndex - startIndex), requestLine.Substring(endIndex + 1));
			return true;
		}
	}
}
