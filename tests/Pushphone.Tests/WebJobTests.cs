using System.IO.Compression;
using System.Net.WebSockets;
using System.Text.Json;

namespace Pushphone.Tests
{
	[Collection("Phone")]
	public class WebJobTests(Phone phone)
	{
		static List<object> L(object value) => (List<object>)value;

		/// <summary>
		/// string.Join writes null values as empty, so "carol-key|Carol|+15550102||" means both
		/// photo fields are null.
		/// </summary>
		static string S(object value, params string[] keys) => string.Join("|", keys.Select(k => ((Map)value)[k]));

		async Task AssertETag(string path, byte[] content, string contentType)
		{
			var response = await phone.Send(path);
			Assert.Equal(HttpStatusCode.OK, response.StatusCode);
			Assert.Equal(contentType, response.Content.Headers.ContentType.MediaType);
			Assert.Equal(content, await response.Content.ReadAsByteArrayAsync());
			// Sending back the ETag in If-None-Match must give 304.
			Assert.Equal(HttpStatusCode.NotModified, (await phone.Send(path, "GET", "If-None-Match", response.Headers.ETag.Tag)).StatusCode);
		}

		internal static async Task<IEnumerable<string>> Unzip(HttpResponseMessage response)
		{
			using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
			// Entries are sorted so the comparison does not depend on zip order; each entry reads
			// as "name:content".
			return zip.Entries.Select(e => e.FullName + ":" + new StreamReader(e.Open()).ReadToEnd()).Order().ToArray();
		}

		[Fact]
		public async Task PageAndAssetsHaveETagAnd304()
		{
			// The assets compared here are the copies in the test output folder.
			string assets = AppContext.BaseDirectory + "/Assets/";
			await AssertETag("/", File.ReadAllBytes(assets + "Index.html"), "text/html");
			await AssertETag("/assets/dew.jpg", File.ReadAllBytes(assets + "dew.jpg"), "image/jpeg");
		}

		[Fact]
		public async Task WebSocketOnlyWithSubProtocolPushphone()
		{
			using (var client = await phone.Connect(false))
				Assert.Equal("Pushphone", client._socket.SubProtocol);
			// Without the "Pushphone" subprotocol the server refuses the handshake and
			// ConnectAsync throws.
			await Assert.ThrowsAsync<WebSocketException>(() => phone.Connect(false, "Other"));
		}

		[Fact]
		public async Task GetInitializationVectors()
		{
			using var client = await phone.Connect(false);
			// getInitializationVectors works before logIn.
			Assert.Equal("Generic Phone|/assets/dew.jpg", S(await client.Result("getInitializationVectors"), "model", "wallpaperUri"));
		}

		[Fact]
		public async Task LogInRefusesAWrongPassword()
		{
			using var client = await phone.Connect(false);
			Assert.Equal("Wrong password", (await client.Call("logIn", "wrong"))["error"]);
			var logIn = (Map)await client.Result("logIn", "secret");
			Assert.True(Guid.TryParse((string)logIn["token"], out _));
			Assert.Equal("1|/assets/dew.jpg", S(logIn, "callingCode", "wallpaperUri"));
		}

		[Fact]
		public async Task LogInWithTokenOfAClosedSocketWorksOnce()
		{
			using var second = await phone.Connect(false);
			using var third = await phone.Connect(false);
			string token;
			using (var first = await phone.Connect(false))
			{
				token = (string)((Map)await first.Result("logIn", "secret"))["token"];
				// While first is still open, its token is refused.
				Assert.Equal("Token does not exist", (await second.Call("logInWithToken", token))["error"]);
			}
			// first's socket is aborted, and the server sees the close some time later, so the
			// call is retried. The successful call uses up the token.
			await Wait.UntilAsync(async () => (await second.Call("logInWithToken", token)).ContainsKey("result"), "the token to work");
			Assert.NotNull(await second.Result("getBatteryPercentage"));
			// A token already used by second is refused to third.
			Assert.Equal("Token does not exist", (await third.Call("logInWithToken", token))["error"]);
		}

