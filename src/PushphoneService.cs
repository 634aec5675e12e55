using System;
using System.Text;
using System.Net;
using System.Threading.Tasks;
using System.Linq;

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

using Pushphone.Models;

namespace Pushphone
{
	[Service(Enabled = true)]
	class PushphoneService : Service
	{
		/// <summary>
		/// Snapshot of battery state as sent to clients.
		/// </summary>
		public struct Battery
		{
			public Models.BatteryStatus Status;
			public int Percentage;
		}

		private NotificationCompat.Builder _notification;
		private PowerManager.WakeLock _wakeLock;
		private WifiManager.WifiLock _wifiLock;
		private PushphonePhoneStateListener _phoneStateListener;
		private SmsSentBroadcastReceiver _smsSentBroadcastReceiver;
		private SmsDeliveredBroadcastReceiver _smsDeliveredBroadcastReceiver;
		private BatteryBroadcastReceiver _batteryBroadcastReceiver;

		private static string[] PHONE_LOOKUP_PROJECTION = new[]
		{
			ContactsContract.PhoneLookup.InterfaceConsts.LookupKey,
			ContactsContract.PhoneLookup.InterfaceConsts.DisplayName,
			ContactsContract.PhoneLookup.InterfaceConsts.Number,
			ContactsContract.PhoneLookup.InterfaceConsts.NormalizedNumber,
			ContactsContract.PhoneLookup.InterfaceConsts.PhotoUri,
			ContactsContract.PhoneLookup.InterfaceConsts.PhotoThumbnailUri
		};

		internal static string _versionName = Application.Context.PackageManager.GetPackageInfo(Application.Context.PackageName, 0).VersionName;

		public static Battery GetBattery(Context context)
		{
			// Registering a null receiver for the sticky battery broadcast returns its last intent
			// without subscribing.
			using (var filter = new IntentFilter(Intent.ActionBatteryChanged))
			using (var intent = context.RegisterReceiver(null, filter))
			{
				return GetBattery(intent);
			}
		}

		public static Battery GetBattery(Intent intent)
		{
			return new Battery { Status = GetBatteryStatus(intent), Percentage = GetBatteryPercentage(intent) };
		}

		private static Models.BatteryStatus GetBatteryStatus(Intent intent)
		{
			switch ((Android.OS.BatteryStatus)intent.GetIntExtra(BatteryManager.ExtraStatus, -1))
			{
				case Android.OS.BatteryStatus.Charging:
					return Models.BatteryStatus.Charging;
				case Android.OS.BatteryStatus.Discharging:
					return Models.BatteryStatus.Discharging;
				// A full battery is reported as charging while plugged into any source, otherwise
				// as not charging.
				case Android.OS.BatteryStatus.Full:
					switch ((BatteryPlugged)intent.GetIntExtra(BatteryManager.ExtraPlugged, -1))
					{
						case BatteryPlugged.Ac:
						case BatteryPlugged.Usb:
						case BatteryPlugged.Wireless:
							return Models.BatteryStatus.Charging;
						default:
							return Models.BatteryStatus.NotCharging;
					}
				case Android.OS.BatteryStatus.NotCharging:
					return Models.BatteryStatus.NotCharging;
				case Android.OS.BatteryStatus.Unknown:
				default:
					return Models.BatteryStatus.Unknown;
			}
		}

		public static int GetBatteryPercentage(Context context)
		{
			using (var filter = new IntentFilter(Intent.ActionBatteryChanged))
			using (var intent = context.RegisterReceiver(null, filter))
			{
				return GetBatteryPercentage(intent);
			}
		}

		public static int GetBatteryPercentage(Intent intent)
		{
			var level = intent.GetIntExtra(BatteryManager.ExtraLevel, -1);
			var scale = intent.GetIntExtra(BatteryManager.ExtraScale, -1);
			// Level is scaled to a percentage, e.g. level 150 of scale 200 gives 75; missing
			// extras give -1 / -1, which yields 100.
			return (int)(level * 100.0 / scale);
		}

