// A stand-in for Android's API: activities, services, notifications, dialogs, toasts and the preference screen, run in-process and printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.StandIn;

namespace Android.App
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public bool MainLauncher { get; set; }
		public string Icon { get; set; }
		public LaunchMode LaunchMode { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ServiceAttribute : Attribute
	{
		public bool Enabled { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class IntentFilterAttribute : Attribute
	{
		public IntentFilterAttribute(string[] actions) => Actions = actions;

		public string[] Actions { get; }
	}

	public enum Result
	{
		Canceled = 0, Ok = -1,
	}

	public enum StartCommandResult
	{
		Sticky = 1, NotSticky = 2,
	}

	[Flags]
	public enum StartCommandFlags
	{
		Redelivery = 1, Retry = 2,
	}

	[Flags]
	public enum PendingIntentFlags
	{
		UpdateCurrent = 0x08000000,
	}

	[Flags]
	public enum NotificationFlags
	{
		NoClear = 0x20,
	}

	public class Activity : Context
	{
		protected virtual void OnCreate(Bundle savedInstanceState)
		{
		}

		protected virtual void OnDestroy()
		{
		}

		internal void Create() => OnCreate(null);
		internal void Destroy() => OnDestroy();
	}

	public abstract class Service : Context
	{
		internal int _lastStartId, _foregroundId;

		public virtual void OnCreate()
		{
		}

		public virtual StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId) => StartCommandResult.Sticky;

		public virtual void OnDestroy()
		{
		}

		public abstract IBinder OnBind(Intent intent);

		/// <summary>The service is destroyed after the current main-thread work.</summary>
		public void StopSelf() => Device.Post(() => Device.StopService(GetType(), this));

		public void StartForeground(int id, Notification notification)
		{
			_foregroundId = id;
			Device.Print("[notification " + id + "] " + notification);
		}
	}

	public class Application : Context
	{
		public static Android.Content.Context Context { get; internal set; }
	}

	public class AlertDialog : Java.Lang.Object
	{
		string _title, _message, _button;

		public void Show() => Device.Print("[dialog] " + _title + "\n" + _message + "\n[" + _button + "]");

		public class Builder : Java.Lang.Object
		{
			readonly AlertDialog _dialog = new AlertDialog();

			public Builder(Context context)
			{
			}

			Builder Set(Action set)
			{
				set();
				return this;
			}

			public Builder SetIcon(int iconId) => this;
			public Builder SetTitle(string title) => Set(() => _dialog._title = title);
			public Builder SetMessage(string message) => Set(() => _dialog._message = message);
			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Set(() => _dialog._button = text);
			public AlertDialog Create() => _dialog;
		}
	}

	public class Notification : Java.Lang.Object
	{
		internal string[] _texts;

		public NotificationFlags Flags { get; set; }

		public override string ToString() => string.Join(" | ", _texts.Where(s => s != null));
	}

	public class NotificationManager : Java.Lang.Object
	{
		public void Notify(int id, Notification notification) => Device.Print("[notification " + id + "] " + notification);
	}

	/// <summary>Hidden, reached through JNI: a mode for each op, uid and package; an op not yet set is MODE_IGNORED (1).</summary>
	public sealed class AppOpsManager : Java.Lang.Object
	{
		readonly Dictionary<(int, int, string), int> _modes = new Dictionary<(int, int, string), int>();

		int checkOp(int op, int uid, string packageName)
		{
			lock (_modes)
				return _modes.GetValueOrDefault((op, uid, packageName), 1);
		}

		void setMode(int op, int uid, string packageName, int mode)
		{
			lock (_modes)
				_modes[(op, uid, packageName)] = mode;
		}
	}

	public sealed class PendingIntent : Java.Lang.Object
	{
		Action<Result> _send;

		public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent { _send = code => Device.Broadcast(intent, code) };
		public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent { _send = code => Device.StartActivity(intent.Component) };

		/// <summary>Broadcasts the intent with that result code, or starts its activity, soon.</summary>
		public void Send(Result code) => Device.Post(() => _send(code));
	}
}

namespace Android.Widget
{
	public enum ToastLength
	{
		Short = 0, Long = 1,
	}

	public class Toast : Java.Lang.Object
	{
		string _text;

		public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast { _text = text };

		public void Show() => Device.Print("[toast] " + _text);
	}
}

namespace Android.Preferences
{
	public class PreferenceManager : Java.Lang.Object
	{
		public static ISharedPreferences GetDefaultSharedPreferences(Context context) => Device.Preferences;
	}

	public class PreferenceActivity : Android.App.Activity
	{
		static readonly XNamespace _android = "http://schemas.android.com/apk/res/android";
		internal readonly List<Preference> _preferences = new List<Preference>();

		/// <summary>Reads Resources/xml/NAME.xml (NAME: the id's constant in Resource.Xml) and stores the defaults of unset keys.</summary>
		public void AddPreferencesFromResource(int preferencesResId)
		{
			var xml = GetType().Assembly.GetTypes().First(t => t.Name == "Xml" && t.DeclaringType?.Name == "Resource");
			string name = xml.GetFields().First(f => Equals(f.GetRawConstantValue(), preferencesResId)).Name;
			var defaults = new Dictionary<string, object>();
			foreach (var element in XDocument.Load(Path.Combine(Device.AppFolder, "Resources", "xml", name + ".xml")).Root.Elements())
			{
				var preference = element.Name.LocalName switch
				{
					"SwitchPreference" => new SwitchPreference(),
					"EditTextPreference" => new EditTextPreference(),
					"MultiSelectListPreference" => new MultiSelectListPreference(),
					_ => new Preference(),
				};
				preference.Key = (string)element.Attribute(_android + "key");
				preference.Title = (string)element.Attribute(_android + "title");
				string defaultValue = (string)element.Attribute(_android + "defaultValue");
				if (defaultValue != null && !Device.Preferences.Contains(preference.Key))
					defaults[preference.Key] = preference.Edit(defaultValue);
				_preferences.Add(preference);
			}
			Device.Preferences.Save(defaults, false);
		}

		public Preference FindPreference(string key) => _preferences.FirstOrDefault(p => p.Key == key);
	}

	public class Preference : Java.Lang.Object
	{
		public string Key { get; set; }
		public string Title { get; set; }

		internal virtual object Edit(string text) => text;

		public override string ToString() => Title + " [" + Key + "]: " + Device.Preferences.GetString(Key, "");
	}

	public class SwitchPreference : Preference
	{
		internal override object Edit(string text) => bool.Parse(text);

		public override string ToString() => Title + " [" + Key + "]: " + (Device.Preferences.GetBoolean(Key, false) ? "on" : "off");
	}

	public class EditTextPreference : Preference
	{
	}

	public class MultiSelectListPreference : Preference
	{
		string[] _entries = new string[0], _entryValues = new string[0];

		public void SetEntries(string[] entries) => _entries = entries;
		public void SetEntryValues(string[] entryValues) => _entryValues = entryValues;

		ICollection<string> Values => Device.Preferences.GetStringSet(Key, new string[0]);

		/// <summary>The input is the number of an entry (from 1), which is toggled.</summary>
		internal override object Edit(string text)
		{
			var values = new HashSet<string>(Values);
			if (!values.Remove(_entryValues[int.Parse(text) - 1]))
				values.Add(_entryValues[int.Parse(text) - 1]);
			return values;
		}

		public override string ToString() => Title + " [" + Key + "]:" + string.Concat(_entries.Select((entry, i) => "\n  " + (i + 1) + ". [" + (Values.Contains(_entryValues[i]) ? "x" : " ") + "] " + entry));
	}
}

namespace Android.Support.V4.App
{
	public class NotificationCompat : Java.Lang.Object
	{
		public const int PriorityHigh = 1;

		public class Builder : Java.Lang.Object
		{
			readonly string[] _texts = new string[3];

			public Builder(Context context)
			{
			}

			Builder Set(int index, string text)
			{
				_texts[index] = text;
				return this;
			}

			public Builder SetContentTitle(string title) => Set(0, title);
			public Builder SetContentText(string text) => Set(1, text);
			public Builder SetSubText(string text) => Set(2, text);
			public Builder SetOngoing(bool ongoing) => this;
			public Builder SetPriority(int pri) => this;
			public Builder SetSmallIcon(int icon) => this;
			public Builder SetContentIntent(Android.App.PendingIntent intent) => this;
			public Android.App.Notification Build() => new Android.App.Notification { _texts = (string[])_texts.Clone() };
		}
	}
}

namespace Android.Support.V4.Content
{
	public class ContextCompat : Java.Lang.Object
	{
	}
}

namespace Android.Views
{
	public class View : Java.Lang.Object
	{
	}
}
