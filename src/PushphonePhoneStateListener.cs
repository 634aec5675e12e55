/*
 * Turns phone call state changes into WebSocket messages. Ringing sends onRing with the number
 * and, when known, the contact. Idle sends onIdle and off-hook sends onOffHook. Each message goes
 * to every WebSocket flagged true in the listener.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.Runtime;
using Android.Telephony;
using Pushphone.Models;

namespace Pushphone
{
	internal class PushphonePhoneStateListener : PhoneStateListener
	{
		PushphoneService _service;

		public PushphonePhoneStateListener(PushphoneService service)
		{
			_service = service;
		}

		public override void OnCallStateChanged([GeneratedEnum] CallState state, string incomingNumber)
		{
			// Sending runs on a pool thread so the callback returns at once. A null listener means
			// no server is running, so nothing is sent.
			Task.Run(async () =>
			{
				var httpListener = _service.HttpListener;
				if (httpListener != null)
				{
					switch (state)
					{
						case CallState.Ringing:
							// The contact is added as a second argument only when the number
							// resolves to one.
							var contact = _service.GetContactFromAddress(incomingNumber);
							var invokeMessage = new InvokeMessage("onRing", contact != null ? new object[] { incomingNumber, contact } : new object[] { incomingNumber });

							await Task.WhenAll(httpListener._authorizedWebSockets.Where(p => p.Value).Select(p => p.Key.SendObjectToWebSocketAsync(invokeMessage)));
							break;

						case CallState.Idle:
							await Task.WhenAll(httpListener._authorizedWebSockets.Where(p => p.Value).Select(p => p.Key.SendObjectToWebSocketAsync(new InvokeMessage("onIdle"))));
							break;

						case CallState.Offhook:
							await Task.WhenAll(httpListener._authorizedWebSockets.Where(p => p.Value).Select(p => p.Key.SendObjectToWebSocketAsync(new InvokeMessage("onOffHook"))));
							break;
					}
				}
			});
		}
	}
}