		/// <summary>
		/// Runs only on a connected Wi-Fi network whose SSID and BSSID both match a saved entry,
		/// with the service enabled and a port between 1024 and 32767.
		/// </summary>
		public static bool ShouldStart(Context context)
		{
			var connectivityManager = (ConnectivityManager)context.GetSystemService(ConnectivityService);
			var networkInfo = connectivityManager.ActiveNetworkInfo;
			if (networkInfo == null || networkInfo.Type != ConnectivityType.Wifi || !networkInfo.IsConnected)
			{
				return false;
			}
			var sharedPreferences = PreferenceManager.GetDefaultSharedPreferences(context);
			if (!sharedPreferences.GetBoolean("Enabled", false))
			{
				return false;
			}
			int port;
			if (!int.TryParse(sharedPreferences.GetString("Port", null), out port) || port < 1024 || port > 32767)
			{
				return false;
			}

			var wifiManager = (WifiManager)context.GetSystemService(WifiService);
			var wifiInfo = wifiManager.ConnectionInfo;
			if (wifiInfo == null)
			{
				return false;
			}

			var ssid = wifiInfo.SSID;
			var bssid = wifiInfo.BSSID;

			foreach (var s in sharedPreferences.GetStringSet("WifiNetworks", new string[0]))
			{
				WifiNetwork wn;
				if (WifiNetwork.TryParsePreferencesValue(s, out wn))
				{
					// The platform reports SSIDs wrapped in double quotes, so the stored name is
					// quoted before comparing.
					if ("\"" + wn.Ssid + "\"" == ssid && wn.Bssid == bssid)
					{
						return true;
					}
				}
			}

			return false;
		}

		public PushphoneHttpListener HttpListener { get; protected set; }

		public override StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
		{
			// A null intent means the system restarted the sticky service, so conditions are
			// rechecked and any old listener is stopped before restarting.
			if (intent == null)
			{
				if (ShouldStart(this))
				{
					if (HttpListener != null)
					{
						HttpListener.Stop();
					}
					return Start();
				}
				StopSelf();
				return StartCommandResult.NotSticky;
			}

			// The first command after creation starts the server whatever extras it carries; its
			// event is not forwarded.
			if (HttpListener == null)
			{
				return Start();
			}
			// The tasks below keep this listener, since OnDestroy may null the property first.
			var httpListener = HttpListener;

			if (intent.GetBooleanExtra("smsReceived", false))
			{
				Task.Run(async () =>
				{
					var body = intent.GetStringExtra("messageBody");
					var timestamp = Serialization._unixEpoch.AddMilliseconds(intent.GetLongExtra("timestampMillis", 0)).ToLocalTime();
					var address = intent.GetStringExtra("originatingAddress");
					// Contact lookup queries the contacts provider, which is why this runs off the
					// main thread.
					var contact = GetContactFromAddress(address);

					// The contact argument is omitted, not sent as null, when no contact matches.
					var message = new InvokeMessage("onSmsReceived", contact != null ? new object[] { address, body, timestamp, contact } : new object[] { address, body, timestamp });
					// Only sockets whose flag is true receive events.
					await Task.WhenAll(httpListener._authorizedWebSockets.Where(p => p.Value).Select(p => p.Key.SendObjectToWebSocketAsync(message)));
				});
			}
			else if (intent.GetBooleanExtra("battery", false))
			{
				Task.Run(async () =>
				{
					var status = intent.GetIntExtra("status", 0);
					var percentage = intent.GetIntExtra("percentage", -1);

					var message = new InvokeMessage("onBatteryChanged", new object[] { status, percentage });
					await Task.WhenAll(httpListener._authorizedWebSockets.Where(p => p.Value).Select(p => p.Key.SendObjectToWebSocketAsync(message)));
				});
			}
			else if (intent.GetBooleanExtra("smsSent", false))
			{
				Task.Run(async () =>
				{
					var guid = intent.GetStringExtra("guid");
					// int.MaxValue marks a missing result code.
					var resultCode = intent.GetIntExtra("resultCode", int.MaxValue);

					var message = new InvokeMessage("onSmsSent", new object[] { guid, resultCode });
					await Task.WhenAll(httpListener._authorizedWebSockets.Where(p => p.Value).Select(p => p.Key.SendObjectToWebSocketAsync(message)));
				});
			}
			else if (intent.GetBooleanExtra("smsDelivered", false))
			{
				Task.Run(async () =>
				{
					var guid = intent.GetStringExtra("guid");
					var resultCode = intent.GetIntExtra("resultCode", int.MaxValue);

					var message = new InvokeMessage("onSmsDelivered", new object[] { guid, resultCode });
					await Task.WhenAll(httpListener._authorizedWebSockets.Where(p => p.Value).Select(p => p.Key.SendObjectToWebSocketAsync(message)));
				});
			}

			return StartCommandResult.Sticky;
		}

