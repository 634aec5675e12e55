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
			switch (extension?.ToLowerInvariant())
			{
				case "html":
				case "htm":
					return "text/html";
				case "css":
					return "text/css";
				case "js":
					return "text/javascript";
				case "json":
					return "application/json";
				case "txt":
					return "text/plain";
				case "png":
					return "image/png";
				case "jpg":
				case "jpeg":
					return "image/jpeg";
				case "gif":
					return "image/gif";
				case "svg":
					return "image/svg+xml";
				case "ico":
					return "image/x-icon";
				case "mp3":
					return "audio/mpeg";
				case "mp4":
					return "video/mp4";
				case "wav":
					return "audio/wav";
				case "ogg":
					return "audio/ogg";
				case "pdf":
					return "application/pdf";
				case "zip":
					return "application/zip";
				case "woff":
					return "font/woff";
				case "woff2":
					return "font/woff2";
				default:
					return "application/octet-stream";
			}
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
