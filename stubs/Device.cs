// A stand-in for Android's API: the device itself, which the host starts and plays (user, radio, battery) and whose screen it prints.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Net;
using Android.Net.Wifi;
using Android.OS;
using Android.Preferences;
using Android.Telephony;

namespace Android.StandIn
{
	public static class Device
	{
		/// <summary>The absolute phone folder, and its sdcard/ (external storage).</summary>
		public static string Folder { get; private set; }
		public static string SdCard { get; private set; }

		/// <summary>The Wi-Fi in range and connected (null: none).</summary>
		public static string Ssid, Bssid;
		/// <summary>The phone's address on that Wi-Fi.</summary>
		public static System.Net.IPAddress IpAddress = System.Net.IPAddress.Loopback;
		public static string SimCountryIso = "us", Model = "Phone", Manufacturer = "Generic";

		/// <summary>Stands for Android's main thread: lifecycle calls, broadcasts and listeners run under it.</summary>
		public static readonly object MainThread = new object();

		/// <summary>Where the screen, dialogs, toasts and notifications print.</summary>
		public static TextWriter Screen = Console.Out;

		internal static string AppFolder, PackageName, VersionName;
		internal static SharedPreferences Preferences;
		internal static Dictionary<string, Java.Lang.Object> SystemServices;
		static readonly Dictionary<Type, Service> _services = new Dictionary<Type, Service>();
		static readonly List<(BroadcastReceiver Receiver, Context Context, string Action)> _receivers = new List<(BroadcastReceiver, Context, string)>();
		static readonly Dictionary<string, Intent> _stickyIntents = new Dictionary<string, Intent>();
		static (Type Type, string[] Actions)[] _declaredReceivers;
		static Assembly _app;
		static Activity _activity;
		static Task _mainThreadWork = Task.CompletedTask;
		static readonly object _postLock = new object();

		public static void Start(string folder, string ssid, string bssid, Assembly app)
		{
			lock (MainThread)
			{
				Stop();
				Folder = Path.GetFullPath(folder);
				SdCard = Path.Combine(Folder, "sdcard");
				foreach (var field in typeof(Android.OS.Environment).GetFields())
					Directory.CreateDirectory(Path.Combine(SdCard, (string)field.GetValue(null)));
				PhoneDatabase.Prepare(Folder);
				(Ssid, Bssid, _app, AppFolder) = (ssid, bssid, app, Path.GetDirectoryName(app.Location));
				var manifest = XDocument.Load(Path.Combine(AppFolder, "Properties", "AndroidManifest.xml")).Root;
				PackageName = (string)manifest.Attribute("package");
				VersionName = (string)manifest.Attribute(XNamespace.Get("http://schemas.android.com/apk/res/android") + "versionName");
				_declaredReceivers = app.GetTypes().Where(t => t.IsDefined(typeof(BroadcastReceiverAttribute))).Select(t => (t, t.GetCustomAttributes<IntentFilterAttribute>().SelectMany(f => f.Actions).ToArray())).ToArray();
				lock (_receivers)
				{
					_receivers.Clear();
					_stickyIntents.Clear();
				}
				Preferences = new SharedPreferences(Path.Combine(Folder, "shared_prefs.json"));
				SystemServices = new Dictionary<string, Java.Lang.Object>
				{
					[Context.ConnectivityService] = new ConnectivityManager(),
					[Context.WifiService] = new WifiManager(),
					[Context.TelephonyService] = new TelephonyManager(),
					[Context.PowerService] = new PowerManager(),
					[Context.NotificationService] = new NotificationManager(),
					[Context.AppOpsService] = new AppOpsManager(),
				};
				Application.Context = new Application();
				SetBattery(100, 100, (int)BatteryStatus.Full, (int)BatteryPlugged.Usb);
			}
		}

		public static Activity Launch() => StartActivity(_app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true));

		internal static Activity StartActivity(Type type)
		{
			lock (MainThread)
			{
				_activity?.Destroy();
				_activity = (Activity)Activator.CreateInstance(type, true);
				_activity.Create();
				PrintScreen();
				return _activity;
			}
		}

		/// <summary>The user edits a setting: a switch takes true or false, a text its string, a multi-select list an entry's number (toggled).</summary>
		public static void SetPreference(string key, string value)
		{
			lock (MainThread)
			{
				var preference = (_activity as PreferenceActivity)?.FindPreference(key) ?? throw new ArgumentException("No setting " + key + " on the screen");
				Preferences.Save(new Dictionary<string, object> { [key] = preference.Edit(value) }, true);
				PrintScreen();
			}
		}

		static void PrintScreen()
		{
			if (_activity is PreferenceActivity screen)
				Print("[screen] " + screen.GetType().GetCustomAttribute<ActivityAttribute>()?.Label + string.Concat(screen._preferences.Select(p => "\n" + p)));
		}

