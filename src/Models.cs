using System;
using System.Collections.Generic;

namespace Pushphone.Models
{
	public enum BatteryStatus
	{
		Unknown, Charging, Discharging, NotCharging
	}

	public enum SmsType
	{
		All = 0, Inbox = 1, Sent = 2, Draft = 3, Outbox = 4, Failed = 5, Queued = 6
	}

	public class InvokeMessage
	{
		public string MethodName;
		public object[] Arguments;

		public InvokeMessage(string methodName, params object[] arguments)
		{
			MethodName = methodName;
			Arguments = arguments;
		}
	}

	public class TaskSuccessMessage
	{
		public int TaskId;
		public object Result;

		public TaskSuccessMessage(int taskId, object result)
		{
			TaskId = taskId;
			Result = result;
		}
	}

	public class TaskErrorMessage
	{
		public int TaskId;
		public string Error;

		public TaskErrorMessage(int taskId, string error)
		{
			TaskId = taskId;
			Error = error;
		}

		public TaskErrorMessage(int taskId, Exception exception) : this(taskId, exception.Message)
		{
		}
	}

	public class WifiNetwork
	{
		public string Ssid;
		public string Bssid;

		/// <summary>
		/// Reads the WifiNetworks preference value: the BSSID, one space, then the SSID as is.
		/// </summary>
		public static bool TryParsePreferencesValue(string value, out WifiNetwork network)
		{
			int space = value == null ? -1 : value.IndexOf(' ');
			network = space > 0 ? new WifiNetwork { Bssid = value.Substring(0, space), Ssid = value.Substring(space + 1) } : null;
			return network != null;
		}

		public string ToPreferencesValue()
		{
			return Bssid + " " + Ssid;
		}
	}

	public class ContactMetadata
	{
		public string Id, DisplayName, PhoneNumber, PhotoUri, PhotoThumbnailUri;
	}

	public class InitializationVectors
	{
		public string Model, WallpaperUri;
	}

	public class LogInResponse
	{
		public string Token, CallingCode, WallpaperUri;
		public BatteryStatus BatteryStatus;
		public int BatteryPercentage;
		public DateTime Now;
		public long NowOffset;
	}

	public class CommonFolders
	{
		public FolderMetadata2 Dcim, Pictures, Music, Downloads, Documents, Movies;
	}

	public class FolderMetadata
	{
		public string Name;
		public DateTime LastModified;
	}

	public class FolderMetadata2
	{
		public string Path;
		public DateTime LastModified;
	}

	public class FileMetadata
	{
		public string Name;
		public long Size;
		public DateTime LastModified;
		public bool HasPreview;
	}

	public class FilesAndFoldersMetadata
	{
		public DateTime LastModified;
		public List<FileMetadata> Files;
		public List<FolderMetadata> Folders;
	}

	public class SmsMmsMetadata
	{
		public long Id;
		public SmsType Type;
		public string PhoneNumber, Body;
		public DateTime Date, DateSent;
	}

	public class TelephonyThreadMetadata
	{
		public long Id;
		public DateTime Date;
		public List<string> Recipients;
		public string Snippet;
		public bool IsRead;
	}
}
