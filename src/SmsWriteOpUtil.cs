using System;
using Android.Content;
using Android.Runtime;

namespace Pushphone
{
	/// <summary>
	/// Reads and sets the hidden app-ops OP_WRITE_SMS of this app, which lets an app that is not
	/// the default SMS app write to the SMS provider.
	/// </summary>
	static class SmsWriteOpUtil
	{
		const int OP_WRITE_SMS = 15;
		const int MODE_ALLOWED = 0;
		const int MODE_IGNORED = 1;

		public static bool IsWriteEnabled(Context context)
		{
			var appOps = context.GetSystemService(Context.AppOpsService);
			IntPtr appOpsClass = Android.Runtime.JNIEnv.GetObjectClass(appOps.Handle);
			IntPtr packageName = Android.Runtime.JNIEnv.NewString(context.PackageName);
			int mode = Android.Runtime.JNIEnv.CallIntMethod(appOps.Handle, Android.Runtime.JNIEnv.GetMethodID(appOpsClass, "checkOp", "(IILjava/lang/String;)I"),
				new JValue(OP_WRITE_SMS), new JValue(Android.OS.Process.MyUid()), new JValue(packageName));
			Android.Runtime.JNIEnv.DeleteLocalRef(packageName);
			Android.Runtime.JNIEnv.DeleteLocalRef(appOpsClass);
			return mode == MODE_ALLOWED;
		}

		public static bool SetWriteEnabled(Context context, bool enabled)
		{
			var appOps = context.GetSystemService(Context.AppOpsService);
			IntPtr appOpsClass = Android.Runtime.JNIEnv.GetObjectClass(appOps.Handle);
			IntPtr packageName = Android.Runtime.JNIEnv.NewString(context.PackageName);
			Android.Runtime.JNIEnv.CallVoidMethod(appOps.Handle, Android.Runtime.JNIEnv.GetMethodID(appOpsClass, "setMode", "(IILjava/lang/String;I)V"),
				new JValue(OP_WRITE_SMS), new JValue(Android.OS.Process.MyUid()), new JValue(packageName), new JValue(enabled ? MODE_ALLOWED : MODE_IGNORED));
			Android.Runtime.JNIEnv.DeleteLocalRef(packageName);
			Android.Runtime.JNIEnv.DeleteLocalRef(appOpsClass);
			return IsWriteEnabled(context) == enabled;
		}
	}
}