		/// <summary>
		/// Returns null when no contact matches; photo links point to this server's own routes, not
		/// to content URIs.
		/// </summary>
		public ContactMetadata GetContactFromAddress(string address)
		{
			// A hidden number comes as an empty address, which the phone lookup refuses.
			if (string.IsNullOrEmpty(address))
				return null;
			var uri = Android.Net.Uri.WithAppendedPath(ContactsContract.PhoneLookup.ContentFilterUri, Android.Net.Uri.Encode(address));
			using (var cursor = ContentResolver.Query(uri, PHONE_LOOKUP_PROJECTION, null, null, null))
			{
				try
				{
					if (cursor.MoveToFirst())
					{
						var contact = new ContactMetadata();
						contact.Id = cursor.GetString(0);
						contact.DisplayName = cursor.GetString(1);
						contact.PhoneNumber = cursor.GetString(2);

						// Columns 4 and 5 are the photo and thumbnail URIs from the projection
						// order, so the projection and these indexes must change together.
						if (!string.IsNullOrWhiteSpace(cursor.GetString(4)))
						{
							contact.PhotoUri = "/contact/" + URLEncoder.Encode(contact.Id, "UTF-8") + "/photo";
						}
						if (!string.IsNullOrWhiteSpace(cursor.GetString(5)))
						{
							contact.PhotoThumbnailUri = "/contact/" + URLEncoder.Encode(contact.Id, "UTF-8") + "/photo-thumbnail";
						}

						return contact;
					}
				}
				finally
				{
					cursor.Close();
				}
			}
			return null;
		}

		public override void OnCreate()
		{
			_notification = new NotificationCompat.Builder(this)
				.SetContentTitle("Pushphone enabled")
				.SetOngoing(true)
				.SetPriority(NotificationCompat.PriorityHigh)
				.SetSmallIcon(Resource.Mipmap.PushphoneNotification)
				.SetContentIntent(PendingIntent.GetActivity(this, 0, new Intent(this, typeof(MainActivity)), 0));
		}

