// A stand-in for Android's API: phone.db, the SQLite database behind the stand-in's content providers.
using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Android.StandIn
{
	internal static class PhoneDatabase
	{
		static readonly string[] _imageExtensions = { ".jpg", ".jpeg", ".png", ".gif" };
		static string _path;

		/// <summary>Makes folder/phone.db from phone.sql when missing, and adds sdcard's image files to the images table, as the media scanner would.</summary>
		internal static void Prepare(string folder)
		{
			_path = Path.GetFullPath(Path.Combine(folder, "phone.db"));
			bool create = !File.Exists(_path);
			using (var connection = Open())
			using (var transaction = connection.BeginTransaction())
			using (var command = connection.CreateCommand())
			{
				if (create)
				{
					command.CommandText = File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(PhoneDatabase).Assembly.Location), "phone.sql"));
					command.ExecuteNonQuery();
				}
				string sdCard = Path.Combine(folder, "sdcard");
				command.CommandText = "INSERT INTO images (_data, date_modified) VALUES (@data, @dateModified) ON CONFLICT (_data) DO UPDATE SET date_modified = excluded.date_modified";
				foreach (string file in Directory.Exists(sdCard) ? Directory.EnumerateFiles(sdCard, "*", SearchOption.AllDirectories) : Enumerable.Empty<string>())
				{
					if (!_imageExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
						continue;
					command.Parameters.Clear();
					command.Parameters.AddWithValue("@data", Path.GetFullPath(file));
					command.Parameters.AddWithValue("@dateModified", new DateTimeOffset(File.GetLastWriteTimeUtc(file)).ToUnixTimeSeconds());
					command.ExecuteNonQuery();
				}
				transaction.Commit();
			}
		}

		/// <summary>A new open connection to phone.db (one per call, unpooled, so that each caller's thread has its own).</summary>
		internal static SqliteConnection Open()
		{
			var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _path, Pooling = false }.ToString());
			connection.Open();
			return connection;
		}
	}
}
