using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Preferences;
using Status = Pushphone.Models.BatteryStatus;

namespace Pushphone.Tests
{
	[Collection("Phone")]
	public class RuleTests(Phone phone)
	{
		[Fact]
		public void RequestLineNamesItsMethodAndNeedsTwoSpaces()
		{
			// The last enum member is left out of the loop. Method names match in upper case only,
			// as the "get" case below shows.
			foreach (var method in Enum.GetValues<HttpRequestMethod>().SkipLast(1))
			{
				Assert.True(HttpRequestLine.TryParse(method.ToString().ToUpperInvariant() + " /a?b=c HTTP/1.1", out var line));
				Assert.Equal((method, "/a?b=c", "HTTP/1.1"), (line.Method, line.Uri, line.HttpVersion));
			}
			foreach (string unknown in new[] { "BREW /pot HTTP/1.1", "get / HTTP/1.1" })
			{
				Assert.True(HttpRequestLine.TryParse(unknown, out var line));
				Assert.Equal(HttpRequestMethod.Unknown, line.Method);
			}
			// A request line without both spaces fails to parse.
			Assert.False(HttpRequestLine.TryParse("GET /", out _));
			Assert.False(HttpRequestLine.TryParse("GET", out _));
		}

		[Fact]
		public async Task BodyNeverReadsPastContentLength()
		{
			using var client = await phone.Connect();
			string folder = phone.NewFolder(), body = new string('b', 6000);
			// Three requests are pipelined on one connection, each body exactly 6000 bytes. If the
			// server read past Content-Length, the next request line would be taken from body
			// bytes. "MALFORMED" after the GET must end the connection without an answer.
			string text = await phone.Raw("PUT / HTTP/1.1\r\nContent-Length: 6000\r\n\r\n" + body
				+ "POST /file-system" + folder + "/ HTTP/1.1\r\nX_FILENAME: b.txt\r\nContent-Length: 6000\r\n\r\n" + body
				+ "GET / HTTP/1.1\r\n\r\nMALFORMED\r\n");
			Assert.EndsWith("</html>\n", text);
			Assert.Equal(new[] { "405", "200", "200" }, Regex.Matches(text, @"HTTP/1\.1 (\d+)").Select(m => m.Groups[1].Value));
			Assert.Equal(body, File.ReadAllText(folder + "/b.txt"));
		}

		[Fact]
		public async Task RequestLineLongerThanTheBufferIsRead()
		{
			using var client = await phone.Connect();
			string folder = phone.NewFolder();
			File.WriteAllText(folder + "/1.txt", "one");
			// 301 escaped paths, only the last of which exists. The length check keeps the request
			// line between 30000 and 60000 characters, longer than the server's read buffer.
			string files = Uri.EscapeDataString(System.Text.Json.JsonSerializer.Serialize(Enumerable.Range(0, 300).Select(i => folder + "/missing" + i + ".txt").Append(folder + "/1.txt")));
			Assert.InRange(files.Length, 30000, 60000);
			Assert.Equal(new[] { "1.txt:one" }, await WebJobTests.Unzip(await phone.Send("/file-system?files=" + files)));
		}

		[Fact]
		public async Task IllegalContentLengthEndsTheConnection()
		{
			// An empty result means the server closed the connection without sending any response.
			Assert.Empty(await phone.Raw("GET / HTTP/1.1\r\nContent-Length: ten\r\n\r\n"));
			Assert.Empty(await phone.Raw("GET / HTTP/1.1\r\nContent-Length: -1\r\n\r\n"));
		}

		[Fact]
		public void ServiceStartsOnlyWhenEnabledOnATrustedWifiWithAPortFrom1024To32767()
		{
			var preferences = PreferenceManager.GetDefaultSharedPreferences(Application.Context);
			var screen = (ISharedPreferencesOnSharedPreferenceChangeListener)phone.Activity;
			bool ShouldStartWith(string port, bool enabled = true, string ssid = "Home", string bssid = "00:11:22:33:44:55")
			{
				(Device.Ssid, Device.Bssid) = (ssid, bssid);
				using (var editor = preferences.Edit())
					editor.PutString("Port", port).PutBoolean("Enabled", enabled).Commit();
				return PushphoneService.ShouldStart(Application.Context);
			}
			// The screen is unregistered as a listener so these edits only feed ShouldStart and do
			// not restart the service. The finally block restores the port and the listener.
			preferences.UnregisterOnSharedPreferenceChangeListener(screen);
			try
			{
				// 1023 and 32768 lie just outside the range, and "80a" is not a number.
				Assert.Equal(new[] { false, true, true, false, false }, new[] { "1023", "1024", "32767", "32768", "80a" }.Select(p => ShouldStartWith(p)));
				Assert.False(ShouldStartWith("8080", enabled: false));
				Assert.False(ShouldStartWith("8080", ssid: "Cafe"));
				Assert.False(ShouldStartWith("8080", bssid: "66:77:88:99:AA:BB"));
				// A null SSID stands for no Wi-Fi connection.
				Assert.False(ShouldStartWith("8080", ssid: null));
			}
			finally
			{
				ShouldStartWith(phone.Port.ToString());
				preferences.RegisterOnSharedPreferenceChangeListener(screen);
			}
		}

		[Fact]
		public void BatteryStatusAndPercentage()
		{
			// Android's status: 1 unknown, 2 charging, 3 discharging, 4 not charging, 5 full; plugged: 1 AC, 2 USB, 4 wireless.
			var cases = new (int Status, int Plugged, Status Expected)[]
			{
				(5, 1, Status.Charging), (5, 2, Status.Charging), (5, 4, Status.Charging), (5, 0, Status.NotCharging), (2, 0, Status.Charging),
				(3, 1, Status.Discharging), (4, 2, Status.NotCharging), (1, 1, Status.Unknown), (9, 1, Status.Unknown),
			};
			var intent = () => new Intent(Intent.ActionBatteryChanged);
			foreach (var c in cases)
				Assert.Equal(c, c with { Expected = PushphoneService.GetBattery(intent().PutExtra("status", c.Status).PutExtra("plugged", c.Plugged)).Status });
			Assert.Equal(Status.Unknown, PushphoneService.GetBattery(intent()).Status);
			// A level of 150 on a scale of 200 gives 75 percent.
			Assert.Equal(75, PushphoneService.GetBattery(intent().PutExtra("level", 150).PutExtra("scale", 200)).Percentage);
		}

		[Fact]
		public async Task MalformedOrOversizedMessageClosesThatSocketOnly()
		{
			using var client = await phone.Connect();
			// Each bad message, including one of 1 MiB plus one byte, goes on its own socket. The
			// logged-in client must keep answering after every one.
			foreach (var message in new[] { new byte[] { 99 }, new byte[] { 5, 9, 0, 0, 0, 65 }, new byte[] { 7, 255, 255, 255, 255 }, new byte[1024 * 1024 + 1] })
			{
				using var malformed = await phone.Connect(false);
				// The server may close the socket while the send is still in progress, so a failed
				// send is ignored.
				await malformed.SendRaw(message).ContinueWith(_ => { });
				await malformed.Closed.WaitAsync(Wait.Timeout);
				Assert.IsType<double>(await client.Result("getBatteryPercentage"));
			}
		}
	}
}
