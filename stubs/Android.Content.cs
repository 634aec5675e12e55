// A stand-in for Android's API: contexts, intents, broadcast receivers, shared preferences, packages and assets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.StandIn;

namespace Android.Content
{
	/// <summary>Every context is the one device's.</summary>
	public abstract class Context : Java.Lang.Object
	{
		public const string ConnectivityService = "connectivity";
		public const string WifiService = "wifi";
		public const string TelephonyService = "phone";
		public const string PowerService = "power";
		public const string NotificationService = "notification";
		public const string AppOpsService = "appops";

		ContentResolver _contentResolver;

		public ContentResolver ContentResolver => _contentResolver ??= new ContentResolver(this);
		public string PackageName => Device.PackageName;
		public PackageManager PackageManager => new PackageManager();
		public AssetManager Assets => new AssetManager();

		/// <summary>The device's manager of that name; null for one that the stand-in lacks.</summary>
		public Java.Lang.Object GetSystemService(string name) => Device.SystemServices.GetValueOrDefault(name);

		public void StartService(Intent service) => Device.StartService(service);
		public bool StopService(Intent name) => Device.StopService(name.Component);

		/// <summary>Returns the last sticky broadcast that the filter matches; a receiver gets it too, soon.</summary>
		public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) => Device.RegisterReceiver(receiver, this, filter);
		public void UnregisterReceiver(BroadcastReceiver receiver) => Device.UnregisterReceiver(receiver);
	}

	public class Intent : Java.Lang.Object
	{
		public const string ActionBatteryChanged = "android.intent.action.BATTERY_CHANGED";

		public Intent(string action) => Action = action;
		public Intent(Context packageContext, Type type) => Component = type;

		public string Action { get; }
		internal Type Component { get; }
		public Bundle Extras { get; private set; }

		public Intent PutExtra(string name, string value) => Put(name, value);
		public Intent PutExtra(string name, bool value) => Put(name, value);
		public Intent PutExtra(string name, int value) => Put(name, value);
		public Intent PutExtra(string name, long value) => Put(name, value);

		internal Intent Put(string name, object value)
		{
			(Extras ??= new Bundle())._values[name] = value;
			return this;
		}

		public string GetStringExtra(string name) => Extras?.GetString(name);
		public bool GetBooleanExtra(string name, bool defaultValue) => Extra(name, defaultValue);
		public int GetIntExtra(string name, int defaultValue) => Extra(name, defaultValue);
		public long GetLongExtra(string name, long defaultValue) => Extra(name, defaultValue);

		/// <summary>As Android, a value of another type gives the default.</summary>
		T Extra<T>(string name, T defaultValue) => Extras?._values.GetValueOrDefault(name) is T t ? t : defaultValue;
	}

	public class IntentFilter : Java.Lang.Object
	{
		public IntentFilter(string action) => Action = action;

		internal string Action { get; }
	}

	public abstract class BroadcastReceiver : Java.Lang.Object
	{
		public Result ResultCode { get; set; }

		public abstract void OnReceive(Context context, Intent intent);
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BroadcastReceiverAttribute : Attribute
	{
	}

	public class DialogClickEventArgs : EventArgs
	{
	}

	public interface ISharedPreferences : IDisposable
	{
		bool GetBoolean(string key, bool defValue);
		string GetString(string key, string defValue);
		ICollection<string> GetStringSet(string key, ICollection<string> defValues);
		ISharedPreferencesEditor Edit();
		void RegisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener);
		void UnregisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener);
	}

	public interface ISharedPreferencesEditor : IDisposable
	{
		ISharedPreferencesEditor PutBoolean(string key, bool value);
		ISharedPreferencesEditor PutString(string key, string value);
		bool Commit();
	}

	public interface ISharedPreferencesOnSharedPreferenceChangeListener
	{
		void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key);
	}

	/// <summary>Booleans, strings and string sets, kept in a JSON file.</summary>
	sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
	{
		readonly string _path;
		readonly Dictionary<string, object> _values = new Dictionary<string, object>();
		readonly List<ISharedPreferencesOnSharedPreferenceChangeListener> _listeners = new List<ISharedPreferencesOnSharedPreferenceChangeListener>();

		internal SharedPreferences(string path)
		{
			_path = path;
			if (File.Exists(path))
				using (var document = JsonDocument.Parse(File.ReadAllText(path)))
					foreach (var p in document.RootElement.EnumerateObject())
						_values[p.Name] = p.Value.ValueKind == JsonValueKind.Array ? new HashSet<string>(p.Value.EnumerateArray().Select(e => e.GetString())) : p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetBoolean();
		}

		T Get<T>(string key, T defValue)
		{
			lock (_values)
				return _values.TryGetValue(key, out object value) ? (T)value : defValue;
		}

		internal bool Contains(string key) => Get<object>(key, null) != null;
		public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
		public string GetString(string key, string defValue) => Get(key, defValue);
		public ICollection<string> GetStringSet(string key, ICollection<string> defValues) => Get<HashSet<string>>(key, null)?.ToList() ?? defValues;
		public ISharedPreferencesEditor Edit() => new Editor { _preferences = this };

		/// <summary>
		/// Listeners are held strongly here, whereas Android keeps only weak references, so there a
		/// listener that nothing else holds may stop hearing changes.
		/// </summary>
		public void RegisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener)
		{
			lock (_listeners)
				if (!_listeners.Contains(listener))
					_listeners.Add(listener);
		}

		public void UnregisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener)
		{
			lock (_listeners)
				_listeners.Remove(listener);
		}

		/// <summary>Stores the changes (null removes) and writes the file; the listeners hear of each changed key on the main thread.</summary>
		internal void Save(Dictionary<string, object> changes, bool notify)
		{
			var changed = new List<string>();
			lock (_values)
			{
				foreach (var (key, value) in changes)
				{
					_values.TryGetValue(key, out object old);
					if (Equals(old, value) || old is HashSet<string> a && value is HashSet<string> b && a.SetEquals(b))
						continue;
					if (value == null)
						_values.Remove(key);
					else
						_values[key] = value;
					changed.Add(key);
				}
				File.WriteAllText(_path, JsonSerializer.Serialize(_values));
			}
			ISharedPreferencesOnSharedPreferenceChangeListener[] listeners;
			lock (_listeners)
				listeners = notify ? _listeners.ToArray() : new ISharedPreferencesOnSharedPreferenceChangeListener[0];
			Action notifyListeners = () =>
			{
				foreach (string key in changed)
					foreach (var listener in listeners)
						listener.OnSharedPreferenceChanged(this, key);
			};
			if (Monitor.IsEntered(Device.MainThread))
				notifyListeners();
			else
				Device.Post(notifyListeners);
		}

		sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
		{
			internal SharedPreferences _preferences;
			readonly Dictionary<string, object> _changes = new Dictionary<string, object>();

			ISharedPreferencesEditor Put(string key, object value)
			{
				_changes[key] = value;
				return this;
			}

			public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
			public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);

			/// <summary>
			/// Always returns true here; a failed write throws from File.WriteAllText instead of
			/// giving false as Android's commit does.
			/// </summary>
			public bool Commit()
			{
				_preferences.Save(new Dictionary<string, object>(_changes), true);
				_changes.Clear();
				return true;
			}
		}
	}
}

