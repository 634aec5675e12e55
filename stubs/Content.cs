// A stand-in for Android's API: URIs, the content resolver over phone.db, content values and cursors.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Android.Database;
using Android.StandIn;
using Microsoft.Data.Sqlite;
using Uri = Android.Net.Uri;

namespace Android.Net
{
	public sealed class Uri : Java.Lang.Object
	{
		readonly string _text;

		Uri(string text)
		{
			_text = text;
		}

		public static Uri Parse(string uriString)
		{
			return new Uri(uriString);
		}

		public static Uri WithAppendedPath(Uri baseUri, string pathSegment)
		{
			return new Uri(baseUri._text.TrimEnd('/') + "/" + pathSegment);
		}

		/// <summary>
		/// Escapes ! ' ( ) and * too, which Android's Uri.encode leaves as they are.
		/// </summary>
		public static string Encode(string s)
		{
			return s == null ? null : System.Uri.EscapeDataString(s);
		}

		public Builder BuildUpon()
		{
			return new Builder(_text);
		}

		internal string Scheme
		{
			get { return _text.Substring(0, Math.Max(0, _text.IndexOf(':'))); }
		}

		/// <summary>The authority and the path segments, decoded.</summary>
		internal string[] Parts
		{
			get
			{
				string text = _text.Split('?', '#')[0];
				return text.Substring(text.IndexOf("://") + 3).Split('/', StringSplitOptions.RemoveEmptyEntries).Select(System.Uri.UnescapeDataString).ToArray();
			}
		}

		internal string GetQueryParameter(string key)
		{
			int index = _text.IndexOf('?');
			return index < 0 ? null : _text.Substring(index + 1).Split('&').Select(p => p.Split('=', 2)).Where(p => System.Uri.UnescapeDataString(p[0]) == key).Select(p => System.Uri.UnescapeDataString(p.Length > 1 ? p[1] : "")).FirstOrDefault();
		}

		public override string ToString()
		{
			return _text;
		}

		public sealed class Builder
		{
			string _text;

			internal Builder(string text)
			{
				_text = text;
			}

			public Builder AppendQueryParameter(string key, string value)
			{
				_text += (_text.Contains('?') ? "&" : "?") + Encode(key) + "=" + Encode(value);
				return this;
			}

			public Uri Build()
			{
				return new Uri(_text);
			}
		}
	}
}

namespace Android.Content
{
	public sealed class ContentResolver : Java.Lang.Object
	{
		/// <summary>Android's URIs (a last segment is '#' for an id or '*' for any text) and the tables or views of phone.db.</summary>
		static readonly Dictionary<string, (string Table, string Condition, string SortOrder)> _sources = new Dictionary<string, (string, string, string)>
		{
			["com.android.contacts/contacts/#"] = ("contacts", "_id = @arg", null),
			["com.android.contacts/contacts/lookup/*"] = ("contacts", "lookup = @arg", null),
			["com.android.contacts/data/phones"] = ("phones", null, null),
			["com.android.contacts/phone_lookup/*"] = ("phone_lookup", "number = @arg OR normalized_number = @arg", null),
			["sms"] = ("sms", null, "date DESC"),
			["mms-sms/canonical-addresses"] = ("canonical_addresses", null, null),
			["mms-sms/conversations"] = ("threads", null, "date DESC"),
			["mms-sms/search"] = ("sms", "instr(lower(body), lower(@arg)) > 0", "date DESC"),
			["media/external/images/media"] = ("images", null, null),
		};

		internal ContentResolver(Context context)
		{
		}

		static (string Table, string Condition, string SortOrder) Source(Uri uri, out string argument)
		{
			string[] parts = uri.Parts;
			string last = parts.LastOrDefault() ?? "";
			string parent = string.Join("/", parts.SkipLast(1)) + "/";
			argument = uri.GetQueryParameter("pattern") ?? last;
			if (uri.Scheme == "content" && (_sources.TryGetValue(string.Join("/", parts), out var source)
				|| last.Length > 0 && last.All(char.IsAsciiDigit) && _sources.TryGetValue(parent + "#", out source) || _sources.TryGetValue(parent + "*", out source)))
				return source;
			throw new ArgumentException("Unknown URL " + uri);
		}

