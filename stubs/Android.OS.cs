// A stand-in for Android's API: the device's OS, battery, power, storage, Wi-Fi and telephony, as the host sets them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Android.App;
using Android.Runtime;
using Android.StandIn;

namespace Android.OS
{
	public enum BatteryStatus
	{
		Unknown = 1, Charging = 2, Discharging = 3, NotCharging = 4, Full = 5,
	}

	[Flags]
	public enum BatteryPlugged
	{
		Ac = 1, Usb = 2, Wireless = 4,
	}

	public class BatteryManager : Java.Lang.Object
	{
		public const string ExtraStatus = "status";
		public const string ExtraPlugged = "plugged";
		public const string ExtraLevel = "level";
		public const string ExtraScale = "scale";
	}

	public sealed class Bundle : Java.Lang.Object
	{
		internal readonly Dictionary<string, object> _values = new Dictionary<string, object>();

		public Java.Lang.Object Get(string key) => Java.Lang.Object.Wrap(_values.GetValueOrDefault(key));
		public string GetString(string key) => _values.GetValueOrDefault(key) as string;
	}

	public interface IBinder
	{
	}

	public static class Build
	{
		public static string Model => Device.Model;
		public static string Manufacturer => Device.Manufacturer;
	}

	public static class Environment
	{
		public const string DirectoryDcim = "DCIM";
		public const string DirectoryPictures = "Pictures";
		public const string DirectoryMusic = "Music";
		public const string DirectoryDownloads = "Download";
		public const string DirectoryDocuments = "Documents";
		public const string DirectoryMovies = "Movies";

		public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new Java.IO.File(Path.Combine(Device.SdCard, type));
	}

	public static class Process
	{
		/// <summary>
		/// Always 10000 here, whereas Android returns the app's own uid.
		/// </summary>
		public static int MyUid() => 10000;
	}

	[Flags]
	public enum WakeLockFlags
	{
		Partial = 1,
	}

	public class PowerManager : Java.Lang.Object
	{
		public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag) => new WakeLock();

		public sealed class WakeLock : Java.Lang.Object
		{
			/// <summary>
			/// Acquire and Release do nothing and keep no count, so an extra Release does not throw
			/// here as it does on Android's reference-counted lock.
			/// </summary>
			public void Acquire()
			{
			}

			public void Release()
			{
			}
		}
	}
}

namespace Android.Net
{
	public enum ConnectivityType
	{
		Mobile = 0, Wifi = 1,
	}

	public class ConnectivityManager : Java.Lang.Object
	{
		public NetworkInfo ActiveNetworkInfo => Device.Ssid == null ? null : new NetworkInfo();
	}

	public class NetworkInfo : Java.Lang.Object
	{
		public ConnectivityType Type => ConnectivityType.Wifi;
		public bool IsConnected => true;
	}
}

namespace Android.Net.Wifi
{
	public enum WifiMode
	{
		Full = 1,
	}

	public class WifiManager : Java.Lang.Object
	{
		public WifiInfo ConnectionInfo => new WifiInfo();

		public IList<ScanResult> ScanResults => Device.Ssid == null ? new ScanResult[0] : new[] { new ScanResult { Ssid = Device.Ssid, Bssid = Device.Bssid } };

		public WifiLock CreateWifiLock(WifiMode lockType, string tag) => new WifiLock();

		public sealed class WifiLock : Java.Lang.Object
		{
			public void Acquire()
			{
			}

			public void Release()
			{
			}
		}
	}

	/// <summary>As Android: the SSID in double quotes, the IPv4 address (Device.IpAddress) as a little-endian int.</summary>
	public class WifiInfo : Java.Lang.Object
	{
		public string SSID { get; } = Device.Ssid == null ? "<unknown ssid>" : "\"" + Device.Ssid + "\"";
		public string BSSID { get; } = Device.Ssid == null ? null : Device.Bssid;
		public int IpAddress { get; } = Device.Ssid == null ? 0 : BitConverter.ToInt32(Device.IpAddress.GetAddressBytes());
	}

	public class ScanResult : Java.Lang.Object
	{
		public string Ssid { get; set; }
		public string Bssid { get; set; }
	}
}

namespace Android.Telephony
{
	public enum CallState
	{
		Idle = 0, Ringing = 1, Offhook = 2,
	}

	[Flags]
	public enum PhoneStateListenerFlags
	{
		None = 0, CallState = 0x20,
	}

	public class PhoneStateListener : Java.Lang.Object
	{
		public virtual void OnCallStateChanged([GeneratedEnum] CallState state, string incomingNumber)
		{
		}
	}

	public class TelephonyManager : Java.Lang.Object
	{
		CallState _callState;
		readonly List<PhoneStateListener> _listeners = new List<PhoneStateListener>();

		public string SimCountryIso => Device.SimCountryIso;

		/// <summary>
		/// Unlike Android, registering does not report the current call state at once; the listener
		/// hears only later changes.
		/// </summary>
		public void Listen(PhoneStateListener listener, PhoneStateListenerFlags events)
		{
			lock (Device.MainThread)
			{
				_listeners.Remove(listener);
				if (events.HasFlag(PhoneStateListenerFlags.CallState))
					_listeners.Add(listener);
			}
		}

		internal void SetCallState(CallState state, string number)
		{
			_callState = state;
			foreach (var listener in _listeners.ToArray())
				listener.OnCallStateChanged(state, number ?? "");
		}

		/// <summary>Hidden, reached through JNI: its endCall() hangs up (the state turns idle soon); false when there is no call.</summary>
		object getITelephony() => new ITelephony { _telephony = this };

		sealed class ITelephony
		{
			internal TelephonyManager _telephony;

			bool endCall()
			{
				if (_telephony._callState == CallState.Idle)
					return false;
				Device.Post(() => _telephony.SetCallState(CallState.Idle, ""));
				return true;
			}
		}
	}

	public sealed class SmsManager : Java.Lang.Object
	{
		public static SmsManager Default { get; } = new SmsManager();

		/// <summary>Only sends: reports the message sent and delivered; writing it to the sent box is left to the app.</summary>
		public void SendTextMessage(string destinationAddress, string scAddress, string text, PendingIntent sentIntent, PendingIntent deliveryIntent)
		{
			if (string.IsNullOrEmpty(destinationAddress) || string.IsNullOrEmpty(text))
				throw new ArgumentException(string.IsNullOrEmpty(text) ? "Invalid message body" : "Invalid destinationAddress");
			sentIntent?.Send(Result.Ok);
			deliveryIntent?.Send(Result.Ok);
		}
	}

	/// <summary>Reads the stand-in's PDU: the address (length-prefixed UTF-8), the time (8 bytes, ms), the body (UTF-8).</summary>
	public sealed class SmsMessage : Java.Lang.Object
	{
		public string OriginatingAddress { get; private set; }
		public long TimestampMillis { get; private set; }
		public string MessageBody { get; private set; }

		public static SmsMessage CreateFromPdu(byte[] pdu, string format)
		{
			using (var reader = new BinaryReader(new MemoryStream(pdu)))
				return new SmsMessage { OriginatingAddress = reader.ReadString(), TimestampMillis = reader.ReadInt64(), MessageBody = Encoding.UTF8.GetString(reader.ReadBytes(pdu.Length)) };
		}

		internal static byte[] Pdu(string address, long timestampMillis, string body)
		{
			var stream = new MemoryStream();
			using (var writer = new BinaryWriter(stream))
			{
				writer.Write(address);
				writer.Write(timestampMillis);
				writer.Write(Encoding.UTF8.GetBytes(body));
			}
			return stream.ToArray();
		}
	}
}
