using Android.Telephony;

namespace Pushphone.Tests
{
	[Collection("Phone")]
	public class PhoneJobTests(Phone phone)
	{
		[Fact]
		public void FirstLaunchShowsTheWelcomeDialogOnce()
		{
			// Two parts after the split means the welcome dialog text was printed exactly once.
			Assert.Equal(2, phone.Since(0).Split("[dialog] Pushphone\nPlease set a password").Length);
			int mark = phone.Since(0).Length;
			phone.Activity = Device.Launch();
			Assert.Contains("[screen] Pushphone", phone.Since(mark));
			Assert.DoesNotContain("[dialog]", phone.Since(mark));
		}

		[Fact]
		public async Task SettingsStartStopAndRestartTheService()
		{
			int otherPort = Phone.FreePort();
			try
			{
				// The notification URL uses Device.IpAddress, and turning Enabled off and on
				// restarts the service so it reads the new address.
				Device.IpAddress = IPAddress.Parse("127.0.0.200");
				int mark = phone.Since(0).Length;
				Device.SetPreference("Enabled", "false");
				Device.SetPreference("Enabled", "true");
				Assert.Contains("| http://127.0.0.200:" + phone.Port + " |", phone.Since(mark));
				Device.IpAddress = IPAddress.Loopback;
				Device.SetPreference("Enabled", "false");
				Assert.False(await phone.Answers());
				Device.SetPreference("Enabled", "true");
				Assert.True(await phone.Answers());

				Device.SetPreference("Port", otherPort.ToString());
				Assert.True(await phone.Answers(otherPort));
				Assert.False(await phone.Answers());
				// 32768 is outside the accepted port range, so the service stops and answers on
				// neither port.
				Device.SetPreference("Port", "32768");
				Assert.False(await phone.Answers(otherPort));
				Device.SetPreference("Port", phone.Port.ToString());
				Assert.True(await phone.Answers());

				// The same WifiNetworks value set twice: the first set stops the server and the
				// second starts it again.
				Device.SetPreference("WifiNetworks", "1");
				Assert.False(await phone.Answers());
				Device.SetPreference("WifiNetworks", "1");
				Assert.True(await phone.Answers());
			}
			finally
			{
				// Later tests in the shared fixture need the server back on Port.
				await phone.Restore();
			}
		}

		[Fact]
		public async Task NotificationShowsTheUrlAndTheClients()
		{
			Assert.Contains("[notification 1] Pushphone enabled | http://127.0.0.1:" + phone.Port + " | 0 clients", phone.Since(0));
			await phone.Notified("0 clients");
			using var first = await phone.Connect(false);
			await phone.Notified("1 client");
			using (var second = await phone.Connect(false))
				await phone.Notified("2 clients");
			// Disposing second aborts its socket, and the count drops back to one.
			await phone.Notified("1 client");
		}

		[Fact]
		public async Task IncomingSmsGivesOnSmsReceived()
		{
			using var client = await phone.Connect();
			Device.ReceiveSms("+15550100", "Hello phone");
			var arguments = await client.Event("onSmsReceived");
			Assert.Equal(new object[] { "+15550100", "Hello phone" }, arguments.Take(2));
			Assert.InRange((DateTime)arguments[2], DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
		}

		[Fact]
		public async Task CallStatesGiveOnRingOnOffHookAndOnIdle()
		{
			phone.AddContact("bob-key", "Bob", "+15550101");
			using var client = await phone.Connect();
			Device.SetCallState(CallState.Ringing, "+15550101");
			var ring = await client.Event("onRing");
			Assert.Equal("+15550101", ring[0]);
			Assert.Equal("Bob", ((Map)ring[1])["displayName"]);
			Device.SetCallState(CallState.Ringing, "+15550199");
			Assert.Equal(new object[] { "+15550199" }, await client.Event("onRing"));
			// An empty number still gives onRing, with only the number and no contact.
			Device.SetCallState(CallState.Ringing, "");
			Assert.Equal(new object[] { "" }, await client.Event("onRing"));
			Device.SetCallState(CallState.Offhook, null);
			Assert.Empty(await client.Event("onOffHook"));
			Device.SetCallState(CallState.Idle, null);
			Assert.Empty(await client.Event("onIdle"));
		}

		[Fact]
		public async Task BatteryChangeGivesOnBatteryChanged()
		{
			using var client = await phone.Connect();
			Device.SetBattery(50, 100, 3, 0);
			// Level 50 of scale 100 is 50 percent. Numbers arrive as doubles.
			Assert.Equal(new object[] { 2.0, 50.0 }, await client.Event("onBatteryChanged"));
		}

		[Fact]
		public async Task SendSmsReportsSentAndDelivered()
		{
			using var client = await phone.Connect();
			var guid = (string)await client.Result("sendSms", "+15550108", "Sent text");
			Assert.True(Guid.TryParse(guid, out _));
			// -1 is Android's RESULT_OK.
			Assert.Equal(new object[] { guid, -1.0 }, await client.Event("onSmsSent"));
			Assert.Equal(new object[] { guid, -1.0 }, await client.Event("onSmsDelivered"));
			// Type 2 is Android's sent message type. count(*) comes back as long.
			Assert.Equal(1L, phone.Sql("SELECT count(*) FROM sms WHERE type = 2 AND address = '+15550108' AND body = 'Sent text'"));
		}

		[Fact]
		public async Task DismissCallEndsTheCall()
		{
			using var client = await phone.Connect();
			Device.SetCallState(CallState.Ringing, "+15550109");
			await client.Event("onRing");
			Assert.Null(await client.Result("dismissCall"));
			Assert.Empty(await client.Event("onIdle"));
		}

		[Fact]
		public async Task GetBatteryPercentage()
		{
			using var client = await phone.Connect();
			Device.SetBattery(30, 60, 2, 1);
			// Level 30 of scale 60 gives 50 percent.
			Assert.Equal(50.0, await client.Result("getBatteryPercentage"));
		}
	}
}
