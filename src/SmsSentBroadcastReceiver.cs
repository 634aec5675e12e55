using Android.Content;
using Android.Widget;
using Android.OS;
using Android.Provider;
using Android.Telephony;
using Android.App;

namespace Pushphone
{
	/// <summary>
	/// Forwards the send result of an SMS to the service; nothing is forwarded when the service
	/// should not run.
	/// </summary>
	class SmsSentBroadcastReceiver : BroadcastReceiver
	{
		public override void OnReceive(Context context, Intent intent)
		{
			if (PushphoneService.ShouldStart(context))
			{
				var guid = intent.GetStringExtra("guid");
				// A new explicit intent is built so only the guid and result reach the service.
				intent = new Intent(context, typeof(PushphoneService));
				intent.PutExtra("smsSent", true);
				intent.PutExtra("guid", guid);
				intent.PutExtra("resultCode", (int)ResultCode);
				context.StartService(intent);
			}
		}
	}
}