		public ICursor Query(Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
		{
			var source = Source(uri, out string argument);
			string order = string.IsNullOrWhiteSpace(sortOrder) ? source.SortOrder : sortOrder;
			int index = 0;
			var conditions = new[] { source.Condition, selection == null ? null : Regex.Replace(selection, "'[^']*'|\"[^\"]*\"|\\?", m => m.Value == "?" ? "@p" + index++ : m.Value) }.Where(c => !string.IsNullOrWhiteSpace(c)).ToArray();
			using (var connection = PhoneDatabase.Open())
			using (var command = connection.CreateCommand())
			{
				command.CommandText = "SELECT " + (projection == null ? "*" : string.Join(", ", projection)) + " FROM " + source.Table
					+ (conditions.Length == 0 ? "" : " WHERE (" + string.Join(") AND (", conditions) + ")")
					+ (order == null ? "" : " ORDER BY " + order);
				command.Parameters.AddWithValue("@arg", argument);
				for (int i = 0; i < (selectionArgs?.Length ?? 0); i++)
					command.Parameters.AddWithValue("@p" + i, selectionArgs[i] ?? (object)DBNull.Value);
				using (var reader = command.ExecuteReader())
					return new Cursor(reader);
			}
		}

		public Uri Insert(Uri url, ContentValues values)
		{
			var row = new Dictionary<string, object>(values._values);
			string path = string.Join("/", url.Parts);
			row["type"] = path == "sms/inbox" ? 1 : path == "sms/sent" ? 2 : throw new ArgumentException("Unknown URL " + url);
			using (var connection = PhoneDatabase.Open())
			using (var command = connection.CreateCommand())
			{
				command.CommandText = "INSERT INTO sms (" + string.Join(", ", row.Keys) + ") VALUES (" + string.Join(", ", row.Keys.Select(k => "@" + k)) + ") RETURNING _id";
				foreach (var pair in row)
					command.Parameters.AddWithValue("@" + pair.Key, pair.Value ?? DBNull.Value);
				return Uri.Parse("content://sms/" + Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture));
			}
		}

		/// <summary>file:// URIs and the default sounds (content://settings/system/ringtone, notification_sound); null when the file is missing.</summary>
		public Stream OpenInputStream(Uri uri)
		{
			string[] parts = uri.Parts;
			string path;
			if (uri.Scheme == "file")
				path = new System.Uri(uri.ToString()).LocalPath;
			else if (uri.Scheme == "content" && parts is ["settings", "system", "ringtone" or "notification_sound"])
				path = Path.Combine(Device.Folder, parts[2]);
			else
				throw new Java.IO.FileNotFoundException("No content provider: " + uri);
			// A missing file gives null here, whereas Android throws FileNotFoundException.
			return File.Exists(path) ? File.OpenRead(path) : null;
		}
	}

	public sealed class ContentValues : Java.Lang.Object
	{
		internal readonly Dictionary<string, object> _values = new Dictionary<string, object>();

		public void Put(string key, string value)
		{
			_values[key] = value;
		}
	}
}

namespace Android.Database
{
	public interface ICursor : IDisposable
	{
		bool MoveToFirst();
		bool MoveToNext();
		int GetColumnIndex(string columnName);
		string GetString(int columnIndex);
		int GetInt(int columnIndex);
		long GetLong(int columnIndex);
		void Close();
	}

	/// <summary>A query's rows, read into memory.</summary>
	sealed class Cursor : Java.Lang.Object, ICursor
	{
		readonly string[] _columns;
		readonly List<object[]> _rows = new List<object[]>();
		int _position = -1;

		internal Cursor(SqliteDataReader reader)
		{
			_columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
			while (reader.Read())
			{
				var row = new object[_columns.Length];
				reader.GetValues(row);
				_rows.Add(row);
			}
		}

		public bool MoveToFirst()
		{
			_position = 0;
			return _rows.Count > 0;
		}

		public bool MoveToNext()
		{
			_position = Math.Min(_position + 1, _rows.Count);
			return _position < _rows.Count;
		}

		public int GetColumnIndex(string columnName)
		{
			return Array.FindIndex(_columns, c => string.Equals(c, columnName, StringComparison.OrdinalIgnoreCase));
		}

		public string GetString(int columnIndex)
		{
			object value = _rows[_position][columnIndex];
			return value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		public int GetInt(int columnIndex)
		{
			return (int)GetLong(columnIndex);
		}

		public long GetLong(int columnIndex)
		{
			object value = _rows[_position][columnIndex];
			return value is DBNull ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
		}

		public void Close()
		{
		}
	}
}
