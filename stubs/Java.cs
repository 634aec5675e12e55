// A stand-in for Android's API: Java's files, streams, zip, URL coding and JSON, on .NET's.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;

namespace Java.IO
{
	/// <summary>A path of the real file system, normalized as Java does (no doubled or trailing '/').</summary>
	public class File : Java.Lang.Object
	{
		public File(string pathname)
		{
			while (pathname.Contains("//"))
				pathname = pathname.Replace("//", "/");
			Path = pathname.Length > 1 ? pathname.TrimEnd('/') : pathname;
		}

		public string Path { get; }
		public string AbsolutePath => System.IO.Path.GetFullPath(Path);
		public string Name => Path.Substring(Path.LastIndexOf('/') + 1);
		public string Parent => Path.LastIndexOf('/') is int i && (i < 0 || Path == "/") ? null : i == 0 ? "/" : Path.Substring(0, i);
		public bool IsDirectory => Directory.Exists(Path);
		public bool IsFile => System.IO.File.Exists(Path);

		public bool Exists() => IsFile || IsDirectory;
		public long Length() => IsFile ? new FileInfo(Path).Length : 0;

		public long LastModified() => Exists() ? new DateTimeOffset(Directory.GetLastWriteTimeUtc(Path)).ToUnixTimeMilliseconds() : 0;

		public bool Delete() => Try(() => (IsFile ? (Action<string>)System.IO.File.Delete : Directory.Delete)(Path));
		public bool RenameTo(File dest) => Try(() => (IsDirectory ? (Action<string, string>)Directory.Move : (a, b) => System.IO.File.Move(a, b, true))(Path, dest.Path));

		static bool Try(Action action)
		{
			try
			{
				action();
				return true;
			}
			catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
			{
				return false;
			}
		}

		/// <summary>The children, or null when this is not a folder or the app may not read it (it has no root: the owner's read right counts).</summary>
		public Task<File[]> ListFilesAsync() => Task.Run(() => IsDirectory && System.IO.File.GetUnixFileMode(Path).HasFlag(UnixFileMode.UserRead) ? Directory.EnumerateFileSystemEntries(Path).Select(p => new File(Path + "/" + System.IO.Path.GetFileName(p))).ToArray() : null);
	}

	public class InputStream : Java.Lang.Object
	{
		readonly Stream _stream;

		internal InputStream(Stream stream) => _stream = stream;

		/// <summary>The count read, or -1 at the end.</summary>
		public async Task<int> ReadAsync(byte[] b, int off, int len) => await _stream.ReadAsync(b, off, len) is int read && read == 0 && len > 0 ? -1 : read;

		public void Close() => _stream.Dispose();

		protected override void Dispose(bool disposing)
		{
			Close();
			base.Dispose(disposing);
		}
	}

	public class BufferedInputStream : InputStream
	{
		public BufferedInputStream(Stream @in, int size) : base(new BufferedStream(@in, size)) { }
	}
}

namespace Java.Util.Zip
{
	public class ZipEntry : Java.Lang.Object
	{
		public ZipEntry(string name) => Name = name;

		public string Name { get; }
	}

	/// <summary>Writes a zip archive to a stream that it leaves open; the stream need not seek.</summary>
	public class ZipOutputStream : Java.Lang.Object
	{
		ZipArchive _archive;
		Stream _entry;
		CompressionLevel _level = CompressionLevel.Optimal;

		public ZipOutputStream(Stream @out) => _archive = new ZipArchive(@out, ZipArchiveMode.Create, true);

		public void SetLevel(int level) => _level = level == 0 ? CompressionLevel.NoCompression : CompressionLevel.Optimal;

		public void PutNextEntry(ZipEntry e)
		{
			_entry?.Dispose();
			_entry = _archive.CreateEntry(e.Name, _level).Open();
		}

		public Task WriteAsync(byte[] buffer, int offset, int count) => (_entry ?? throw new Java.IO.IOException("no current ZIP entry")).WriteAsync(buffer, offset, count);

		public void Close()
		{
			_entry?.Dispose();
			_archive?.Dispose();
			(_entry, _archive) = (null, null);
		}

		protected override void Dispose(bool disposing)
		{
			Close();
			base.Dispose(disposing);
		}
	}
}

namespace Java.Net
{
	public sealed class URLEncoder : Java.Lang.Object
	{
		/// <summary>As Java: spaces as '+', only letters, digits and ".-*_" kept.</summary>
		public static string Encode(string s, string enc) => WebUtility.UrlEncode(s).Replace("!", "%21").Replace("(", "%28").Replace(")", "%29");
	}

	public sealed class URLDecoder : Java.Lang.Object
	{
		public static string Decode(string s, string enc) => WebUtility.UrlDecode(s);
	}
}

namespace Org.Json
{
	public class JSONArray : Java.Lang.Object
	{
		readonly string[] _values;

		public JSONArray(string json)
		{
			using (var document = JsonDocument.Parse(json))
				_values = document.RootElement.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText()).ToArray();
		}

		public int Length() => _values.Length;

		public Java.Lang.Object Get(int index) => Java.Lang.Object.Wrap(_values[index]);
	}
}