		/// <summary>A text arrives: it goes to the inbox (as the default SMS app would), then is broadcast.</summary>
		public static void ReceiveSms(string from, string text)
		{
			lock (MainThread)
			{
				long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
				var values = new ContentValues();
				values.Put("address", from);
				values.Put("body", text);
				values.Put("date_sent", now.ToString());
				Application.Context.ContentResolver.Insert(Android.Net.Uri.Parse("content://sms/inbox"), values);
				Broadcast(new Intent("android.provider.Telephony.SMS_RECEIVED").Put("pdus", new[] { SmsMessage.Pdu(from, now, text) }).Put("format", "3gpp"), Result.Ok);
			}
		}

		public static void SetCallState(CallState state, string number)
		{
			lock (MainThread)
				((TelephonyManager)SystemServices[Context.TelephonyService]).SetCallState(state, number);
		}

		public static void SetBattery(int level, int scale, int status, int plugged)
		{
			var intent = new Intent(Intent.ActionBatteryChanged).PutExtra(BatteryManager.ExtraLevel, level).PutExtra(BatteryManager.ExtraScale, scale).PutExtra(BatteryManager.ExtraStatus, status).PutExtra(BatteryManager.ExtraPlugged, plugged);
			lock (MainThread)
			{
				lock (_receivers)
					_stickyIntents[intent.Action] = intent;
				Broadcast(intent, Result.Ok);
			}
		}

		public static void Stop()
		{
			lock (MainThread)
			{
				_activity?.Destroy();
				_activity = null;
				foreach (var service in _services.Values.ToArray())
					StopService(service.GetType(), service);
			}
		}

		internal static void Print(string text)
		{
			lock (Screen)
				Screen.WriteLine(text);
		}

		/// <summary>Runs the action on the main thread after the work posted before it.</summary>
		internal static void Post(Action action)
		{
			lock (_postLock)
				_mainThreadWork = _mainThreadWork.ContinueWith(_ =>
				{
					lock (MainThread)
						try
						{
							action();
						}
						catch (Exception e)
						{
							// The exception is printed and later posted work still runs, whereas
							// on Android an uncaught exception on the main thread ends the
							// process.
							Print("FATAL EXCEPTION: main\n" + e);
						}
				}, TaskScheduler.Default);
		}

		internal static void StartService(Intent intent)
		{
			// OnCreate and OnStartCommand run within this call, whereas Android's startService
			// returns first and runs them later on the main thread.
			lock (MainThread)
			{
				if (!_services.TryGetValue(intent.Component, out var service))
				{
					_services[intent.Component] = service = (Service)Activator.CreateInstance(intent.Component, true);
					service.OnCreate();
				}
				service.OnStartCommand(intent, 0, ++service._lastStartId);
			}
		}

		internal static bool StopService(Type type, Service instance = null)
		{
			lock (MainThread)
			{
				if (!_services.TryGetValue(type, out var service) || instance != null && instance != service)
					return false;
				_services.Remove(type);
				service.OnDestroy();
				if (service._foregroundId != 0)
					Print("[notification " + service._foregroundId + " removed]");
				return true;
			}
		}

		internal static Intent RegisterReceiver(BroadcastReceiver receiver, Context context, IntentFilter filter)
		{
			lock (_receivers)
			{
				var sticky = _stickyIntents.GetValueOrDefault(filter.Action);
				if (receiver != null)
				{
					_receivers.Add((receiver, context, filter.Action));
					if (sticky != null)
						Post(() => Deliver(receiver, context, sticky, Result.Ok));
				}
				return sticky;
			}
		}

		internal static void UnregisterReceiver(BroadcastReceiver receiver)
		{
			lock (_receivers)
				if (_receivers.RemoveAll(r => r.Receiver == receiver) == 0)
					throw new ArgumentException("Receiver not registered: " + receiver);
		}

		/// <summary>Delivers to the registered receivers and to a new instance of each declared one.</summary>
		internal static void Broadcast(Intent intent, Result resultCode)
		{
			// Receivers run within this call, one after another, whereas Android's sendBroadcast
			// queues the intent and returns before any receiver runs.
			lock (MainThread)
			{
				(BroadcastReceiver Receiver, Context Context)[] receivers;
				lock (_receivers)
					receivers = _receivers.Where(r => r.Action == intent.Action).Select(r => (r.Receiver, r.Context)).ToArray();
				foreach (var (receiver, context) in receivers)
					Deliver(receiver, context, intent, resultCode);
				foreach (var (type, actions) in _declaredReceivers.Where(r => r.Actions.Contains(intent.Action)))
					Deliver((BroadcastReceiver)Activator.CreateInstance(type, true), Application.Context, intent, resultCode, false);
			}
		}

		static void Deliver(BroadcastReceiver receiver, Context context, Intent intent, Result resultCode, bool registered = true)
		{
			lock (_receivers)
				if (registered && !_receivers.Any(r => r.Receiver == receiver))
					return;
			receiver.ResultCode = resultCode;
			receiver.OnReceive(context, intent);
		}
	}
}