		[Fact]
		public async Task MethodsAreNotAuthorizedBeforeLogIn()
		{
			using var client = await phone.Connect(false);
			Assert.Equal("Not authorized", (await client.Call("getContacts"))["error"]);
		}

		[Fact]
		public async Task UnknownMethodIsNoSuchMethod()
		{
			using var client = await phone.Connect(false);
			Assert.Equal("No such method 'x'", (await client.Call("x"))["error"]);
		}

		[Fact]
		public async Task SetWallpaperShowsInInitializationVectors()
		{
			using var client = await phone.Connect();
			try
			{
				Assert.Null(await client.Result("setWallpaper", "/file-system/w.jpg"));
				Assert.Equal("/file-system/w.jpg", ((Map)await client.Result("getInitializationVectors"))["wallpaperUri"]);
			}
			finally
			{
				// An empty URI resets the wallpaper for the tests after this one.
				await client.Result("setWallpaper", "");
			}
		}

		[Fact]
		public async Task GetFilesAndFolders()
		{
			using var client = await phone.Connect();
			string folder = phone.NewFolder();
			File.WriteAllText(folder + "/a.jpg", "abc");
			File.WriteAllText(folder + "/b.txt", "");
			Directory.CreateDirectory(folder + "/sub");
			var result = (Map)await client.Result("getFilesAndFolders", folder);
			// Sizes are in bytes: "abc" is 3 and the empty file 0. hasPreview is true for the .jpg
			// only.
			Assert.Equal(new[] { "a.jpg|3|True", "b.txt|0|False" }, L(result["files"]).Select(f => S(f, "name", "size", "hasPreview")).Order());
			Assert.Equal("sub", ((Map)Assert.Single(L(result["folders"])))["name"]);
		}

		[Fact]
		public async Task GetCommonFolders()
		{
			using var client = await phone.Connect();
			var folders = (Map)await client.Result("getCommonFolders");
			Assert.Equal(Device.SdCard + "/DCIM", ((Map)folders["dcim"])["path"]);
			Assert.Equal(Device.SdCard + "/Download", ((Map)folders["downloads"])["path"]);
		}

		[Fact]
		public async Task CreateFolderMoveAndDelete()
		{
			using var client = await phone.Connect();
			string from = phone.NewFolder(), to = phone.NewFolder();
			File.WriteAllText(from + "/m.txt", "m");
			// createFolder returns the new folder's name.
			Assert.Equal("new", await client.Result("createFolder", to + "/new"));
			// A destination ending in "/" moves the item into that folder under its own name, for
			// a folder too: to/new/ becomes from/new.
			Assert.Equal(true, await client.Result("move", from + "/m.txt", to + "/new/"));
			Assert.Equal(new[] { false, true }, new[] { File.Exists(from + "/m.txt"), File.Exists(to + "/new/m.txt") });
			Assert.Equal(true, await client.Result("move", to + "/new/", from + "/"));
			Assert.True(File.Exists(from + "/new/m.txt"));
			Assert.Equal(true, await client.Result("delete", from));
			Assert.False(Directory.Exists(from));
		}

		[Fact]
		public async Task FileDownloadHasETagAnd304()
		{
			using var client = await phone.Connect();
			string path = phone.NewFolder() + "/f.txt";
			File.WriteAllText(path, "file text");
			await AssertETag("/file-system" + path, "file text"u8.ToArray(), "text/plain");
		}

		[Fact]
		public async Task FolderDownloadIsAZipAndClosesTheConnection()
		{
			using var client = await phone.Connect();
			string folder = phone.NewFolder();
			Directory.CreateDirectory(folder + "/sub");
			File.WriteAllText(folder + "/sub/z.txt", "zipped");
			var response = await phone.Send("/file-system" + folder + "/");
			// A folder download closes the connection after sending. Its entries start with the
			// folder's own name.
			Assert.True(response.Headers.ConnectionClose);
			Assert.Equal(new[] { Path.GetFileName(folder) + "/sub/z.txt:zipped" }, await Unzip(response));
		}

