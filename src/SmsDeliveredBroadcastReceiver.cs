using Android.Content;
using Android.Widget;
using Android.OS;
using Android.Provider;
using Android.Telephony;
using Android.App;

namespace Pushphone
{
	/// <summary>
	/// Forwards the delivery report of a sent SMS to the service, tagged by the guid passed with
	/// the original request.
	/// </summary>
	class SmsDeliveredBroadcastReceiver : BroadcastReceiver
	{
		public override void OnReceive(Context context, Intent intent)
		{
			if (PushphoneService.ShouldStart(context))
			{
				var guid = intent.GetStringExtra("guid");
				intent = new Intent(context, typeof(PushphoneService));
				intent.PutExtra("smsDelivered", true);
				intent.PutExtra("guid", guid);
				// ResultCode is the result set by the SMS system for this broadcast.
				intent.PutExtra("resultCode", (int)ResultCode);
				context.StartService(intent);
			}
		}
	}
}
