/*
 * Handles incoming SMS broadcasts. It decodes the message parts and, when the service should run,
 * hands the message to PushphoneService as extras on a start intent.
 */
using System;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Telephony;

namespace Pushphone
{
	[BroadcastReceiver]
	[IntentFilter(new[] { "android.provider.Telephony.SMS_RECEIVED" })]
	class SmsReceivedBroadcastReceiver : BroadcastReceiver
	{
		public override void OnReceive(Context context, Intent intent)
		{
			if (intent.Action != "android.provider.Telephony.SMS_RECEIVED")
				return;

			var extras = intent.Extras;
			if (extras == null)
				return;

			// Each PDU is one part of a message. The format extra tells CreateFromPdu how to
			// decode it.
			var pdusObj = Android.Runtime.JNIEnv.GetArray<Java.Lang.Object>(extras.Get("pdus").Handle);
			var format = extras.GetString("format");
			var smses = new SmsMessage[pdusObj.Length];
			for (int i = 0; i < smses.Length; i++)
			{
				var pdu = new byte[Android.Runtime.JNIEnv.GetArrayLength(pdusObj[i].Handle)];
				Android.Runtime.JNIEnv.CopyArray(pdusObj[i].Handle, pdu);
				smses[i] = SmsMessage.CreateFromPdu(pdu, format);
			}
			// Nothing is forwarded when no parts decoded or when the service isn't meant to run.
			if (smses.Length == 0 || !PushphoneService.ShouldStart(context))
				return;

			intent = new Intent(context, typeof(PushphoneService));
			intent.PutExtra("smsReceived", true);
			// Sender and timestamp come from the first part, while the body joins every part in
			// order.
			intent.PutExtra("originatingAddress", smses[0].OriginatingAddress);
			intent.PutExtra("messageBody", String.Join("", smses.Select(m => m.MessageBody)));
			intent.PutExtra("timestampMillis", smses[0].TimestampMillis);
			context.StartService(intent);
		}
	}
}
