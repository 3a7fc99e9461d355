/*
 * Builds the start page that lists four connection choices (Wi-Fi, Bluetooth, demo and import) as
 * coloured rows and sends a tap to the matching page. The constructor fills connectionList, which
 * is the list view's items source, and a single ItemSelected handler switches on the chosen
 * entry's Id. On iOS 14 or later, the Wi-Fi choice first sends a UDP packet through
 * SendDummyUDPBroadcast and retries on a timer until one goes out, sharing waitingForPermission
 * with later taps. Wi-Fi and Bluetooth record the chosen type in
 * AppData.connectionFromChooseConnectionPage, and OnAppearing resets it to NotSet whenever the
 * page shows again.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using SceneSet;
using SceneSet.Resx;
using SceneSet.PlatformHelpers;

namespace SceneSet
{
	#region Android connection choices
	public class ChooseConnection : ContentPage
	{
		#region private const doubles
		private const double d_requriedAndroidVersion = 21;
		private const double d_requriedIosVersion = 9;
		#endregion

		#region public variables
		public ListView listView;
		#endregion
		#region Private Variables
		private List<ConnectionInfo> connectionList = new List<ConnectionInfo>();

		private bool waitingForPermission;
		/// <summary>
		/// Resolved from the dependency service when the page is created; SetStatusLabel shows its
		/// text through it.
		/// </summary>
		private IToast notificator = DependencyService.Get<IToast>();
		#endregion

		#region The constructor
		public ChooseConnection()
		{
			Title = AppResources.SceneSetTxt;

			// Each entry gets a base colour and an icon background at 80% of that colour's
			// luminosity. For this orange, HSL luminosity is (1.0 + 0.0) / 2 = 0.5, so the icon
			// square gets 0.4.
			var color = Color.FromRgb(1.0, 0.4, 0.0);
			Color highlightedColor = color.WithLuminosity(color.Luminosity * 0.8);
			string image = "";
			// Both platforms use the same icon name; on any other platform the image stays an
			// empty string.
			switch (Device.RuntimePlatform)
			{
				case Device.iOS:
					image = "ic_wifi_white";
					break;
				case Device.Android:
					image = "ic_wifi_white";
					break;
			}
			connectionList.Add(new ConnectionInfo { Id = ConnectionInfo.Options.WiFi, Image = image, Title = AppResources.WiFiTxt, Description = AppResources.ConnectToLightingRoutersTxt, BackgroundColor = color, ImageBackgroundColor = highlightedColor });

			var osVersion = App.lifecycleHelper.GetOsVersion();
			color = Color.FromRgb(0.25, 0.62, 1.0);
			highlightedColor = color.WithLuminosity(color.Luminosity * 0.8);
			image = "";
			switch (Device.RuntimePlatform)
			{
				case Device.iOS:

					image = "ic_bluetooth_white";
					break;
				case Device.Android:

					image = "ic_bluetooth_white";
					break;
			}
			connectionList.Add(new ConnectionInfo { Id = ConnectionInfo.Options.BLE, Image = image, Title = AppResources.BluetoothTxt, Description = AppResources.ConnectToPelredexTxt, BackgroundColor = color, ImageBackgroundColor = highlightedColor });



			color = Color.FromRgb(0.58, 0.80, 0.30);
			highlightedColor = color.WithLuminosity(color.Luminosity * 0.8);
			image = "";
			switch (Device.RuntimePlatform)
			{
				case Device.iOS:

					image = "ic_change_layout_white";
					break;
				case Device.Android:

					image = "ic_change_layout_white";
					break;
			}
			connectionList.Add(new ConnectionInfo { Id = ConnectionInfo.Options.Demo, Image = image, Title = AppResources.DemoTxt, Description = AppResources.DemoModeTxt, BackgroundColor = color, ImageBackgroundColor = highlightedColor });

			color = Color.FromRgb(0.36, 0.44, 0.70);
			highlightedColor = color.WithLuminosity(color.Luminosity * 0.8);
			image = "";
			switch (Device.RuntimePlatform)
			{
				case Device.iOS:

					image = "ic_cloud_download_white";
					break;
				case Device.Android:

					image = "ic_cloud_download_white";
					break;
			}
			connectionList.Add(new ConnectionInfo { Id = ConnectionInfo.Options.Import, Image = image, Title = AppResources.ImportTxt, Description = AppResources.ImportAConfigurationTxt, BackgroundColor = color, ImageBackgroundColor = highlightedColor });



			listView = new ListView
			{

				SeparatorVisibility = SeparatorVisibility.None,
				RowHeight = 100,

				ItemTemplate = new DataTemplate(typeof(ConnectionCell)),
				ItemsSource = connectionList
			};
			listView.Header = new Label
			{
				Text = AppResources.ChooseYourSceneSetConnectionTxt,
				Margin = new Thickness(5),
			};
			// Clearing the selection raises ItemSelected again with a null item, which the as-cast
			// and null check below turn into a no-op.
			listView.ItemSelected += async (sender, e) =>
			{
				//deselect current item otherwise the same item cannot be selected again
				listView.SelectedItem = null;

				ConnectionInfo connection = e.SelectedItem as ConnectionInfo;

				if (connection != null)
				{
					switch (connection.Id)
					{
						case ConnectionInfo.Options.WiFi:
							// While a retry timer is pending, further Wi-Fi taps do nothing.
							if (!waitingForPermission)
							{
								if (Device.RuntimePlatform == Device.iOS && App.lifecycleHelper.GetOsVersion() >= 14)
								{
									string[] ipAndSubnet = AppData.GetIPAddressAndSubnet();            // IP Address, Subnet mask
									// If the address string is missing or cannot be parsed,
									// ipAddress stays null and the send fails inside its try
									// block, so the retry path runs.
									IPAddress.TryParse(ipAndSubnet[0], out IPAddress ipAddress);
									waitingForPermission = true;


									bool bSent = SendDummyUDPBroadcast(ipAddress);

									if (!bSent)     // try again every 2 seconds until sent
									{
										bool bPageSwitched = false;
										// The callback's return value is read right after the send
										// is queued to the main thread, so the timer can tick once
										// more after a success; bPageSwitched keeps that tick from
										// pushing the page twice.
										Device.StartTimer(TimeSpan.FromSeconds(2), () =>
										{
											Device.BeginInvokeOnMainThread(new Action(async () =>
											{
												if (!bPageSwitched)
												{
													IPAddress.TryParse(AppData.GetIPAddressAndSubnet()[0], out ipAddress);     // the address now: it may have been missing or changed since the tap
													bSent = SendDummyUDPBroadcast(ipAddress);
													if (bSent)
													{
														waitingForPermission = false;
														bPageSwitched = true;
														await SwitchToSelectWorkgroupPage();
													}
												}
											}));
											if (bSent)      // sent, stop the timer
												return false;
											else            // not sent yet, try again in 2 seconds
												return true;
										});
										// Leaving the switch here means navigation happens only
										// from the timer, once a send succeeds.
										break;
									}
									else
										waitingForPermission = false;
								}
								await SwitchToSelectWorkgroupPage();
							}
							break;
						case ConnectionInfo.Options.BLE:
							AppData.connectionFromChooseConnectionPage = Settings.ConnectionType.Pelredex;
							gotoSelectBtDevicePage();
							break;
						case ConnectionInfo.Options.Demo:
							Settings.Connection = Settings.ConnectionType.Demo;
							Settings.Workgroup = "Demo Workgroup";
							Settings.DeleteIPAddressFromSettings();
							// When no saved group pages load, a default group with one router
							// serial number is created and marked for saving.
							if (!AppData.ReadGroupPages())
							{
								GroupPage groupPage = GroupPage.CreateEmpty();
								GroupPage.CreateDefault(ref groupPage);
								AppData.Security.RouterNumbers.Add(new AppSecurity.SerialNumber() { SerNum = 111111 });
								AppData.GroupPages.Add(groupPage);
								AppData.CurrentGroup = groupPage;
								AppData.SettingsNeedSave = true;
							}

							// The shared PelredexConnectionPage should sit in the stack only once.
							// If it is the root, pop back to it; otherwise remove any earlier copy
							// before pushing it.
							if (Navigation.NavigationStack.Count > 0)
							{
								if (Navigation.NavigationStack[0] == ((App)Application.Current).PelredexConnectionPage)
									await Navigation.PopToRootAsync();
								else
								{
									foreach (Page pg in Navigation.NavigationStack)
									{
										if (pg == ((App)Application.Current).PelredexConnectionPage)
										{
											Navigation.RemovePage(pg);
											break;
										}
									}
									await Navigation.PushAsync(((App)Application.Current).PelredexConnectionPage);
								}
							}
							else
								await Navigation.PopToRootAsync();
							break;
						case ConnectionInfo.Options.Import:
							{
								// Import shows a notice first and opens the file share page only
								// after the notice is dismissed.
								await DisplayAlert(AppResources.PleaseNote, AppResources.AtLeastConnectOnce, AppResources.OkTxt);
								await Navigation.PushAsync(new FileSharePage());
							}
							break;
						default:
							break;
					}
				}
			};

			Content = listView;
		}

		/// <summary>
		/// Returns true only if connecting and sending the fixed ASCII message to port 9 of the
		/// given address raised no exception. Any exception, including one from a null address,
		/// yields false, and the socket is closed either way.
		/// </summary>
		private static bool SendDummyUDPBroadcast(IPAddress iPAddress)
		{
			bool bOK = true;
			UdpClient socket = new UdpClient();
			try
			{
				IPEndPoint iPEndPoint = new IPEndPoint(iPAddress, 9);
				socket.Connect(iPEndPoint);
				byte[]data = Encoding.ASCII.GetBytes("Is anybody there?");
				socket.Send(data, data.Length);
			}
			catch (Exception)
			{
				bOK = false;
			}
			finally
			{
				socket.Close();
			}
			return bOK;
		}

		private async Task SwitchToSelectWorkgroupPage()
		{
			// Marks the choice as ObdaLio and drops any current comms connection before the
			// workgroup page opens.
			AppData.connectionFromChooseConnectionPage = Settings.ConnectionType.ObdaLio;
			if (App.commsController != null)
			{
				App.commsController.Disconnect(false, false);
			}
			await Navigation.PushAsync(new SelectWorkgroupPage());
		}

		protected override void OnAppearing()
		{
			// Coming back to this page clears the earlier choice; the Wi-Fi and Bluetooth paths
			// set it again before navigating.
			AppData.connectionFromChooseConnectionPage = Settings.ConnectionType.NotSet;
			base.OnAppearing();
		}

		/// <summary>
		/// Reuses the app's single PelredexSelectionPage, so any copy already in the stack is
		/// removed before it is pushed again.
		/// </summary>
		public async void gotoSelectBtDevicePage()
		{
			foreach (Page pg in Navigation.NavigationStack)
			{
				if (pg == ((App)Application.Current).PelredexSelectionPage)
				{
					Navigation.RemovePage(pg);
					break;
				}
			}
			await Navigation.PushAsync(((App)Application.Current).PelredexSelectionPage);
		}


		
		/// <summary>
		/// Shows the text as a toast, except when the app was launched from a file.
		/// </summary>
		public void SetStatusLabel(string text)
		{
			if (!App.launchedFromFile)
				notificator.MakeToast(text);
		}


		#endregion
	}
    #endregion
}
