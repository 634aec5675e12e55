using System;
using Android.Database;

namespace Pushphone
{
	public static class Extensions
	{
		public static string FirstLetterCapitalized(this string value)
		{
			return string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value.Substring(1);
		}

		public static string PascalCaseToCamelCase(this string value)
		{
			return string.IsNullOrEmpty(value) ? value : char.ToLowerInvariant(value[0]) + value.Substring(1);
		}

		public static string GetContentTypeFromExtension(string extension)
		{
			return extension?.ToLowerInvariant() switch
			{
				"html" or "htm" => "text/html",
				"css" => "text/css",
				"js" => "text/javascript",
				"json" => "application/json",
				"txt" => "text/plain",
				"png" => "image/png",
				"jpg" or "jpeg" => "image/jpeg",
				"gif" => "image/gif",
				"svg" => "image/svg+xml",
				"ico" => "image/x-icon",
				"mp3" => "audio/mpeg",
				"mp4" => "video/mp4",
				"wav" => "audio/wav",
				"ogg" => "audio/ogg",
				"pdf" => "application/pdf",
				"zip" => "application/zip",
				"woff" => "font/woff",
				"woff2" => "font/woff2",
				_ => "application/octet-stream",
			};
		}

		/// <summary>
		/// Reads a column of milliseconds since the Unix epoch (a null column gives the epoch).
		/// </summary>
		public static DateTime GetDate(this ICursor cursor, int columnIndex)
		{
			return Serialization._unixEpoch.AddMilliseconds(cursor.GetLong(columnIndex));
		}
	}
}
