using System;
using System.IO;
using System.Threading.Tasks;

using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Net.Wifi;
using Android.Content.PM;
using Android.Support.V4.Content;
using Android.Support.V4.App;
using Android.Net;
using Android.Telephony;
using Android.Provider;
using Android.Preferences;
using Android.Graphics;
using Android.Database;
using Android.App;

using Java.Net;
using Java.Util.Zip;
using Java.IO;

namespace Pushphone
{
	/// <summary>
	/// Streams a folder tree as a zip archive; no Content-Length is sent because the archive size
	/// is not known before writing.
	/// </summary>
	class FolderStreamResponse : HttpResponse
	{
		private Java.IO.File _file;
		private const int BUFFER_SIZE = 2048;
		private byte[] buffer = new byte[BUFFER_SIZE];

		public FolderStreamResponse(HttpRequest request, Java.IO.File file)
			: base(request, 200)
		{
			_file = file;

			HeaderFields.Add("Content-Type", "application/zip");
			HeaderFields.Add("Content-Disposition", "attachment; filename=" + file.Name + ".zip");
		}

		public override async Task WriteAsync()
		{
			await WriteHeadersAsync();

			using (var zipOutputStream = new ZipOutputStream(Request._networkStream))
			{
				try
				{
					// Level 0 stores entries without compression, trading size for phone CPU time.
					zipOutputStream.SetLevel(0);
					// Passing the parent's path length makes entry names start with the folder's
					// own name, e.g. parent "/sdcard" (7) and file "/sdcard/DCIM/a.jpg" give
					// "DCIM/a.jpg".
					await Zip(zipOutputStream, _file, _file.Parent.Length);
				}
				finally
				{
					zipOutputStream.Close();
				}
			}
		}

		private async Task Zip(ZipOutputStream zipOutputStream, Java.IO.File file, int basePathLength)
		{
			foreach (var f in await file.ListFilesAsync() ?? new Java.IO.File[0])
			{
				if (f.IsDirectory)
				{
					await Zip(zipOutputStream, f, basePathLength);
				}
				else
				{
					using (var inputStream = new BufferedInputStream(System.IO.File.OpenRead(f.Path), BUFFER_SIZE))
					{
						try
						{
							// The extra 1 skips the path separator after the parent path.
							zipOutputStream.PutNextEntry(new ZipEntry(f.Path.Substring(basePathLength + 1)));

							int read;
							// Java streams signal end of data with -1, not 0.
							while ((read = await inputStream.ReadAsync(buffer, 0, BUFFER_SIZE)) != -1)
							{
								await zipOutputStream.WriteAsync(buffer, 0, read);
							}
						}
						finally
						{
							inputStream.Close();
						}
					}
				}
			}
		}
	}
}