		[Fact]
		public async Task FilesDownloadIsAZip()
		{
			using var client = await phone.Connect();
			string folder = phone.NewFolder();
			File.WriteAllText(folder + "/1.txt", "one");
			File.WriteAllText(folder + "/2.txt", "two");
			// Neither the folder in the list, the unreadable folder inside it nor the missing file
			// appears in the zip.
			File.SetUnixFileMode(Directory.CreateDirectory(folder + "/sub/locked").FullName, UnixFileMode.None);
			string files = JsonSerializer.Serialize(new[] { folder + "/1.txt", folder + "/sub", folder + "/2.txt", folder + "/missing.txt" });
			Assert.Equal(new[] { "1.txt:one", "2.txt:two" }, await Unzip(await phone.Send("/file-system?files=" + Uri.EscapeDataString(files))));
		}

		[Fact]
		public async Task UploadOnceOntoAName()
		{
			using var client = await phone.Connect();
			string folder = phone.NewFolder(), url = "/file-system" + folder + "/";
			Assert.Equal(HttpStatusCode.OK, (await phone.Send(url, "POST", "X_FILENAME", "u.txt", "uploaded"u8.ToArray())).StatusCode);
			Assert.Equal("uploaded", File.ReadAllText(folder + "/u.txt"));
			// Uploading onto an existing name fails with 500 and leaves the first upload
			// unchanged.
			Assert.Equal(HttpStatusCode.InternalServerError, (await phone.Send(url, "POST", "X_FILENAME", "u.txt", "other"u8.ToArray())).StatusCode);
			Assert.Equal("uploaded", File.ReadAllText(folder + "/u.txt"));
		}

		[Fact]
		public async Task FileRequestFromAnAddressWithoutLogInIsForbidden()
		{
			using var client = await phone.Connect();
			string folder = phone.NewFolder(), url = "/file-system" + folder + "/";
			File.WriteAllText(folder + "/s.txt", "s");
			Assert.Equal("s", await phone.Text(url + "s.txt"));
			Assert.Equal(HttpStatusCode.Forbidden, (await phone.Send(url + "s.txt", from: "127.0.0.2")).StatusCode);
			Assert.Equal(HttpStatusCode.Forbidden, (await phone.Send(url, "POST", "X_FILENAME", "x.txt", "x"u8.ToArray(), "127.0.0.2")).StatusCode);
			Assert.False(File.Exists(folder + "/x.txt"));
		}

		[Fact]
		public async Task GetContacts()
		{
			phone.AddContact("carol-key", "Carol", "+15550102");
			using var client = await phone.Connect();
			var contacts = L(await client.Result("getContacts")).Select(c => S(c, "id", "displayName", "phoneNumber", "photoUri", "photoThumbnailUri"));
			Assert.Contains("carol-key|Carol|+15550102||", contacts);
		}

		[Fact]
		public async Task GetContactFromAddress()
		{
			phone.AddContact("dave-key", "Dave", "+15550103");
			using var client = await phone.Connect();
			Assert.Equal("Dave", ((Map)await client.Result("getContactFromAddress", "+15550103"))["displayName"]);
			// An unknown number gives a null result, not an error.
			Assert.Null(await client.Result("getContactFromAddress", "+15550998"));
		}

		[Fact]
		public async Task ContactPhotoAndThumbnail()
		{
			string photo = Device.Folder + "/erin.jpg", thumb = Device.Folder + "/erin-thumb.jpg";
			File.WriteAllText(photo, "photo");
			File.WriteAllText(thumb, "thumb");
			phone.AddContact("erin-key", "Erin", "+15550104", "file://" + photo, "file://" + thumb);
			using var client = await phone.Connect();
			var erin = await client.Result("getContactFromAddress", "+15550104");
			// Photo URIs are rewritten to server paths named by the lookup key.
			Assert.Equal("/contact/erin-key/photo|/contact/erin-key/photo-thumbnail", S(erin, "photoUri", "photoThumbnailUri"));
			Assert.Equal("photo", await phone.Text("/contact/erin-key/photo"));
			await AssertETag("/contact/erin-key/photo-thumbnail", "thumb"u8.ToArray(), "image/jpeg");
			phone.AddContact("finn-key", "Finn", "+15550109");
			// A contact without a photo gives 404.
			Assert.Equal(HttpStatusCode.NotFound, (await phone.Send("/contact/finn-key/photo")).StatusCode);
		}