namespace Android.Content.PM
{
	public enum LaunchMode
	{
		Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3,
	}

	[Flags]
	public enum PackageInfoFlags
	{
		Activities = 1,
	}

	/// <summary>Knows the app's own package, from its manifest.</summary>
	public class PackageManager : Java.Lang.Object
	{
		/// <summary>
		/// An unknown package throws a plain Throwable that names NameNotFoundException only in its
		/// message, whereas Android throws PackageManager.NameNotFoundException.
		/// </summary>
		public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags) => packageName == Device.PackageName ? new PackageInfo { VersionName = Device.VersionName } : throw new Java.Lang.Throwable("NameNotFoundException: " + packageName);
	}

	public class PackageInfo : Java.Lang.Object
	{
		public string VersionName { get; set; }
	}
}

namespace Android.Content.Res
{
	/// <summary>The app's Assets folder.</summary>
	public sealed class AssetManager : Java.Lang.Object
	{
		public Stream Open(string fileName)
		{
			string folder = Path.Combine(Device.AppFolder, "Assets"), path = Path.GetFullPath(Path.Combine(folder, fileName));
			return path.StartsWith(folder + Path.DirectorySeparatorChar) && File.Exists(path) ? File.OpenRead(path) : throw new Java.IO.FileNotFoundException(fileName);
		}
	}
}