		/// <summary>
		/// Rechecks preferences because this is also reached by commands that skipped ShouldStart.
		/// </summary>
		private StartCommandResult Start()
		{
			var sharedPreferences = PreferenceManager.GetDefaultSharedPreferences(this);
			if (!sharedPreferences.GetBoolean("Enabled", false))
			{
				StopSelf();
				return StartCommandResult.NotSticky;
			}
			int port;
			if (!int.TryParse(sharedPreferences.GetString("Port", null), out port) || port < 1024 || port > 32767)
			{
				StopSelf();
				return StartCommandResult.NotSticky;
			}

			HttpListener = new PushphoneHttpListener(this, port);
			HttpListener.Start();

			// Each lock, listener and receiver is created only once, so repeated starts do not
			// acquire or register twice; OnDestroy releases them.
			if (_wakeLock == null)
			{
				var powerManager = (PowerManager)GetSystemService(PowerService);
				_wakeLock = powerManager.NewWakeLock(WakeLockFlags.Partial, "Pushphone");
				_wakeLock.Acquire();
			}

			var wifiManager = (WifiManager)GetSystemService(WifiService);
			if (wifiManager != null && _wifiLock == null)
			{
				_wifiLock = wifiManager.CreateWifiLock(WifiMode.Full, "Pushphone");
				_wifiLock.Acquire();
			}

			if (_phoneStateListener == null)
			{
				var telephonyManager = (TelephonyManager)GetSystemService(TelephonyService);
				telephonyManager.Listen(_phoneStateListener = new PushphonePhoneStateListener(this), PhoneStateListenerFlags.CallState);
			}

			if (_smsSentBroadcastReceiver == null)
			{
				RegisterReceiver(_smsSentBroadcastReceiver = new SmsSentBroadcastReceiver(), new IntentFilter("SMS_SENT"));
			}
			if (_smsDeliveredBroadcastReceiver == null)
			{
				RegisterReceiver(_smsDeliveredBroadcastReceiver = new SmsDeliveredBroadcastReceiver(), new IntentFilter("SMS_DELIVERED"));
			}
			if (_batteryBroadcastReceiver == null)
			{
				RegisterReceiver(_batteryBroadcastReceiver = new BatteryBroadcastReceiver(), new IntentFilter(Intent.ActionBatteryChanged));
			}

			var endpoint = (IPEndPoint)HttpListener.LocalEndpoint;
			_notification.SetContentText("http://" + endpoint.Address + ":" + port);
			_notification.SetSubText("0 clients");

			// Notification id 1 must match the id used in SetClients so updates replace the
			// foreground notification.
			StartForeground(1, _notification.Build());

			Toast.MakeText(this, "Pushphone enabled:\nhttp://" + endpoint.Address + ":" + port, ToastLength.Long).Show();
			return StartCommandResult.Sticky;
		}

		/// <summary>
		/// Updates the client count shown in the notification, using singular wording for exactly
		/// one.
		/// </summary>
		public void SetClients(int clients)
		{
			if (clients == 1)
			{
				_notification.SetSubText("1 client");
			}
			else
			{
				_notification.SetSubText(clients + " clients");
			}
			var notification = _notification.Build();
			notification.Flags |= NotificationFlags.NoClear;
			var notificationManager = (NotificationManager)GetSystemService(NotificationService);
			notificationManager.Notify(1, notification);
		}

		public override void OnDestroy()
		{
			// Teardown mirrors Start; each field is nulled so a second OnDestroy does nothing.
			if (HttpListener != null)
			{
				HttpListener.Stop();
				HttpListener = null;
			}
			if (_wakeLock != null)
			{
				_wakeLock.Release();
				_wakeLock = null;
			}
			if (_wifiLock != null)
			{
				_wifiLock.Release();
				_wifiLock = null;
			}
			if (_phoneStateListener != null)
			{
				var telephonyManager = (TelephonyManager)GetSystemService(TelephonyService);
				telephonyManager.Listen(_phoneStateListener, PhoneStateListenerFlags.None);
				_phoneStateListener = null;
			}
			if (_smsSentBroadcastReceiver != null)
			{
				UnregisterReceiver(_smsSentBroadcastReceiver);
				_smsSentBroadcastReceiver = null;
			}
			if (_smsDeliveredBroadcastReceiver != null)
			{
				UnregisterReceiver(_smsDeliveredBroadcastReceiver);
				_smsDeliveredBroadcastReceiver = null;
			}
			if (_batteryBroadcastReceiver != null)
			{
				UnregisterReceiver(_batteryBroadcastReceiver);
				_batteryBroadcastReceiver = null;
			}
		}

		/// <summary>
		/// Binding is not supported; the service is driven only through start intents.
		/// </summary>
		public override IBinder OnBind(Intent intent)
		{
			return null;
		}
	}
}