		[Fact]
		public async Task GetTelephonyThreads()
		{
			phone.Sql("INSERT INTO sms (address, body, type) VALUES ('+15550105', 'Snippet', 1)");
			using var client = await phone.Connect();
			var thread = L(await client.Result("getTelephonyThreads")).Single(t => L(((Map)t)["recipients"]).Contains("+15550105"));
			// thread_id is assigned by the database on insert. The test reads it back rather than
			// fixing it.
			Assert.Equal(phone.Sql("SELECT thread_id FROM sms WHERE address = '+15550105'") + "|Snippet|False", S(thread, "id", "snippet", "isRead"));
		}

		[Fact]
		public async Task GetSmsesAndMmses()
		{
			phone.Sql("INSERT INTO sms (address, body, type, date) VALUES ('+15550106', 'Hi', 1, 1000), ('+15550106', 'Hello back', 2, 2000)");
			var threadId = (long)phone.Sql("SELECT thread_id FROM sms WHERE address = '+15550106'");
			using var client = await phone.Connect();
			var messages = L(await client.Result("getSmsesAndMmses", threadId)).Select(m => S(m, "body", "type", "date"));
			// Dates are stored in milliseconds: 1000 and 2000 become 1 and 2 seconds after the
			// epoch. Newest comes first.
			Assert.Equal(new[] { "Hello back|2|" + DateTime.UnixEpoch.AddSeconds(2), "Hi|1|" + DateTime.UnixEpoch.AddSeconds(1) }, messages);
		}

		[Fact]
		public async Task SearchSmsesAndMmses()
		{
			phone.Sql("INSERT INTO sms (address, body, type) VALUES ('+15550107', 'A needle here', 1)");
			var threadId = (long)phone.Sql("SELECT thread_id FROM sms WHERE address = '+15550107'");
			using var client = await phone.Connect();
			// The search ignores case ("NEEDLE" finds "needle"). Thread ids come back as doubles.
			Assert.Equal(new object[] { (double)threadId }, L(await client.Result("searchSmsesAndMmses", "NEEDLE")));
		}

		[Fact]
		public async Task PreviewOfAnImage()
		{
			using var client = await phone.Connect();
			await AssertETag("/preview" + phone.PreviewImage, File.ReadAllBytes(phone.PreviewImage), "image/jpeg");
		}

		[Fact]
		public async Task WallpaperRingtoneAndNotificationSound()
		{
			File.WriteAllText(Device.Folder + "/wallpaper.jpg", "wallpaper");
			File.WriteAllText(Device.Folder + "/ringtone", "ringtone");
			File.WriteAllText(Device.Folder + "/notification_sound", "notification");
			// The wallpaper is served to an address with no logged-in client. The ringtone is
			// forbidden there until a client logs in from that address.
			Assert.Equal("wallpaper", await phone.Text("/wallpaper", "127.0.0.2"));
			Assert.Equal(HttpStatusCode.Forbidden, (await phone.Send("/ringtone", from: "127.0.0.2")).StatusCode);
			using var client = await phone.Connect();
			Assert.Equal("ringtone", await phone.Text("/ringtone"));
			Assert.Equal("notification", await phone.Text("/notification-sound"));
		}

		[Fact]
		public async Task PutIsMethodNotAllowed()
		{
			Assert.Equal(HttpStatusCode.MethodNotAllowed, (await phone.Send("/", "PUT", body: "x"u8.ToArray())).StatusCode);
		}
	}
}
