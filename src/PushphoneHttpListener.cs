/*
 * HTTP listener bound to the phone's Wi-Fi address that accepts TCP connections only from
 * private-range or loopback addresses. It also holds the shared WebSocket and token state that
 * other classes read. PushphonePhoneStateListener uses _authorizedWebSockets to find the clients
 * to notify. Stopping closes each authorized WebSocket's TCP client and clears the tokens.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using Android.Net.Wifi;

namespace Pushphone
{
	class PushphoneHttpListener: HttpListener<PushphoneHttpRequest>
	{
		internal int _webSocketsCount;
		

		internal PushphoneService _service;

		/// <summary>
		/// Phone-state events are sent only to entries whose value is true.
		/// </summary>
		internal ConcurrentDictionary<PushphoneHttpRequest, bool> _authorizedWebSockets = new ConcurrentDictionary<PushphoneHttpRequest, bool>();
		internal ConcurrentDictionary<string, HashSet<PushphoneHttpRequest>> _authorizedWebSocketsByIpAddress = new ConcurrentDictionary<string, HashSet<PushphoneHttpRequest>>();
		internal ConcurrentDictionary<string, bool> _tokens = new ConcurrentDictionary<string, bool>();
		internal object _webSocketClientsSynchronizationObject = new object();

		/// <summary>
		/// Binds to the phone's current WiFi address, with a backlog of 4 pending connections.
		/// </summary>
		public PushphoneHttpListener(PushphoneService service, int port = 8080)
			: base(GetCurrentIPAddress(), port, 4)
		{
			_service = service;
		}

		static IPAddress GetCurrentIPAddress()
		{
			var wifiManager = (WifiManager)global::Android.App.Application.Context.GetSystemService(global::Android.Content.Context.WifiService);
			// WifiManager returns the address as a little-endian int, which matches what the
			// IPAddress(long) constructor expects once read as unsigned.
			return new IPAddress((uint)wifiManager.ConnectionInfo.IpAddress);
		}


		protected override bool ShouldAcceptTcpClient(TcpClient tcpClient)
		{
			// Only the remote address is checked; anything outside the ranges below is refused.
			var remoteEndPoint = (IPEndPoint)tcpClient.Client.RemoteEndPoint;
			var remoteIPAddress = remoteEndPoint.Address;

			return IsPrivateIPAddress(remoteIPAddress);
		}

		static bool IsPrivateIPAddress(IPAddress addr)
		{
			var addrString = addr.ToString();
			var addrDotPos = addrString.IndexOf('.');
			switch (addrString.Substring(0, addrDotPos))
			{
				case "10":
					return true;

				case "172":
					addrDotPos++;
					int secondOctet = Int32.Parse(addrString.Substring(addrDotPos, addrString.IndexOf('.', addrDotPos) - addrDotPos), CultureInfo.InvariantCulture);
					if (16 <= secondOctet && secondOctet <= 31)
						return true;
					break;

				case "192":
					addrDotPos++;
					return addrString.Substring(addrDotPos, addrString.IndexOf('.', addrDotPos) - addrDotPos) == "168";

				default:
					if (IPAddress.IsLoopback(addr))
						return true;
					break;
			}
			return false;
		}

		protected override void DoStop()
		{
			// Each close is wrapped on its own, so one failing client doesn't stop the others from
			// being closed.
			foreach (var authorizedWebSocket in _authorizedWebSockets)
			{
				try
				{
					authorizedWebSocket.Key._tcpClient.Close();
				}
				catch
				{
				}
			}
			_tokens.Clear();
		}
	}
}
