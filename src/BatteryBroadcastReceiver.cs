using Android.Content;

namespace Pushphone
{
	/// <summary>
	/// Forwards each battery change to the service as its status and percentage.
	/// </summary>
	class BatteryBroadcastReceiver : BroadcastReceiver
	{
		public override void OnReceive(Context context, Intent intent)
		{
			if (PushphoneService.ShouldStart(context))
			{
				var battery = PushphoneService.GetBattery(intent);
				intent = new Intent(context, typeof(PushphoneService));
				intent.PutExtra("battery", true);
				intent.PutExtra("status", (int)battery.Status);
				intent.PutExtra("percentage", battery.Percentage);
				context.StartService(intent);
			}
		}
	}
}
