/*
 * Exception type carrying only a message, with nothing added.
 */
using System;

namespace Pushphone
{
	class HttpRequestException : Exception
	{
		public HttpRequestException(string message)
			: base(message)
		{
		}
	}
}
