// The host's part: starts the Android stand-in with the app, then turns typed lines into what the
// phone's user and radio would do.
using System;
using System.IO;
using Android.StandIn;
using Android.Telephony;

if (args.Length != 3)
{
	Console.Error.WriteLine("usage: dotnet run --project example -- <phone-folder> <ssid> <bssid>");
	return 2;
}
Device.Start(Path.GetFullPath(args[0]), args[1], args[2], typeof(Pushphone.MainActivity).Assembly);
Device.Launch();

const string Usage = "? set <key> <value> | sms <from> <text> | call ringing <number> | call offhook | call idle | battery <level> <scale> <status> <plugged> | quit";
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
	var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
	try
	{
		if (words.Length == 3 && words[0] == "set")
			Device.SetPreference(words[1], words[2]);
		else if (words.Length == 3 && words[0] == "sms")
			Device.ReceiveSms(words[1], words[2]);
		else if (words.Length == 3 && words[0] == "call" && words[1] == "ringing")
			Device.SetCallState(CallState.Ringing, words[2]);
		else if (words.Length == 2 && words[0] == "call" && words[1] == "offhook")
			Device.SetCallState(CallState.Offhook, null);
		else if (words.Length == 2 && words[0] == "call" && words[1] == "idle")
			Device.SetCallState(CallState.Idle, null);
		else if (line.Split(' ', StringSplitOptions.RemoveEmptyEntries) is ["battery", var level, var scale, var status, var plugged])
			Device.SetBattery(int.Parse(level), int.Parse(scale), int.Parse(status), int.Parse(plugged));
		else if (words.Length > 0)
			Console.WriteLine(Usage);
	}
	catch (Exception e)
	{
		// A mistyped line is answered; the phone goes on running.
		Console.WriteLine(e.Message);
		Console.WriteLine(Usage);
	}
}
Device.Stop();
return 0;
