// A stand-in for Android's API: the content providers' contracts (contacts, telephony, media, settings) and the ringtone manager.
using System.Globalization;
using System.IO;
using Android.Content;
using Android.Database;
using Android.Graphics;
using Uri = Android.Net.Uri;

namespace Android.Provider
{
	/// <summary>
	/// Settings.System.DefaultNotificationUri and RingtoneManager below:
	/// GetActualDefaultRingtoneUri ignores both arguments and always gives the settings URI.
	/// Android returns the sound actually set for that type, or null when none is set.
	/// </summary>
	public static class ContactsContract
	{
		public static class Contacts
		{
			public static Uri ContentLookupUri { get; } = Uri.Parse("content://com.android.contacts/contacts/lookup");

			/// <summary>content://com.android.contacts/contacts/&lt;_id&gt; of the contact with that lookup URI; null when there is none.</summary>
			public static Uri LookupContact(ContentResolver resolver, Uri lookupUri)
			{
				using (ICursor cursor = resolver.Query(lookupUri, new[] { "_id" }, null, null, null))
					return cursor.MoveToFirst() ? Uri.Parse("content://com.android.contacts/contacts/" + cursor.GetLong(0).ToString(CultureInfo.InvariantCulture)) : null;
			}

			public static class InterfaceConsts
			{
				public const string LookupKey = "lookup";
				public const string DisplayName = "display_name";
				public const string PhotoUri = "photo_uri";
				public const string PhotoThumbUri = "photo_thumb_uri";
				public const string ContactLastUpdatedTimestamp = "contact_last_updated_timestamp";
			}
		}

		public static class PhoneLookup
		{
			public static Uri ContentFilterUri { get; } = Uri.Parse("content://com.android.contacts/phone_lookup");

			public static class InterfaceConsts
			{
				public const string LookupKey = "lookup";
				public const string DisplayName = "display_name";
				public const string Number = "number";
				public const string NormalizedNumber = "normalized_number";
				public const string PhotoUri = "photo_uri";
				public const string PhotoThumbnailUri = "photo_thumb_uri";
			}
		}

		public static class CommonDataKinds
		{
			public static class Phone
			{
				public static Uri ContentUri { get; } = Uri.Parse("content://com.android.contacts/data/phones");
				public const string Number = "data1";
			}
		}
	}

	public static class Telephony
	{
		public static class Sms
		{
			public static Uri ContentUri { get; } = Uri.Parse("content://sms");

			public static class InterfaceConsts
			{
				public const string Id = "_id";
				public const string Type = "type";
				public const string Address = "address";
				public const string Body = "body";
				public const string Date = "date";
				public const string DateSent = "date_sent";
			}
		}

		public static class Threads
		{
			public static Uri ContentUri { get; } = Uri.Parse("content://mms-sms/conversations");
		}

		public static class MmsSms
		{
			public static Uri SearchUri { get; } = Uri.Parse("content://mms-sms/search");
		}
	}

	public static class MediaStore
	{
		public static class Images
		{
			public static class Media
			{
				public static Uri ExternalContentUri { get; } = Uri.Parse("content://media/external/images/media");
			}

			public static class Thumbnails
			{
				/// <summary>The image's own bytes (no renderer here); null when there is no such image.</summary>
				public static Bitmap GetThumbnail(ContentResolver cr, long origId, ThumbnailKind kind, object options)
				{
					using (ICursor cursor = cr.Query(Media.ExternalContentUri, new[] { "_data" }, "_id = ?", new[] { origId.ToString(CultureInfo.InvariantCulture) }, null))
						return cursor.MoveToFirst() && File.Exists(cursor.GetString(0)) ? new Bitmap(File.ReadAllBytes(cursor.GetString(0))) : null;
				}
			}
		}
	}

	public enum ThumbnailKind
	{
		MiniKind = 1,
	}

	public static class Settings
	{
		public static class System
		{
			public static Uri DefaultNotificationUri { get; } = Uri.Parse("content://settings/system/notification_sound");
		}
	}
}

namespace Android.Media
{
	public static class RingtoneManager
	{
		public static Uri GetActualDefaultRingtoneUri(Context context, RingtoneType type)
		{
			return Uri.Parse("content://settings/system/ringtone");
		}
	}

	public enum RingtoneType
	{
		Ringtone = 1,
	}
}
