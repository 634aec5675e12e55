using System;

namespace Pushphone
{
	/// <summary>
	/// Raised when a request lacks authorization.
	/// </summary>
	class NotAuthorizedException : Exception
	{
		public NotAuthorizedException(string message)
			: base(message)
		{ }
	}
}
