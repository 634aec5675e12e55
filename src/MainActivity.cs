/*
 * Settings screen that also keeps PushphoneService running or stopped to match the preferences. On
 * creation it starts the service if ShouldStart allows, shows a one-time welcome dialog, and loads
 * the preference layout. It fills the Wi-Fi network choice from the current scan results, then
 * listens for preference changes to start, stop or restart the service. The listener registered in
 * OnCreate is removed in OnDestroy.
 */
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Content.PM;
using Android.Preferences;
using Android.Widget;
using Android.Net.Wifi;
using Pushphone.Models;

namespace Pushphone
{
	[Activity(Label = "Pushphone", MainLauncher = true, Icon = "@drawable/ic_launcher", LaunchMode = LaunchMode.SingleTask)]
	public class MainActivity : PreferenceActivity, ISharedPreferencesOnSharedPreferenceChangeListener
	{
		protected override void OnCreate(Bundle bundle)
		{
			// Runs on every creation of the screen, independent of the first-run dialog below.
			if (PushphoneService.ShouldStart(this))
				StartService(new Intent(this, typeof(PushphoneService)));

			base.OnCreate(bundle);

			var sharedPreferences = PreferenceManager.GetDefaultSharedPreferences(this);
			if (!sharedPreferences.GetBoolean("HasStartedBefore", false))
			{
				new AlertDialog.Builder(this)
					.SetIcon(Resource.Drawable.ic_launcher)
					.SetTitle("Pushphone")
					.SetMessage("Please set a password and choose a WiFi network to get started.\n\nAn icon and a URL will appear in the status bar when Pushphone is running. You can access your phone on your desktop using this URL.\n\nThank you for choosing Pushphone.")
					.SetPositiveButton("Got it!", (sender, args) => { })
					.Create().Show();

				// The flag is committed immediately so the welcome dialog appears only on the
				// first launch.
				using (var preferencesEditor = sharedPreferences.Edit())
				{
					preferencesEditor.PutBoolean("HasStartedBefore", true);
					preferencesEditor.Commit();
				}
			}

			AddPreferencesFromResource(Resource.Xml.Preferences);

			// The trusted networks are chosen among the Wi-Fi networks in range.
			var scanResults = ((WifiManager)GetSystemService(WifiService)).ScanResults;
			var wifiNetworks = (MultiSelectListPreference)FindPreference("WifiNetworks");
			wifiNetworks.SetEntries(scanResults.Select(r => r.Ssid).ToArray());
			// Each entry shows the SSID but stores SSID and BSSID together, so two networks with
			// the same SSID stay distinct.
			wifiNetworks.SetEntryValues(scanResults.Select(r => new WifiNetwork { Ssid = r.Ssid, Bssid = r.Bssid }.ToPreferencesValue()).ToArray());

			PreferenceManager.GetDefaultSharedPreferences(this).RegisterOnSharedPreferenceChangeListener(this);
		}

		public void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key)
		{
			// A port change always stops the service before possibly starting it again; any other
			// key only starts or stops it to match ShouldStart.
			if (key == "Port")
			{
				StopService(new Intent(this, typeof(PushphoneService)));
				if (PushphoneService.ShouldStart(this))
					StartService(new Intent(this, typeof(PushphoneService)));
			}
			else
			{
				if (PushphoneService.ShouldStart(this))
					StartService(new Intent(this, typeof(PushphoneService)));
				else
					StopService(new Intent(this, typeof(PushphoneService)));
			}
		}

		protected override void OnDestroy()
		{
			// Pairs with the registration at the end of OnCreate.
			PreferenceManager.GetDefaultSharedPreferences(this).UnregisterOnSharedPreferenceChangeListener(this);
			base.OnDestroy();
		}
	}
}
