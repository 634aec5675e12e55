/*
 * Serves a phone's files, contacts, messages, media and settings to a browser client over HTTP and
 * a WebSocket. GET requests are routed by their decoded URI to bundled assets, contact photos,
 * image previews, files and folders, sounds and the wallpaper, and most of these routes need an
 * authorized WebSocket from the same IP address; POST uploads one file into a folder. After the
 * upgrade to the "Pushphone" subprotocol, each binary message names a method, a task id and
 * arguments, and is dispatched by reflection to a public method marked with
 * CallableWebSocketMethodAttribute; the result or error is sent back tagged with that task id.
 * LogIn or LogInWithToken marks the socket authorized and issues a fresh token, and AfterClose
 * offers that token for ten seconds so a reconnecting client can log in without the password. The
 * shared state lives on the listener: the token pool, the per-socket authorization flags, the
 * per-IP sets of authorized sockets and the socket count.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Provider;
using Android.Telephony;
using Java.Net;
using Org.Json;
using Pushphone.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AndroidApplication = Android.App.Application;
using AndroidFile = Java.IO.File;

namespace Pushphone
{
	class PushphoneHttpRequest : HttpRequest
	{
		/// <summary>
		/// Forwards OnReceive to a delegate and passes the receiver instance along with the context
		/// and intent, so the callback has a reference to the receiver that fired.
		/// </summary>
		class BroadcastReceiverLambda : BroadcastReceiver
		{
			Action<BroadcastReceiverLambda, Context, Intent> _onReceive;
			public BroadcastReceiverLambda(Action<BroadcastReceiverLambda, Context, Intent> onReceive)
			{
				_onReceive = onReceive;
			}
			public override void OnReceive(Context context, Intent intent)
			{
				_onReceive(this, context, intent);
			}
		}

		/// <summary>
		/// Column order matters because GetContacts reads by index: 0 is the lookup key, 1 the
		/// display name, 2 the number, 4 the photo URI and 5 the thumbnail URI.
		/// </summary>
		static string[] CONTACTS_PROJECTION = { ContactsContract.Contacts.InterfaceConsts.LookupKey, ContactsContract.Contacts.InterfaceConsts.DisplayName, ContactsContract.CommonDataKinds.Phone.Number, "data4", ContactsContract.Contacts.InterfaceConsts.PhotoUri, ContactsContract.Contacts.InterfaceConsts.PhotoThumbUri };
		static Android.Net.Uri SMS_URI = Telephony.Sms.ContentUri;
		/// <summary>
		/// GetSmsesAndMmses reads these columns by position, 0 to 5, so reordering this array
		/// changes which field each value lands in.
		/// </summary>
		static string[] SMS_PROJECTION = { Telephony.Sms.InterfaceConsts.Id, Telephony.Sms.InterfaceConsts.Type, Telephony.Sms.InterfaceConsts.Address, Telephony.Sms.InterfaceConsts.Body, Telephony.Sms.InterfaceConsts.Date, Telephony.Sms.InterfaceConsts.DateSent };
		/// <summary>
		/// Conversation list URI with the "simple" query parameter set; GetTelephonyThreads queries
		/// it with ALL_THREADS_PROJECTION, newest first.
		/// </summary>
		static Android.Net.Uri ALL_THREADS_URI = Telephony.Threads.ContentUri.BuildUpon().AppendQueryParameter("simple", "true").Build();
		/// <summary>
		/// GetTelephonyThreads reads column 0 of this table as the numeric address id and column 1
		/// as the address text.
		/// </summary>
		static Android.Net.Uri ALL_CANONICAL = Android.Net.Uri.Parse("content://mms-sms/canonical-addresses");
		/// <summary>
		/// GetTelephonyThreads reads indexes 0 (_id), 1 (date), 3 (space-separated recipient_ids),
		/// 4 (snippet) and 6 (read), so these positions must stay fixed.
		/// </summary>
		static string[] ALL_THREADS_PROJECTION = { "_id", "date", "message_count", "recipient_ids", "snippet", "snippet_cs", "read", "error", "has_attachment" };

		/// <summary>
		/// Marks a public instance method as callable from the WebSocket; _callableWebSocketMethods
		/// collects the marked methods, and the dispatcher refuses methods with
		/// RequiresAuthorization until this socket's _authorizedWebSockets flag is true. The
		/// default is true.
		/// </summary>
		class CallableWebSocketMethodAttribute : Attribute
		{
			public bool RequiresAuthorization;

			public CallableWebSocketMethodAttribute(bool requiresAuthorization = true)
			{
				RequiresAuthorization = requiresAuthorization;
			}
		}

		/// <summary>
		/// Maps a SIM country ISO code to its calling code without a plus sign. The comparer is
		/// ordinal, so lookups are case-sensitive and only lower-case keys match; several keys
		/// share a value, e.g. "us", "ca" and "pr" all give "1". LogIn leaves CallingCode null when
		/// the ISO code is not a key.
		/// </summary>
		internal static Dictionary<string, string> _callingCodes = new Dictionary<string, string>(StringComparer.Ordinal)
		{
			{ "ad", "376" },
			{ "ae", "971" },
			{ "af", "93" },
			{ "al", "355" },
			{ "am", "374" },
			{ "an", "599" },
			{ "ao", "244" },
			{ "aq", "672" },
			{ "ar", "54" },
			{ "at", "43" },
			{ "au", "61" },
			{ "aw", "297" },
			{ "az", "994" },
			{ "ba", "387" },
			{ "bd", "880" },
			{ "be", "32" },
			{ "bf", "226" },
			{ "bg", "359" },
			{ "bh", "973" },
			{ "bi", "257" },
			{ "bj", "229" },
			{ "bl", "590" },
			{ "bn", "673" },
			{ "bo", "591" },
			{ "br", "55" },
			{ "bt", "975" },
			{ "bw", "267" },
			{ "by", "375" },
			{ "bz", "501" },
			{ "ca", "1" },
			{ "cc", "61" },
			{ "cd", "243" },
			{ "cf", "236" },
			{ "cg", "242" },
			{ "ch", "41" },
			{ "ci", "225" },
			{ "ck", "682" },
			{ "cl", "56" },
			{ "cm", "237" },
			{ "cn", "86" },
			{ "co", "57" },
			{ "cr", "506" },
			{ "cu", "53" },
			{ "cv", "238" },
			{ "cx", "61" },
			{ "cy", "357" },
			{ "cz", "420" },
			{ "de", "49" },
			{ "dj", "253" },
			{ "dk", "45" },
			{ "dz", "213" },
			{ "ec", "593" },
			{ "ee", "372" },
			{ "eg", "20" },
			{ "er", "291" },
			{ "es", "34" },
			{ "et", "251" },
			{ "fi", "358" },
			{ "fj", "679" },
			{ "fk", "500" },
			{ "fm", "691" },
			{ "fo", "298" },
			{ "fr", "33" },
			{ "ga", "241" },
			{ "gb", "44" },
			{ "ge", "995" },
			{ "gh", "233" },
			{ "gi", "350" },
			{ "gl", "299" },
			{ "gm", "220" },
			{ "gn", "224" },
			{ "gq", "240" },
			{ "gr", "30" },
			{ "gt", "502" },
			{ "gw", "245" },
			{ "gy", "592" },
			{ "hk", "852" },
			{ "hn", "504" },
			{ "hr", "385" },
			{ "ht", "509" },
			{ "hu", "36" },
			{ "id", "62" },
			{ "ie", "353" },
			{ "il", "972" },
			{ "im", "44" },
			{ "in", "91" },
			{ "iq", "964" },
			{ "ir", "98" },
			{ "it", "39" },
			{ "jo", "962" },
			{ "jp", "81" },
			{ "ke", "254" },
			{ "kg", "996" },
			{ "kh", "855" },
			{ "ki", "686" },
			{ "km", "269" },
			{ "kp", "850" },
			{ "kr", "82" },
			{ "kw", "965" },
			{ "kz", "7" },
			{ "la", "856" },
			{ "lb", "961" },
			{ "li", "423" },
			{ "lk", "94" },
			{ "lr", "231" },
			{ "ls", "266" },
			{ "lt", "370" },
			{ "lu", "352" },
			{ "lv", "371" },
			{ "ly", "218" },
			{ "ma", "212" },
			{ "mc", "377" },
			{ "md", "373" },
			{ "me", "382" },
			{ "mg", "261" },
			{ "mh", "692" },
			{ "mk", "389" },
			{ "ml", "223" },
			{ "mm", "95" },
			{ "mn", "976" },
			{ "mo", "853" },
			{ "mr", "222" },
			{ "mt", "356" },
			{ "mu", "230" },
			{ "mv", "960" },
			{ "mw", "265" },
			{ "mx", "52" },
			{ "my", "60" },
			{ "mz", "258" },
			{ "na", "264" },
			{ "nc", "687" },
			{ "ne", "227" },
			{ "ng", "234" },
			{ "ni", "505" },
			{ "nl", "31" },
			{ "no", "47" },
			{ "np", "977" },
			{ "nr", "674" },
			{ "nu", "683" },
			{ "nz", "64" },
			{ "om", "968" },
			{ "pa", "507" },
			{ "pe", "51" },
			{ "pf", "689" },
			{ "pg", "675" },
			{ "ph", "63" },
			{ "pk", "92" },
			{ "pl", "48" },
			{ "pm", "508" },
			{ "pn", "870" },
			{ "pr", "1" },
			{ "pt", "351" },
			{ "pw", "680" },
			{ "py", "595" },
			{ "qa", "974" },
			{ "ro", "40" },
			{ "rs", "381" },
			{ "ru", "7" },
			{ "rw", "250" },
			{ "sa", "966" },
			{ "sb", "677" },
			{ "sc", "248" },
			{ "sd", "249" },
			{ "se", "46" },
			{ "sg", "65" },
			{ "sh", "290" },
			{ "si", "386" },
			{ "sk", "421" },
			{ "sl", "232" },
			{ "sm", "378" },
			{ "sn", "221" },
			{ "so", "252" },
			{ "sr", "597" },
			{ "st", "239" },
			{ "sv", "503" },
			{ "sy", "963" },
			{ "sz", "268" },
			{ "td", "235" },
			{ "tg", "228" },
			{ "th", "66" },
			{ "tj", "992" },
			{ "tk", "690" },
			{ "tl", "670" },
			{ "tm", "993" },
			{ "tn", "216" },
			{ "to", "676" },
			{ "tr", "90" },
			{ "tv", "688" },
			{ "tw", "886" },
			{ "tz", "255" },
			{ "ua", "380" },
			{ "ug", "256" },
			{ "us", "1" },
			{ "uy", "598" },
			{ "uz", "998" },
			{ "va", "39" },
			{ "ve", "58" },
			{ "vn", "84" },
			{ "vu", "678" },
			{ "wf", "681" },
			{ "ws", "685" },
			{ "ye", "967" },
			{ "yt", "262" },
			{ "za", "27" },
			{ "zm", "260" },
			{ "zw", "263" },
		};

		[CallableWebSocketMethod(true)]
		public string CreateFolder(string path)
		{
			// CreateDirectory also creates any missing parent folders and does not fail if the
			// folder already exists; only the last path segment's name is returned.
			return Directory.CreateDirectory(path).Name;
		}

		/// <summary>
		/// Callable before login. The display model gets the trimmed manufacturer, passed through
		/// FirstLetterCapitalized, as a prefix unless the model already starts with the
		/// manufacturer, compared case-insensitively; if either build value is null, the model is
		/// returned as is.
		/// </summary>
		[CallableWebSocketMethod(false)]
		public InitializationVectors GetInitializationVectors()
		{
			string model = Build.Model;
			string manufacturer = Build.Manufacturer;
			if (model != null && manufacturer != null)
			{
				model = model.Trim();
				manufacturer = manufacturer.Trim();
				if (!model.StartsWith(manufacturer, StringComparison.OrdinalIgnoreCase))
					model = manufacturer.FirstLetterCapitalized() + " " + model;
			}
			// Reads the wallpaper choice from the default shared preferences; a missing or blank
			// value falls back to a bundled asset path, which the /assets/ route in ProcessAsync
			// serves.
			string wallpaperUri = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(HttpListener._service).GetString("WallpaperUri", null);
			if (string.IsNullOrWhiteSpace(wallpaperUri))
				wallpaperUri = "/assets/dew.jpg";

			return new InitializationVectors()
			{
				Model = model,
				WallpaperUri = wallpaperUri,
			};
		}

		[CallableWebSocketMethod(true)]
		public void SetWallpaper(string uri)
		{
			// Commit writes the preference synchronously before returning; a null or blank value
			// makes the readers of "WallpaperUri" fall back to the bundled default.
			using (var editor = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(HttpListener._service).Edit())
			{
				editor.PutString("WallpaperUri", uri);
				editor.Commit();
			}
		}

		/// <summary>
		/// Token issued to this connection at its last login; AfterClose offers it to the
		/// listener's pool so a reconnect can use LogInWithToken.
		/// </summary>
		internal string _token;

		/// <summary>
		/// TryRemove consumes the token, so each token logs in at most once; an unknown or expired
		/// token throws NotAuthorizedException, which the dispatcher returns as a task error. Apart
		/// from that check, it follows the same steps as LogIn.
		/// </summary>
		[CallableWebSocketMethod(false)]
		public LogInResponse LogInWithToken(string token)
		{
			bool removed;
			if (!HttpListener._tokens.TryRemove(token, out removed))
				throw new NotAuthorizedException("Token does not exist");
			HttpListener._authorizedWebSockets[this] = true;

			// Records this socket under its client IP so IsAuthorized can let HTTP requests from
			// that address through. The set is created on first use and only changed under a lock
			// on itself, since HashSet is not thread-safe.
			string ipAddress = ((IPEndPoint)_tcpClient.Client.RemoteEndPoint).Address.ToString();
			var authorizedWebSocketsForThisIpAddress = HttpListener._authorizedWebSocketsByIpAddress.GetOrAdd(ipAddress, p => new HashSet<PushphoneHttpRequest>());
			lock (authorizedWebSocketsForThisIpAddress)
				authorizedWebSocketsForThisIpAddress.Add(this);

			string callingCode;
			// TryGetValue leaves callingCode null when the SIM country code is not a key in
			// _callingCodes.
			_callingCodes.TryGetValue(((TelephonyManager)HttpListener._service.GetSystemService(Context.TelephonyService)).SimCountryIso, out callingCode);
			var logIn = new LogInResponse()
			{
				CallingCode = callingCode,
			};
			var battery = PushphoneService.GetBattery(HttpListener._service);
			logIn.BatteryStatus = battery.Status;
			logIn.BatteryPercentage = battery.Percentage;
			// Now carries the phone's local wall-clock time and NowOffset its UTC offset in
			// milliseconds, e.g. UTC+02:00 gives 7200000, so the client can rebuild the phone's
			// time.
			DateTimeOffset now = DateTimeOffset.Now;
			logIn.Now = now.DateTime;
			logIn.NowOffset = (long)now.Offset.TotalMilliseconds;
			// Every login replaces any earlier token with a new GUID, and only this latest value
			// is offered to the pool in AfterClose.
			logIn.Token = _token = Guid.NewGuid().ToString();
			var settings = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(HttpListener._service);
			logIn.WallpaperUri = settings.GetString("WallpaperUri", null);
			if (string.IsNullOrWhiteSpace(logIn.WallpaperUri))
				logIn.WallpaperUri = "/assets/dew.jpg";
			
			return logIn;
		}

		/// <summary>
		/// Compares the argument exactly with the stored "Password" preference, which is null when
		/// none is stored, and throws on a mismatch; the rest matches LogInWithToken except for
		/// reading the settings once.
		/// </summary>
		[CallableWebSocketMethod(false)]
		public LogInResponse LogIn(string password)
		{
			var settings = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(HttpListener._service);
			if (settings.GetString("Password", null) != password)
				throw new NotAuthorizedException("Wrong password");
			HttpListener._authorizedWebSockets[this] = true;

			string ipAddress = ((IPEndPoint)_tcpClient.Client.RemoteEndPoint).Address.ToString();
			var authorizedWebSocketsForThisIpAddress = HttpListener._authorizedWebSocketsByIpAddress.GetOrAdd(ipAddress, p => new HashSet<PushphoneHttpRequest>());
			lock (authorizedWebSocketsForThisIpAddress)
				authorizedWebSocketsForThisIpAddress.Add(this);

			string callingCode;
			_callingCodes.TryGetValue(((TelephonyManager)HttpListener._service.GetSystemService(Context.TelephonyService)).SimCountryIso, out callingCode);
			var logIn = new LogInResponse()
			{
				CallingCode = callingCode,
			};
			var battery = PushphoneService.GetBattery(HttpListener._service);
			logIn.BatteryStatus = battery.Status;
			logIn.BatteryPercentage = battery.Percentage;
			DateTimeOffset now = DateTimeOffset.Now;
			logIn.Now = now.DateTime;
			logIn.NowOffset = (long)now.Offset.TotalMilliseconds;
			logIn.Token = _token = Guid.NewGuid().ToString();
			logIn.WallpaperUri = settings.GetString("WallpaperUri", null);
			if (string.IsNullOrWhiteSpace(logIn.WallpaperUri))
				logIn.WallpaperUri = "/assets/dew.jpg";

			return logIn;
		}

		/// <summary>
		/// Moves the file or folder into targetFolderPath while keeping its last segment, so the
		/// target must end with "/" because it is concatenated directly. Example: folder
		/// "/sdcard/a/b/" becomes "/sdcard/a/b", its name is "b", and with target "/sdcard/c/" it
		/// moves to "/sdcard/c/b". A failure shows up as RenameTo returning false, not as an
		/// exception.
		/// </summary>
		[CallableWebSocketMethod(true)]
		public bool Move(string path, string targetFolderPath)
		{
			using (var file = new AndroidFile(path))
			{
				// Without trimming, a folder path ending in "/" would yield an empty name after
				// the last slash.
				if (file.IsDirectory && path.EndsWith("/"))
					path = path.Substring(0, path.Length - 1);
				return file.RenameTo(new AndroidFile(targetFolderPath + path.Substring(path.LastIndexOf('/') + 1)));
			}
		}

		[CallableWebSocketMethod(true)]
		public async Task<bool> Delete(string path)
		{
			using (var file = new AndroidFile(path))
			{
				return await DeleteAsync(file);
			}
		}

		/// <summary>
		/// Deletes depth-first. After the first child that cannot be removed, isEmpty stays false,
		/// the remaining children are skipped, and the short-circuit &amp;&amp; never tries to
		/// delete the folder itself. It returns true only when everything is gone. A null listing
		/// is treated as no children.
		/// </summary>
		static async Task<bool> DeleteAsync(AndroidFile file)
		{
			if (file.IsDirectory)
			{
				bool isEmpty = true;
				foreach (var child in await file.ListFilesAsync() ?? new AndroidFile[0])
					if (isEmpty)
						isEmpty = await DeleteAsync(child);
				return isEmpty && file.Delete();
			}
			else
				return file.Delete();
		}

		/// <summary>
		/// Each of the six entries is null when the platform returns no folder for that standard
		/// directory name.
		/// </summary>
		[CallableWebSocketMethod(true)]
		public CommonFolders GetCommonFolders()
		{
			return new CommonFolders()
			{
				Dcim = GetCommonFolderMetadata(Android.OS.Environment.DirectoryDcim),
				Pictures = GetCommonFolderMetadata(Android.OS.Environment.DirectoryPictures),
				Music = GetCommonFolderMetadata(Android.OS.Environment.DirectoryMusic),
				Downloads = GetCommonFolderMetadata(Android.OS.Environment.DirectoryDownloads),
				Documents = GetCommonFolderMetadata(Android.OS.Environment.DirectoryDocuments),
				Movies = GetCommonFolderMetadata(Android.OS.Environment.DirectoryMovies),
			};
		}

		/// <summary>
		/// LastModified is Java milliseconds since the epoch, added to Serialization._unixEpoch; a
		/// folder that does not exist reports 0, so its date is the epoch itself.
		/// </summary>
		static FolderMetadata2 GetCommonFolderMetadata(string path)
		{
			using (var folder = Android.OS.Environment.GetExternalStoragePublicDirectory(path))
			{
				if (folder != null)
					return new FolderMetadata2()
					{
						Path = folder.AbsolutePath,
						LastModified = Serialization._unixEpoch.AddMilliseconds(folder.LastModified()),
					};
				else
					return null;
			}
		}

		/// <summary>
		/// Resolves the lookup key to the contact, reads its full-size PhotoUri and copies the
		/// whole photo into memory. It returns null when there is no contact row, no photo URI, no
		/// stream, or the copy fails. The caller owns and disposes the returned stream.
		/// </summary>
		async Task<Stream> GetContactPhotoStreamAsync(string lookupKey)
		{
			using (var cursor = HttpListener._service.ContentResolver.Query(ContactsContract.Contacts.LookupContact(HttpListener._service.ContentResolver, Android.Net.Uri.WithAppendedPath(ContactsContract.Contacts.ContentLookupUri, lookupKey)), new[] { ContactsContract.Contacts.InterfaceConsts.PhotoUri }, null, null, null))
			{
				try
				{
					if (!cursor.MoveToFirst())
					{
						cursor.Close();
						return null;
					}
					string photoUri = cursor.GetString(cursor.GetColumnIndex(ContactsContract.Contacts.InterfaceConsts.PhotoUri));
					if (string.IsNullOrWhiteSpace(photoUri))
						return null;
					MemoryStream memoryStream = new MemoryStream();
					using (var photoStream = HttpListener._service.ContentResolver.OpenInputStream(Android.Net.Uri.Parse(photoUri)))
					{
						if (photoStream == null)
							return null;
						try
						{
							await photoStream.CopyToAsync(memoryStream);
						}
						catch
						{
							memoryStream.Dispose();
							return null;
						}
					}
					// Rewinds so the response reads the photo from its first byte.
					memoryStream.Position = 0;
					return memoryStream;
				}
				finally
				{
					cursor.Close();
				}
			}
		}

		/// <summary>
		/// Supplies the thumbnail URI and the contact's last-updated timestamp; the
		/// /photo-thumbnail route builds its ETag from the timestamp. It returns false when no
		/// contact row exists or the thumbnail URI is blank, and the out values are then defaults.
		/// </summary>
		bool TryGetPhotoThumbnailDetails(string lookupKey, out string uri, out DateTime lastUpdated)
		{
			var cursor = HttpListener._service.ContentResolver.Query(ContactsContract.Contacts.LookupContact(HttpListener._service.ContentResolver, Android.Net.Uri.WithAppendedPath(ContactsContract.Contacts.ContentLookupUri, lookupKey)), new[] { ContactsContract.Contacts.InterfaceConsts.PhotoThumbUri, ContactsContract.Contacts.InterfaceConsts.ContactLastUpdatedTimestamp }, null, null, null);
			try
			{
				if (!cursor.MoveToFirst())
				{
					uri = null;
					lastUpdated = default(DateTime);
					return false;
				}
				uri = cursor.GetString(cursor.GetColumnIndex(ContactsContract.Contacts.InterfaceConsts.PhotoThumbUri));
				if (string.IsNullOrWhiteSpace(uri))
				{
					lastUpdated = default(DateTime);
					return false;
				}
				lastUpdated = cursor.GetDate(cursor.GetColumnIndex(ContactsContract.Contacts.InterfaceConsts.ContactLastUpdatedTimestamp));
				return true;
			}
			finally
			{
				cursor.Close();
			}
		}

		/// <summary>
		/// Copies the thumbnail into memory and returns it rewound; it returns null if the resolver
		/// gives no stream or the copy fails.
		/// </summary>
		async Task<Stream> GetContactPhotoThumbnailStreamAsync(string photoThumbnailUri)
		{
			MemoryStream memoryStream = new MemoryStream();
			using (var photoStream = HttpListener._service.ContentResolver.OpenInputStream(Android.Net.Uri.Parse(photoThumbnailUri)))
			{
				if (photoStream == null)
					return null;
				try
				{
					await photoStream.CopyToAsync(memoryStream);
				}
				catch
				{
					memoryStream.Dispose();
					return null;
				}
			}
			memoryStream.Position = 0;
			return memoryStream;
		}

		/// <summary>
		/// Queries phone-number rows, not contact rows, so a contact with several numbers appears
		/// once per number, each time with the same lookup key as Id. Photo fields are set, as
		/// links to this server's /contact/{key}/photo routes, only when the contact has the
		/// matching URI.
		/// </summary>
		[CallableWebSocketMethod(true)]
		public IEnumerable<ContactMetadata> GetContacts()
		{
			var contacts = new List<ContactMetadata>();
			using (var cursor = HttpListener._service.ContentResolver.Query(ContactsContract.CommonDataKinds.Phone.ContentUri, CONTACTS_PROJECTION, null, null, null))
			{
				try
				{
					while (cursor.MoveToNext())
					{
						var contact = new ContactMetadata();
						contact.Id = cursor.GetString(0);
						contact.DisplayName = cursor.GetString(1);
						contact.PhoneNumber = cursor.GetString(2);
						// The lookup key is URL-encoded so that any "/" in it becomes %2F;
						// ProcessAsync splits the raw URI and decodes the key afterwards.
						if (!string.IsNullOrWhiteSpace(cursor.GetString(4)))
							contact.PhotoUri = "/contact/" + URLEncoder.Encode(contact.Id, "UTF-8") + "/photo";
						if (!string.IsNullOrWhiteSpace(cursor.GetString(5)))
							contact.PhotoThumbnailUri = "/contact/" + URLEncoder.Encode(contact.Id, "UTF-8") + "/photo-thumbnail";
						contacts.Add(contact);
					}
				}
				finally
				{
					cursor.Close();
				}
			}
			return contacts;
		}

		[CallableWebSocketMethod(true)]
		public ContactMetadata GetContactFromAddress(string address)
		{
			return HttpListener._service.GetContactFromAddress(address);
		}

		/// <summary>
		/// Lists one folder level. Files are flagged HasPreview by extension, case-insensitively,
		/// e.g. "IMG.Jpeg" gives "JPEG" and true, while "notes" has no dot and stays false. Entries
		/// that are neither file nor directory are skipped, and a null listing gives empty lists
		/// but still returns the folder's own LastModified.
		/// </summary>
		[CallableWebSocketMethod(true)]
		public async Task<FilesAndFoldersMetadata> GetFilesAndFolders(string path)
		{
			var filesMetadata = new List<FileMetadata>();
			var foldersMetadata = new List<FolderMetadata>();
			using (var folder = new AndroidFile(path))
			{
				var children = await folder.ListFilesAsync();
				if (children != null)
					foreach (var child in children)
					{
						DateTime lastModified = Serialization._unixEpoch.AddMilliseconds(child.LastModified());
						if (child.IsFile)
						{
							var childMetadata = new FileMetadata()
							{
								Name = child.Name,
								Size = child.Length(),
								LastModified = lastModified,
							};
							int i = child.Name.LastIndexOf('.');
							if (i != -1)
							{
								string extension = child.Name.Substring(i + 1).ToUpperInvariant();
								if (extension == "JPG" || extension == "JPEG" || extension == "PNG")
									childMetadata.HasPreview = true;
							}
							filesMetadata.Add(childMetadata);
						}
						else if (child.IsDirectory)
							foldersMetadata.Add(new FolderMetadata()
							{
								Name = child.Name,
								LastModified = lastModified,
							});
					}
				return new FilesAndFoldersMetadata()
				{
					LastModified = Serialization._unixEpoch.AddMilliseconds(folder.LastModified()),
					Files = filesMetadata,
					Folders = foldersMetadata,
				};
			}
		}

		[CallableWebSocketMethod(true)]
		public int GetBatteryPercentage()
		{
			return PushphoneService.GetBatteryPercentage(HttpListener._service);
		}

		/// <summary>
		/// Copies a bundled asset into memory in 4 KiB chunks. Unlike the other loaders it lets
		/// failures propagate: the "/" and /assets/ routes pass them to HandleExceptionAsync, and
		/// the fallback route turns them into 404.
		/// </summary>
		async Task<Stream> GetAssetStreamAsync(string path)
		{
			Stream stream = HttpListener._service.Assets.Open(path);
			MemoryStream memoryStream = new MemoryStream();
			try
			{
				await stream.CopyToAsync(memoryStream, 1024 * 4);
			}
			catch
			{
				memoryStream.Dispose();
				throw;
			}
			finally
			{
				// Closes the asset stream whether or not the copy succeeded; on failure the memory
				// stream is disposed and the exception rethrown.
				stream.Close();
				stream.Dispose();
			}
			memoryStream.Position = 0;
			return memoryStream;
		}

		/// <summary>
		/// Reads the default notification sound into memory; a null stream or a failed copy returns
		/// null, which the route turns into 404.
		/// </summary>
		async Task<Stream> GetNotificationSoundStreamAsync()
		{
			MemoryStream memoryStream = new MemoryStream();
			using (var inputStream = HttpListener._service.ContentResolver.OpenInputStream(Settings.System.DefaultNotificationUri))
			{
				if (inputStream == null)
					return null;
				try
				{
					await inputStream.CopyToAsync(memoryStream);
				}
				catch
				{
					memoryStream.Dispose();
					return null;
				}
			}
			memoryStream.Position = 0;
			return memoryStream;
		}

		/// <summary>
		/// Finds the MediaStore image row whose "_data" path equals the given path exactly, with
		/// the path bound as a selection argument; it returns the row id and its modified date,
		/// which becomes the preview ETag. The cursor may be null, which counts as not found.
		/// </summary>
		bool TryGetPreviewDetails(string path, out int id, out DateTime dateModified)
		{
			var cursor = HttpListener._service.ContentResolver.Query(MediaStore.Images.Media.ExternalContentUri, new[] { "_id", "date_modified" }, "_data=?", new[] { path }, null);
			try
			{
				if (cursor != null && cursor.MoveToFirst())
				{
					id = cursor.GetInt(cursor.GetColumnIndex("_id"));
					dateModified = cursor.GetDate(cursor.GetColumnIndex("date_modified"));
					return true;
				}
				else
				{
					id = 0;
					dateModified = default(DateTime);
					return false;
				}
			}
			finally
			{
				if (cursor != null)
					cursor.Close();
			}
		}

		async Task<Stream> GetPreviewStreamAsync(int id)
		{
			var contentResolver = HttpListener._service.ContentResolver;
			// Asks for the MiniKind thumbnail of that image id and re-encodes it as JPEG at
			// quality 100; returns null if no thumbnail is available.
			using (Bitmap bitmap = MediaStore.Images.Thumbnails.GetThumbnail(contentResolver, id, ThumbnailKind.MiniKind, null))
			{
				if (bitmap == null)
					return null;
				MemoryStream memoryStream = new MemoryStream();
				await bitmap.CompressAsync(Bitmap.CompressFormat.Jpeg, 100, memoryStream);
				memoryStream.Position = 0;
				return memoryStream;
			}
		}

		/// <summary>
		/// Opens the current default ringtone through the content resolver; a null stream or a
		/// failed copy returns null, which becomes 404.
		/// </summary>
		async Task<Stream> GetRingtoneStreamAsync()
		{
			MemoryStream memoryStream = new MemoryStream();
			using (var inputStream = HttpListener._service.ContentResolver.OpenInputStream(RingtoneManager.GetActualDefaultRingtoneUri(HttpListener._service, RingtoneType.Ringtone)))
			{
				if (inputStream == null)
					return null;
				try
				{
					await inputStream.CopyToAsync(memoryStream);
				}
				catch
				{
					memoryStream.Dispose();
					return null;
				}
			}
			memoryStream.Position = 0;
			return memoryStream;
		}

		/// <summary>
		/// Only a bitmap wallpaper can be served; any other drawable type gives null and then 404.
		/// It is encoded as JPEG at quality 50.
		/// </summary>
		async Task<Stream> GetWallpaperStreamAsync()
		{
			var bitmapDrawable = Android.App.WallpaperManager.GetInstance(HttpListener._service).Drawable as Android.Graphics.Drawables.BitmapDrawable;
			if (bitmapDrawable == null)
				return null;
			MemoryStream memoryStream = new MemoryStream();
			await bitmapDrawable.Bitmap.CompressAsync(Bitmap.CompressFormat.Jpeg, 50, memoryStream);
			memoryStream.Position = 0;
			return memoryStream;
		}

		/// <summary>
		/// HTTP requests carry no session, so authorization comes from the client's IP address:
		/// true while at least one socket from that address is in its authorized set.
		/// UpgradeToWebSocketAsync removes sockets when they end, leaving an empty set, which reads
		/// as false.
		/// </summary>
		bool IsAuthorized
		{
			get
			{
				HashSet<PushphoneHttpRequest> authorizedWebSocketsOfIpAddress;
				string ipAddress = ((IPEndPoint)_tcpClient.Client.RemoteEndPoint).Address.ToString();
				if (HttpListener._authorizedWebSocketsByIpAddress.TryGetValue(ipAddress, out authorizedWebSocketsOfIpAddress))
				{
					lock (authorizedWebSocketsOfIpAddress)
						return 0 < authorizedWebSocketsOfIpAddress.Count;
				}
				else
					return false;
			}
		}

		/// <summary>
		/// Routes on the decoded URI in a fixed order: specific prefixes come before the catch-all
		/// "/" branch, which would otherwise serve them as asset names. GET bodies are drained
		/// first, and each GET branch ends at the flush below.
		/// </summary>
		protected override async Task<bool> ProcessAsync(HttpRequestLine requestLine, IReadOnlyDictionary<string, string> headerFields, HttpRequestBodyStream stream, CancellationToken cancellationToken)
		{
			if (requestLine.Method == HttpRequestMethod.Get)
			{
				await stream.ReadToEndAsync(cancellationToken);
				// Matching uses the fully decoded URI, e.g. "/file-system/sdcard/My%20File.txt"
				// becomes "/file-system/sdcard/My File.txt".
				string uri = URLDecoder.Decode(requestLine.Uri, "UTF-8");
				if (uri == "/")
				{
					// Asset ETags are the quoted app version name, so browsers reuse cached assets
					// until the version changes; an exactly equal If-None-Match gets 304.
					string eTag = '"' + PushphoneService._versionName + '"';
					string ifNoneMatch;
					if (headerFields.TryGetValue("If-None-Match", out ifNoneMatch) && ifNoneMatch == eTag)
					{
						await new NotModifiedResponse(this).WriteAsync();
					}
					else
					{
						try
						{
							using (var assetStream = await GetAssetStreamAsync("Index.html"))
								await new StreamResponse(this, assetStream, "text/html") { HeaderFields = { { "ETag", eTag } } }.WriteAsync();
						}
						catch (Exception e)
						{
							await HandleExceptionAsync(e);
						}
					}
				}
				else if (uri.StartsWith("/assets/", StringComparison.OrdinalIgnoreCase))
				{
					string eTag = '"' + PushphoneService._versionName + '"';
					string ifNoneMatch;
					if (headerFields.TryGetValue("If-None-Match", out ifNoneMatch) && ifNoneMatch == eTag)
					{
						await new NotModifiedResponse(this).WriteAsync();
					}
					else
					{
						try
						{
							int dotIndex = uri.LastIndexOf('.');
							using (var assetStream = await GetAssetStreamAsync(uri.Substring("/assets/".Length)))
								await new StreamResponse(this, assetStream, dotIndex == -1 ? "application/octet-stream" : Extensions.GetContentTypeFromExtension(uri.Substring(dotIndex + 1))) { HeaderFields = { { "ETag", eTag } } }.WriteAsync();
						}
						catch (Exception e)
						{
							await HandleExceptionAsync(e);
						}
					}
				}
				else if (uri.StartsWith("/contact/"))
				{
					if (IsAuthorized)
					{
						// Splits on the raw, undecoded URI so that %2F inside a lookup key is not
						// taken as the separator. Example: "/contact/ab%2Fcd/photo" gives the key
						// "ab/cd" and the suffix "/photo". Any other suffix writes no response
						// here.
						int index = requestLine.Uri.IndexOf('/', "/contact/".Length);
						if (index == -1)
						{
							// ignore
						}
						else
						{
							string lookupKey = URLDecoder.Decode(requestLine.Uri.Substring("/contact/".Length, index - "/contact/".Length), "UTF-8");
							if (requestLine.Uri.Substring(index) == "/photo-thumbnail")
							{
								string photoThumbnailUri, eTag;
								DateTime lastUpdated;
								if (TryGetPhotoThumbnailDetails(lookupKey, out photoThumbnailUri, out lastUpdated))
								{
									// The ETag is the contact's last-updated time as UTC ticks, so
									// it changes whenever the contact is edited.
									eTag = '"' + lastUpdated.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture) + '"';
									string ifNoneMatch;
									if (headerFields.TryGetValue("If-None-Match", out ifNoneMatch) && ifNoneMatch == eTag)
									{
										await new NotModifiedResponse(this).WriteAsync();
									}
									else
									{
										Stream photoThumbnailStream = await GetContactPhotoThumbnailStreamAsync(photoThumbnailUri);
										if (photoThumbnailStream != null)
										{
											try
											{
												await new StreamResponse(this, photoThumbnailStream, "image/jpeg") { HeaderFields = { { "ETag", eTag } } }.WriteAsync();
											}
											finally
											{
												photoThumbnailStream?.Dispose();
											}
										}
										else
											await new EmptyResponse(this, 404).WriteAsync();
									}
								}
								else
									await new EmptyResponse(this, 404).WriteAsync();
							}
							else if (requestLine.Uri.Substring(index) == "/photo")
							{
								using (var photoStream = await GetContactPhotoStreamAsync(lookupKey))
								{
									if (photoStream != null)
									{
										try
										{
											await new StreamResponse(this, photoStream, "image/jpeg").WriteAsync();
										}
										finally
										{
											photoStream?.Dispose();
										}
									}
									else
										await new EmptyResponse(this, 404).WriteAsync();
								}
							}
						}
					}
					else
						await new EmptyResponse(this, 403).WriteAsync();
				}
				else if (uri.StartsWith("/preview/", StringComparison.OrdinalIgnoreCase))
				{
					if (IsAuthorized)
					{
						int id;
						DateTime dateModified;
						// Cuts "/preview" but keeps the next slash, e.g.
						// "/preview/sdcard/DCIM/a.jpg" looks up "/sdcard/DCIM/a.jpg" in
						// MediaStore.
						if (TryGetPreviewDetails(uri.Substring("/preview".Length), out id, out dateModified))
						{
							string eTag = '"' + dateModified.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture) + '"';
							string ifNoneMatch;
							if (headerFields.TryGetValue("If-None-Match", out ifNoneMatch) && ifNoneMatch == eTag)
							{
								await new NotModifiedResponse(this).WriteAsync();
							}
							else
							{
								using (var previewStream = await GetPreviewStreamAsync(id))
								{
									if (previewStream != null)
									{
										try
										{
											await new StreamResponse(this, previewStream, "image/jpeg") { HeaderFields = { { "ETag", eTag } } }.WriteAsync();
										}
										finally
										{
											previewStream?.Dispose();
										}
									}
									else
										await new EmptyResponse(this, 404).WriteAsync();
								}
							}
						}
						else
							await new EmptyResponse(this, 404).WriteAsync();
					}
					else
						await new EmptyResponse(this, 403).WriteAsync();
				}
				else if (uri.StartsWith("/file-system?files=", StringComparison.OrdinalIgnoreCase))
				{
					if (IsAuthorized)
					{
						// The query value, already decoded, is a JSON array of path strings; paths
						// that do not exist are dropped before the list goes to
						// FilesStreamResponse.
						var elements = new JSONArray(uri.Substring("/file-system?files=".Length));
						int elementsLength = elements.Length();
						var files = new List<AndroidFile>(elementsLength);
						for (int i = 0; i < elementsLength; ++i)
						{
							var file = new AndroidFile((string)elements.Get(i));
							if (file.Exists())
								files.Add(file);
						}
						await new FilesStreamResponse(this, files).WriteAsync();
					}
					else
						await new EmptyResponse(this, 403).WriteAsync();
				}
				else if (uri.StartsWith("/file-system/", StringComparison.OrdinalIgnoreCase))
				{
					if (IsAuthorized)
					{
						// The path keeps its leading slash. A trailing "/" selects the folder
						// response, e.g. "/file-system/sdcard/Download/"; any other path is
						// streamed as a single file.
						string path = uri.Substring("/file-system".Length);
						if (path[path.Length - 1] == '/')
						{
							var folder = new AndroidFile(path);
							if (folder.IsDirectory)
								await new FolderStreamResponse(this, folder).WriteAsync();
							else
								await new EmptyResponse(this, 404).WriteAsync();
						}
						else
						{
							using (var file = new AndroidFile(path))
							{
								// The ETag is the file's last-modified value in milliseconds, so
								// any write to the file invalidates the cached copy.
								string eTag = '"' + file.LastModified().ToString(CultureInfo.InvariantCulture) + '"';
								string ifNoneMatch;
								if (headerFields.TryGetValue("If-None-Match", out ifNoneMatch) && ifNoneMatch == eTag)
								{
									await new NotModifiedResponse(this).WriteAsync();
								}
								else
								{
									// The content type comes from the text after the last dot in
									// the decoded URI; with no dot it is application/octet-stream.
									int dotIndex = uri.LastIndexOf('.');
									string contentType = dotIndex == -1 ? "application/octet-stream" : Extensions.GetContentTypeFromExtension(uri.Substring(dotIndex + 1));
									using (var fileStream = File.OpenRead(path))
										await new StreamResponse(this, fileStream, contentType) { HeaderFields = { { "ETag", eTag } } }.WriteAsync();
								}
							}
						}
					}
					else
						await new EmptyResponse(this, 403).WriteAsync();
				}
				else if (uri == "/notification-sound")
				{
					if (IsAuthorized)
					{
						using (var notificationSound = await GetNotificationSoundStreamAsync())
						{
							if (notificationSound == null)
								await new EmptyResponse(this, 404).WriteAsync();
							else
								await new StreamResponse(this, notificationSound, "audio/mpeg").WriteAsync();
						}
					}
					else
						await new EmptyResponse(this, 403).WriteAsync();
				}
				else if (uri == "/ringtone")
				{
					if (IsAuthorized)
					{
						using (var ringtone = await GetRingtoneStreamAsync())
						{
							if (ringtone == null)
								await new EmptyResponse(this, 404).WriteAsync();
							else
								await new StreamResponse(this, ringtone, "audio/mpeg").WriteAsync();
						}
					}
					else
						await new EmptyResponse(this, 403).WriteAsync();
				}
				else if (uri == "/wallpaper")
				{
					// Served without the IsAuthorized check, like the asset routes above.
					using (var wallpaperStream = await GetWallpaperStreamAsync())
					{
						if (wallpaperStream == null)
							await new EmptyResponse(this, 404).WriteAsync();
						else
							await new StreamResponse(this, wallpaperStream, "image/jpeg").WriteAsync();
					}
				}
				else if (uri.StartsWith("/"))
				{
					// Any other path is taken as an asset name under the asset root, e.g.
					// "/app.js" opens asset "app.js"; any failure here answers 404 rather than
					// going through HandleExceptionAsync.
					string eTag = '"' + PushphoneService._versionName + '"';
					string ifNoneMatch;
					if (headerFields.TryGetValue("If-None-Match", out ifNoneMatch) && ifNoneMatch == eTag)
					{
						await new NotModifiedResponse(this).WriteAsync();
					}
					else
					{
						try
						{
							int dotIndex = uri.LastIndexOf('.');
							using (var assetStream = await GetAssetStreamAsync(uri.Substring("/".Length)))
								await new StreamResponse(this, assetStream, dotIndex == -1 ? "application/octet-stream" : Extensions.GetContentTypeFromExtension(uri.Substring(dotIndex + 1))) { HeaderFields = { { "ETag", eTag } } }.WriteAsync();
						}
						catch (Exception)
						{
							await new EmptyResponse(this, 404).WriteAsync();
						}
					}
				}
				else
					await new EmptyResponse(this, 404).WriteAsync();
				await stream.FlushAsync();
				return true;
			}
			else if (requestLine.Method == HttpRequestMethod.Post)
			{
				// Only authorized uploads into a /file-system/ folder that carry an X_FILENAME
				// header are handled. The target is the folder path plus that name, e.g.
				// "/file-system/sdcard/Download/" with "a.txt" writes "/sdcard/Download/a.txt".
				// FileMode.CreateNew makes an existing file fail, and that error reaches
				// HandleExceptionAsync through the outer catch.
				if (IsAuthorized)
				{
					string uri = URLDecoder.Decode(requestLine.Uri, "UTF-8");
					if (uri.StartsWith("/file-system/"))
					{
						string xFileName;
						if (headerFields.TryGetValue("X_FILENAME", out xFileName))
						{
							try
							{
								using (var fileStream = File.Open(uri.Substring("/file-system".Length) + xFileName, FileMode.CreateNew))
								{
									try
									{
										await stream.CopyToAsync(fileStream);
										await fileStream.FlushAsync();
									}
									catch (Exception e)
									{
										// Disposes first so the handle is released before the
										// partial file is deleted.
										fileStream.Dispose();
										File.Delete(uri.Substring("/file-system".Length) + xFileName);
										await HandleExceptionAsync(e);
										return true;
									}
									// Detects a short body, e.g. ContentLength 1000 but only 600
									// bytes copied; the partial file is removed and 409 is sent.
									if (fileStream.Length < stream.ContentLength)
									{
										fileStream.Dispose();
										File.Delete(uri.Substring("/file-system".Length) + xFileName);
										await new StringResponse(this, 409, "Upload not complete").WriteAsync();
										await stream.FlushAsync();
										return true;
									}
								}
							}
							catch (Exception e)
							{
								await HandleExceptionAsync(e);
								return true;
							}
							await new EmptyResponse(this, 200).WriteAsync();
							await stream.FlushAsync();
							return true;
						}
					}
					// A POST that is not a file upload with X_FILENAME ends here by throwing to
					// the base class.
					throw new Exception();
				}
				else
				{
					// Starts draining the body before writing 403, then awaits the drain so the
					// request is fully consumed before returning.
					var ignore = stream.ReadToEndAsync(cancellationToken);
					await new EmptyResponse(this, 403).WriteAsync();
					await stream.FlushAsync();
					await ignore;
					return true;
				}
			}
			else
			{
				// Any method other than GET or POST gets 405, with the body drained the same way
				// as an unauthorized POST.
				var ignore = stream.ReadToEndAsync(cancellationToken);
				await new EmptyResponse(this, 405).WriteAsync();
				await stream.FlushAsync();
				await ignore;
				return true;
			}
		}

		/// <summary>
		/// Java FileNotFoundException maps to 404; any other exception becomes 500 carrying its
		/// message. It flushes the network stream directly because callers return right after.
		/// </summary>
		async Task HandleExceptionAsync(Exception e)
		{
			if (e is Java.IO.FileNotFoundException)
				await new StringResponse(this, 404, "Not found").WriteAsync();
			else
				await new StringResponse(this, 500, e.Message).WriteAsync();
			await _networkStream.FlushAsync();
		}

		/// <summary>
		/// After a logged-in connection closes, its token goes into the pool so LogInWithToken can
		/// accept it. TryAdd fails if the token is already present, and then no second timer
		/// starts.
		/// </summary>
		protected internal override void AfterClose()
		{
			if (_token != null)
			{
				var httpListener = HttpListener;
				if (httpListener._tokens.TryAdd(_token, true))
					DeleteTokenAfter10Seconds(httpListener, _token);
			}
		}

		/// <summary>
		/// Removes the token after 10000 ms on a pool thread without being awaited; if
		/// LogInWithToken already consumed it, TryRemove simply finds nothing.
		/// </summary>
		static void DeleteTokenAfter10Seconds(PushphoneHttpListener httpListener, string token)
		{
			Task.Run(async () =>
			{
				await Task.Delay(10000);
				bool removed;
				httpListener._tokens.TryRemove(token, out removed);
			});
		}

		#region Telephony
		/// <summary>
		/// threadId is a double because the dispatcher passes the decoded numeric arguments
		/// unchanged, as it also expects for taskId. It is truncated to long and formatted
		/// invariantly, e.g. 42.0 gives the selection "thread_id=42".
		/// </summary>
		[CallableWebSocketMethod(true)]
		public IEnumerable<SmsMmsMetadata> GetSmsesAndMmses(double threadId)
		{
			var messages = new List<SmsMmsMetadata>();
			using (var cursor = HttpListener._service.ContentResolver.Query(SMS_URI, SMS_PROJECTION, "thread_id=" + ((long)threadId).ToString(CultureInfo.InvariantCulture), null, null))
			{
				try
				{
					while (cursor.MoveToNext())
					{
						var message = new SmsMmsMetadata();
						message.Id =cursor.GetLong(0);
						// The integer type column is cast directly to SmsType, so values follow
						// that enum's numbering.
						message.Type = (SmsType)cursor.GetInt(1);
						message.PhoneNumber = cursor.GetString(2);
						message.Body = cursor.GetString(3);
						message.Date = cursor.GetDate(4);
						message.DateSent = cursor.GetDate(5);
						messages.Add(message);
					}
				}
				finally
				{
					cursor.Close();
				}
			}
			return messages;
		}

		/// <summary>
		/// Returns each matching thread id once, ordered by how many matching rows it had, most
		/// first. Example: rows in threads 5, 7, 5 give [5, 7]. Ties keep first-seen order because
		/// LINQ ordering is stable.
		/// </summary>
		[CallableWebSocketMethod(true)]
		public IEnumerable<long> SearchSmsesAndMmses(string searchString)
		{
			Android.Net.Uri uri = Telephony.MmsSms.SearchUri
						.BuildUpon()
						.AppendQueryParameter("pattern", searchString)
						.Build();
			var ids = new List<long>();
			using (var cursor = HttpListener._service.ContentResolver.Query(uri, null, null, null, null))
			{
				try
				{
					// With no matching rows the loop never runs and an empty list is returned.
					if (cursor.MoveToFirst())
					{
						int threadIdIndex = cursor.GetColumnIndex("thread_id");
						do
						{
							ids.Add(cursor.GetLong(threadIdIndex));
						}
						while (cursor.MoveToNext());
					}
				}
				finally
				{
					cursor.Close();
				}
			}
			return ids.GroupBy(i => i)
				.OrderByDescending(g => g.Count())
				.Select(g => g.First())
				.ToList();
		}

		/// <summary>
		/// Uses JNI to call TelephonyManager's getITelephony, then endCall on the returned object,
		/// ignoring endCall's boolean result. Both local references are deleted afterwards so they
		/// do not pile up in the JNI local reference table.
		/// </summary>
		[CallableWebSocketMethod(true)]
		public void DismissCall()
		{
			var telephony = (TelephonyManager)HttpListener._service.GetSystemService(Context.TelephonyService);
			IntPtr objITelephony = Android.Runtime.JNIEnv.CallObjectMethod(telephony.Handle, Android.Runtime.JNIEnv.GetMethodID(telephony.Class.Handle, "getITelephony", "()Lcom/android/internal/telephony/ITelephony;"));
			var objITelephonyClass = Android.Runtime.JNIEnv.GetObjectClass(objITelephony);
			Android.Runtime.JNIEnv.CallBooleanMethod(objITelephony, Android.Runtime.JNIEnv.GetMethodID(objITelephonyClass, "endCall", "()Z"));
			Android.Runtime.JNIEnv.DeleteLocalRef(objITelephony);
			Android.Runtime.JNIEnv.DeleteLocalRef(objITelephonyClass);
		}

		/// <summary>
		/// Works in two passes: first it maps every canonical address id to its address text, then
		/// it reads conversations newest first and turns each one's recipient ids into addresses
		/// through that map.
		/// </summary>
		[CallableWebSocketMethod(true)]
		public IEnumerable<TelephonyThreadMetadata> GetTelephonyThreads()
		{
			// build a dictionary of all canonical addresses
			var addresses = new Dictionary<long, string>();
			var contentResolver = HttpListener._service.ContentResolver;
			var cursor = contentResolver.Query(ALL_CANONICAL, null, null, null, null);
			try
			{
				while (cursor.MoveToNext())
					addresses.Add(cursor.GetLong(0), cursor.GetString(1));
			}
			finally
			{
				cursor.Close();
				cursor.Dispose();
			}

			var threads = new List<TelephonyThreadMetadata>();
			cursor = contentResolver.Query(ALL_THREADS_URI, ALL_THREADS_PROJECTION, null, null, "date DESC");
			try
			{
				while (cursor.MoveToNext())
				{
					var thread = new TelephonyThreadMetadata();
					thread.Id = cursor.GetLong(0);
					// The date column is read as text holding epoch milliseconds and parsed
					// invariantly before being added to the epoch.
					thread.Date = Serialization._unixEpoch.AddMilliseconds(long.Parse(cursor.GetString(1), NumberStyles.Integer, CultureInfo.InvariantCulture));
					var recipients = new List<string>();
					// recipient_ids is space-separated, e.g. "3 8" with only 3 in the map yields
					// one address; ids that fail to parse or are not in the map are skipped.
					foreach (string recipientStringId in cursor.GetString(3).Split(' '))
					{
						long recipientId;
						string address;
						if (long.TryParse(recipientStringId, NumberStyles.Integer, CultureInfo.InvariantCulture, out recipientId) && addresses.TryGetValue(recipientId, out address))
							recipients.Add(address);
					}
					thread.Recipients = recipients;
					thread.Snippet = cursor.GetString(4);
					// IsRead is true only when the read column equals 1.
					thread.IsRead = cursor.GetInt(6) == 1;
					threads.Add(thread);
				}
			}
			finally
			{
				cursor.Close();
				cursor.Dispose();
			}
			return threads;
		}

		/// <summary>
		/// One GUID tags both the sent and the delivered broadcast through the "guid" extra and is
		/// returned to the caller. Using its hash as the request code gives each send its own
		/// PendingIntent instead of UpdateCurrent replacing the extras of an earlier one.
		/// </summary>
		[CallableWebSocketMethod(true)]
		public string SendSms(string phoneNumber, string body)
		{
			var smsManager = Android.Telephony.SmsManager.Default;
			var service = HttpListener._service;
			string guid = Guid.NewGuid().ToString();
			var sentIntent = new Intent("SMS_SENT");
			sentIntent.PutExtra("guid", guid);
			var sentPendingIntent = PendingIntent.GetBroadcast(service, guid.GetHashCode(), sentIntent, PendingIntentFlags.UpdateCurrent);
			var deliveredIntent = new Intent("SMS_DELIVERED");
			deliveredIntent.PutExtra("guid", guid);
			var deliveredPendingIntent = PendingIntent.GetBroadcast(service, guid.GetHashCode(), deliveredIntent, PendingIntentFlags.UpdateCurrent);
			smsManager.SendTextMessage(phoneNumber, null, body, sentPendingIntent, deliveredPendingIntent);
			bool isWriteEnabled;
			// If the write check throws, the message has already been handed to SmsManager, so the
			// GUID is returned without storing a copy.
			try
			{
				isWriteEnabled = SmsWriteOpUtil.IsWriteEnabled(HttpListener._service);
			}
			catch (Exception)
			{
				return guid;
			}
			// When writing is off, SetWriteEnabled is tried, and the copy is inserted only if that
			// reports true.
			if (!isWriteEnabled)
				isWriteEnabled = SmsWriteOpUtil.SetWriteEnabled(HttpListener._service, true);
			if (isWriteEnabled)
			{
				var contentValues = new ContentValues();
				contentValues.Put("address", phoneNumber);
				contentValues.Put("body", body);
				// Stores the text in the sent box right after SendTextMessage returns, before any
				// sent or delivered broadcast for it.
				HttpListener._service.ContentResolver.Insert(Android.Net.Uri.Parse("content://sms/sent"), contentValues);
			}
			return guid;
		}
		#endregion

		#region WebSocket
		/// <summary>
		/// Exposes the base listener as PushphoneHttpListener, which holds the shared token pool,
		/// authorization maps and socket count used throughout.
		/// </summary>
		protected new PushphoneHttpListener HttpListener
		{
			get
			{
				return (PushphoneHttpListener)base.HttpListener;
			}
		}

		protected override string ShouldAcceptWebSocketUpgrade(IEnumerable<string> protocols)
		{
			// Accepts the upgrade only when the client offers the "Pushphone" subprotocol;
			// otherwise the result is null.
			return protocols.FirstOrDefault(s => s == "Pushphone");
		}

		protected override bool ShouldAcceptWebSocketFrame(bool isFinal, WebSocketFrameType frameType, int length, byte[] maskingKey, int previousLength)
		{
			if (!base.ShouldAcceptWebSocketFrame(isFinal, frameType, length, maskingKey, previousLength))
				return false;
			// Caps a whole fragmented message at 1 MiB: e.g. 900000 bytes received plus a
			// 200000-byte frame is 1100000, more than 1048576, so the frame is refused.
			if (1024 * 1024 < length + previousLength)
				return false;
			return true;
		}

		/// <summary>
		/// Marks the socket unauthorized until a login succeeds, so the dispatcher's indexer lookup
		/// always finds an entry. The count is raised on a pool thread under the shared lock and
		/// reported to the service. Cleanup runs whether the base call completes or throws, and any
		/// exception is rethrown afterwards with its original stack.
		/// </summary>
		protected override async Task UpgradeToWebSocketAsync(string protocol)
		{
			HttpListener._authorizedWebSockets[this] = false;

			var task = Task.Run(() =>
			{
				lock (HttpListener._webSocketClientsSynchronizationObject)
					HttpListener._service.SetClients(++HttpListener._webSocketsCount);
			});
			Exception exception = null;
			try
			{
				await base.UpgradeToWebSocketAsync(protocol);
			}
			catch (Exception e)
			{
				exception = e;
			}
			bool removed;
			HttpListener._authorizedWebSockets.TryRemove(this, out removed);
			HashSet<PushphoneHttpRequest> authorizedWebSocketsOfIpAddress;
			string ipAddress = ((IPEndPoint)_tcpClient.Client.RemoteEndPoint).Address.ToString();
			if (HttpListener._authorizedWebSocketsByIpAddress.TryGetValue(ipAddress, out authorizedWebSocketsOfIpAddress))
				lock (authorizedWebSocketsOfIpAddress)
					authorizedWebSocketsOfIpAddress.Remove(this);
			// Awaits the increment before decrementing, so the reported count cannot drop before
			// it rose.
			await task;
			lock (HttpListener._webSocketClientsSynchronizationObject)
				HttpListener._service.SetClients(--HttpListener._webSocketsCount);
			if (exception != null)
			{
				ExceptionDispatchInfo.Capture(exception).Throw();
			}
		}

		/// <summary>
		/// Handles each message on the thread pool. The expected shape is a dictionary with a
		/// string "methodName", a numeric "taskId" decoded as a double and a list "arguments". A
		/// message that lacks any of these is dropped without a reply.
		/// </summary>
		protected override void OnReceivedBinaryFromWebSocket(object obj)
		{
			Task.Run(async () =>
			{
				var dictionary = obj as Dictionary<object, object>;
				if (dictionary == null)
					return;
				if (!dictionary.TryGetValue("methodName", out obj))
					return;
				string methodName = obj as string;
				if (methodName == null)
					return;
				if (!dictionary.TryGetValue("taskId", out obj))
					return;
				if (!(obj is double))
					return;
				// The task id is truncated to int, e.g. 7.0 becomes 7, and echoed in the reply.
				int taskId = (int)(double)obj;
				if (!dictionary.TryGetValue("arguments", out obj))
					return;
				var arguments = obj as List<object>;
				if (arguments == null)
					return;

				Tuple<MethodInfo, CallableWebSocketMethodAttribute, AsyncStateMachineAttribute> methodTuple;
				if (_callableWebSocketMethods.TryGetValue(methodName, out methodTuple))
				{
					if (methodTuple.Item2.RequiresAuthorization && !HttpListener._authorizedWebSockets[this])
					{
						await SendObjectToWebSocketAsync(new TaskErrorMessage(taskId, "Not authorized"));
					}
					else if (methodTuple.Item3 != null)
					{
						// Methods carrying AsyncStateMachineAttribute return a Task, which is
						// awaited. Its result is read through the Result property by reflection
						// because its type is only known at run time, and a plain Task answers
						// Undefined.
						var task = (Task)methodTuple.Item1.Invoke(this, arguments.ToArray());
						try
						{
							await task;
						}
						catch (Exception e)
						{
							// Reflection wraps a method's exceptions in TargetInvocationException;
							// the inner exception is unwrapped so the client sees the method's own
							// error.
							var targetInvocationException = e as TargetInvocationException;
							await SendObjectToWebSocketAsync(new TaskErrorMessage(taskId, targetInvocationException != null ? targetInvocationException.InnerException : e));
							return;
						}
						if (methodTuple.Item1.ReturnType == _task)
							await SendObjectToWebSocketAsync(new TaskSuccessMessage(taskId, Serialization.SequenceType.Undefined));
						else
							await SendObjectToWebSocketAsync(new TaskSuccessMessage(taskId, methodTuple.Item1.ReturnType.GetProperty("Result").GetValue(task, null)));
					}
					else
					{
						object result;
						try
						{
							result = methodTuple.Item1.Invoke(this, arguments.ToArray());
						}
						catch (Exception e)
						{
							var targetInvocationException = e as TargetInvocationException;
							await SendObjectToWebSocketAsync(new TaskErrorMessage(taskId, targetInvocationException != null ? targetInvocationException.InnerException : e));
							return;
						}
						// Void methods answer with Undefined instead of a null result.
						if (methodTuple.Item1.ReturnType == _void)
							await SendObjectToWebSocketAsync(new TaskSuccessMessage(taskId, Serialization.SequenceType.Undefined));
						else
							await SendObjectToWebSocketAsync(new TaskSuccessMessage(taskId, result));
					}
				}
				else
					await SendObjectToWebSocketAsync(new TaskErrorMessage(taskId, "No such method '" + methodName + "'"));
			});
		}

		/// <summary>
		/// Built once when the type is initialized from public instance methods carrying the
		/// attribute, keyed by PascalCaseToCamelCase of each name. ToDictionary throws on duplicate
		/// keys, so every exposed name must be unique, and overloads cannot both be marked.
		/// </summary>
		static Dictionary<string, Tuple<MethodInfo, CallableWebSocketMethodAttribute, AsyncStateMachineAttribute>> _callableWebSocketMethods = typeof(PushphoneHttpRequest).GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => Attribute.GetCustomAttribute(m, typeof(CallableWebSocketMethodAttribute)) != null).ToDictionary(m => m.Name.PascalCaseToCamelCase(), m => new Tuple<MethodInfo, CallableWebSocketMethodAttribute, AsyncStateMachineAttribute>(m, (CallableWebSocketMethodAttribute)Attribute.GetCustomAttribute(m, typeof(CallableWebSocketMethodAttribute)), m.GetCustomAttribute<AsyncStateMachineAttribute>()));

		/// <summary>
		/// Type handles compared against a method's ReturnType to decide whether a reply carries a
		/// value.
		/// </summary>
		static Type _task = typeof(Task), _genericTask = typeof(Task<>), _void = typeof(void);
		#endregion
	}
}
