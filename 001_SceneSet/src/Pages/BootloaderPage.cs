/*
 * Builds a firmware-update screen for a connected panel and drives it from notifications published
 * by the comms controller. The constructor picks which update button to show from the
 * FirmwareVersionStatus passed in. It also hands the BLE and STM32 boot block lists from AppData
 * to App.commsController before any upload can be started. OnAppearing subscribes to progress,
 * timer, remaining-time, info and connection messages, and OnDisappearing unsubscribes them and
 * pauses the countdown timer, so the page reacts only while it is shown. A progress value of
 * exactly 1 or a disconnect sends navigation back to the connection page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Xamarin.Forms;
using SceneSet.PlatformHelpers;
using Xamarin.Forms.Xaml;
using SceneSet.Resx;

namespace SceneSet
{
  class BootloaderPage : ContentPage
  {
    ILifecycleHelper helper;
    ProgressBar progressBar;
    Label label_firmupdateinfo;
    Label label_estimatedTimeInfo;
    System.Threading.Timer OtaBlockTimer;
    /// <summary>
    /// Countdown start of 160 seconds (02:40), reduced by one second per timer tick and replaced
    /// whenever a remaining-time notification arrives.
    /// </summary>
    TimeSpan remainingTime = new TimeSpan(0, 0, 0, 160);

    public BootloaderPage(FirmwareVersionStatus firmStatus)
    {
      this.helper = DependencyService.Get<ILifecycleHelper>();
      //bootloader buttons style
      LayoutOptions layoutOption = LayoutOptions.CenterAndExpand;

      Title = AppResources.FirmwareUpdateTxt;
      StackLayout rl = new StackLayout { Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.FillAndExpand };

      label_firmupdateinfo = new Label { Text = AppResources.ReadyToStartFirmwareUpdateTxt, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.CenterAndExpand };
      rl.Children.Add(label_firmupdateinfo);

      label_estimatedTimeInfo = new Label { Text = "", HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.CenterAndExpand };
      rl.Children.Add(label_estimatedTimeInfo);

      rl.Children.Add(new StackLayout
      {
        Orientation = StackOrientation.Vertical,
        HorizontalOptions = LayoutOptions.Center,
        VerticalOptions = LayoutOptions.CenterAndExpand,
        Children = {
          new Label {
            Text = AppResources.DeviceProximityWarning1Txt,
            FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
          },
          new Label {
            Text = AppResources.DeviceProximityWarning2Txt,
            FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.CenterAndExpand
          }
        }

      });

      progressBar = new ProgressBar { Progress = 0 };
      rl.Children.Add(progressBar);

      Button cancelBootloaderBtn = new Button
      {
        IsEnabled = false,
        Text = AppResources.CancelTxt,
        BorderWidth = 1,
        WidthRequest = 250
      };
      cancelBootloaderBtn.HorizontalOptions = layoutOption;
      cancelBootloaderBtn.Clicked += (sender, e) =>
      {
        // For any status other than ContinueSTMUpdate, Cancel just pops this page.
        if (firmStatus == FirmwareVersionStatus.ContinueSTMUpdate)//allow clear disconnect if issue in ota
          App.commsController.Disconnect(true, true);
        else
          Navigation.PopAsync();
      };
      // Cancel is usable from the start and is only disabled again when one of the update buttons
      // is pressed.
      cancelBootloaderBtn.IsEnabled = true;

      Button bootloaderBleBtn = new Button { Text = AppResources.BleFirmUpdateTxt, BorderWidth = 1 };
      bootloaderBleBtn.WidthRequest = 250;
      bootloaderBleBtn.HorizontalOptions = layoutOption;
      bootloaderBleBtn.Clicked += (sender, e) =>
      {
        // Disabling both buttons prevents starting the update twice or cancelling it from this
        // page; nothing on this page re-enables them.
        bootloaderBleBtn.IsEnabled = false;
        cancelBootloaderBtn.IsEnabled = false;
        // ContinueBLEUpdate starts the block upload at once, while BLENeedUpdate only asks the
        // controller to enable BLE OTA; any other status does nothing beyond disabling the
        // buttons.
        if (firmStatus == FirmwareVersionStatus.ContinueBLEUpdate)
          startBleBootloaderUpload();
        else if (firmStatus == FirmwareVersionStatus.BLENeedUpdate)
          App.commsController.enableBleOTA();
      };
      
      Button bootloaderSTM32Btn = new Button { Text = AppResources.StmFirmUpdateTxt, BorderWidth = 1 };
      bootloaderSTM32Btn.WidthRequest = 250;
      bootloaderSTM32Btn.HorizontalOptions = layoutOption;
      bootloaderSTM32Btn.Clicked += (sender, e) =>
      {
        bootloaderSTM32Btn.IsEnabled = false;
        cancelBootloaderBtn.IsEnabled = false;
        // Same split as the BLE button: a resumed update uploads blocks directly, and a fresh one
        // (including BothNeedUpdate) first enables STM OTA.
        if (firmStatus == FirmwareVersionStatus.ContinueSTMUpdate)
          startStm32BootloaderUpload();
        else if (firmStatus == FirmwareVersionStatus.STMNeedUpdate || firmStatus == FirmwareVersionStatus.BothNeedUpdate)
          App.commsController.enableStmOTA();
      };

      // At most one update button is shown: BothNeedUpdate gets the STM32 button, and a status
      // matching neither set leaves only Cancel.
      if ((firmStatus == FirmwareVersionStatus.STMNeedUpdate) ||
          (firmStatus == FirmwareVersionStatus.BothNeedUpdate) ||
          (firmStatus == FirmwareVersionStatus.ContinueSTMUpdate))
      {
        rl.Children.Add(bootloaderSTM32Btn);
      }
      if (firmStatus == FirmwareVersionStatus.BLENeedUpdate || firmStatus == FirmwareVersionStatus.ContinueBLEUpdate)
        rl.Children.Add(bootloaderBleBtn);

      rl.Children.Add(cancelBootloaderBtn);
      this.Content = new ScrollView { Content = rl, Padding = new Thickness(10) };

      // A null list leaves whatever block list the controller already holds.
      List<string> bleBootLoaderList = AppData.createBlebootList();
      if (bleBootLoaderList != null)
      {
        App.commsController.setBleBootLoaderBlocks_list(bleBootLoaderList);
      }

      PelredexPanel panel = App.commsController.GetSelectedPanel();
      bootloader_Update stmBootList = null;
      if (panel != null)
      {
        // The file suffix comes from the selected panel's generation, with null turned into an
        // empty string; with no selected panel the "_GenOnePointFive" suffix is used.
        stmBootList = AppData.createStmbootList(panel.getPelredexGenerationUpdateFileExt() ?? "");
      }
      else
      {
        stmBootList = AppData.createStmbootList("_GenOnePointFive");
      }
      if (stmBootList != null)
      {
        App.commsController.setStm32BootLoaderBlocks_obj(stmBootList);
      }
    }

    /// <summary>
    /// All events processing for the BootloaderPage is defined in the OnAppearing() function.
    /// </summary>
    protected override void OnAppearing()
    {
      base.OnAppearing();
      // Resumes a timer paused by OnDisappearing; due time 0 fires a tick immediately, then every
      // 1000 ms. Does nothing if no timer exists yet.
      OtaBlockTimer?.Change(0, 1000);

      MessagingCenter.Subscribe<ICommsController, double>(this, MessageCenterNotifications.notification_OTAProgress, (sender, arg) =>
      {
        Device.BeginInvokeOnMainThread(async () =>
        {
            // arg is a 0 to 1 fraction animated over 250 ms; only an exact value of 1 is treated
            // as completion.
            await progressBar.ProgressTo(arg, 250, Easing.Linear);
            if (arg == 1)
            {
                if (App.commsController.GetSelectedPanel() != null)
                {
                    PelredexPanelSettings panelSettings = App.commsController.GetSelectedPanel().PanelSettings;
                    if (panelSettings != null)
                    {
                        // Stores the new BLE and STM versions on the panel settings before
                        // clearing the controller's update status.
                        panelSettings.bleFirmwareVersion = AppData.BleFirmVersion;
                        panelSettings.stmFirmwareVersion = App.commsController.GetSelectedPanel().getLatestOtaVersion();
                        App.commsController.resetFirmwareUpdateStatus();
                    }
                }
                //show complete message
                await DisplayAlert(AppResources.FirmwareUpdateTxt, AppResources.FirmwareUpdateCompleteTxt, AppResources.OkTxt);
                //go back to first page, needs to restart comms
                if (Navigation.NavigationStack.Count > 0)
                {
                    // When the connection page is the root, popping to root returns to it.
                    // Otherwise any copy deeper in the stack is removed first, so after the push
                    // it appears once, on top.
                    if (Navigation.NavigationStack[0] == (Application.Current as App).PelredexConnectionPage)
                    {
                        await Navigation.PopToRootAsync();
                    }
                    else { //something went wrong, the bootloader page is the root page!
                        foreach (Page page in Navigation.NavigationStack) {
                            if(page == (Application.Current as App).PelredexConnectionPage) {
                                Navigation.RemovePage(page);
                                // Breaking right after RemovePage stops the loop from enumerating
                                // the stack it just changed.
                                break;
                            }
                        }
                        await Navigation.PushAsync((Application.Current as App).PelredexConnectionPage);
                    }
                }
                else
                {
                    // With an empty navigation stack, fall back to a plain pop to root.
                    await Navigation.PopToRootAsync();
                }
            }
        });
      });
      //Stm32 OTA with block handshake
      MessagingCenter.Subscribe<ICommsController, bool>(this, MessageCenterNotifications.notification_SetUpdateTimer, (sender, arg) =>
      {
        if (arg)//start the timer
        {
          // The stopwatch is passed as the timer state so each tick can report the time elapsed
          // since this start message.
          System.Diagnostics.Stopwatch otaStopwatch = new System.Diagnostics.Stopwatch();
          otaStopwatch.Start();
          // Disposing any earlier timer keeps a repeated start message from leaving two timers
          // ticking.
          OtaBlockTimer?.Dispose();
          OtaBlockTimer = new System.Threading.Timer((stopwatch) =>
                        {
                          TimeSpan ts = ((Stopwatch)stopwatch).Elapsed;
                          Device.BeginInvokeOnMainThread(() =>
                          {
                            // The timer callback runs off the UI thread, so the label is set on
                            // the main thread. Each tick subtracts one second: from 160 s the
                            // first tick shows 02:39.
                            label_estimatedTimeInfo.Text = "Estimated Time Remaining: " + (remainingTime = remainingTime.Subtract(TimeSpan.FromSeconds(1))).ToString(@"mm\:ss");
                          });
                          // Publishes the elapsed time every tick, with this page as sender.
                          MessagingCenter.Send(this as ContentPage, MessageCenterNotifications.notification_UpdatedOtaTime, ts);
                        }, otaStopwatch, 0, 1000);
        }
        else//end the timer
        {
          // Nulling the field turns the ?.Change calls in OnAppearing and OnDisappearing into
          // no-ops until a new start message arrives.
          OtaBlockTimer?.Dispose();
          OtaBlockTimer = null;
        }
      });
      MessagingCenter.Subscribe<ICommsController, int[]>(this, MessageCenterNotifications.notification_RemainingOtaTime, (sender, arg) =>
      {
        // Remaining time is arg[0] minus arg[1] seconds, so {160, 40} shows 02:00; arg needs at
        // least two elements. Later ticks keep counting down from this value.
        remainingTime = (TimeSpan.FromSeconds(arg[0])).Subtract(TimeSpan.FromSeconds(arg[1]));
        Device.BeginInvokeOnMainThread(() =>
        {
          label_estimatedTimeInfo.Text = "Estimated Time Remaining: " + remainingTime.ToString(@"mm\:ss");
        });
      });

      MessagingCenter.Subscribe<ICommsController, string>(this, MessageCenterNotifications.notification_GeneralInfo, (sender, arg) =>
      {
        Device.BeginInvokeOnMainThread(() =>
        {
          // Null or empty messages are ignored, so the label keeps its last text.
          if (!string.IsNullOrEmpty(arg))
          {
            label_firmupdateinfo.Text = arg;
          }
        });
      });

      //If the device gets disconnected
      MessagingCenter.Subscribe<ICommsController, ConnectionStatusAndEndPoint>(this, MessageCenterNotifications.notification_ConnectionStatusChanged, (sender, arg) =>
      {
        Device.BeginInvokeOnMainThread(async () =>
        {
          // On disconnect, the user is alerted and then returned to the connection page by the
          // same navigation steps used on completion.
          if (arg.status == ConnectionStatus.Disconnected)
          {
              await DisplayAlert(AppResources.NotConnectedTxt, AppResources.PanelNotConnectedTxt, AppResources.OkTxt);
              if (Navigation.NavigationStack.Count > 0)
              {
                  if (Navigation.NavigationStack[0] == (Application.Current as App).PelredexConnectionPage)
                  {
                      await Navigation.PopToRootAsync();
                  }
                  else { //something went wrong, the bootloader page is the root page!
                      foreach (Page page in Navigation.NavigationStack) {
                          if(page == (Application.Current as App).PelredexConnectionPage) {
                              Navigation.RemovePage(page);
                              break;
                          }
                      }
                      await Navigation.PushAsync((Application.Current as App).PelredexConnectionPage);
                  }
              }
              else
              {
                  await Navigation.PopToRootAsync();
              }
          }
          else if (arg.status == ConnectionStatus.ConnectedasContinueBootloader)//the link is back during the update
          {
              // When the link returns in bootloader-continue state, the STM32 upload restarts,
              // whatever status this page was built with.
              startStm32BootloaderUpload();
          }
        });
      });

    }

    protected override void OnDisappearing()
    {
      base.OnDisappearing();
      // The timer is paused rather than disposed, so OnAppearing can resume it.
      OtaBlockTimer?.Change(Timeout.Infinite, Timeout.Infinite);

      MessagingCenter.Unsubscribe<ICommsController, double>(this, MessageCenterNotifications.notification_OTAProgress);
      MessagingCenter.Unsubscribe<ICommsController, bool>(this, MessageCenterNotifications.notification_SetUpdateTimer);
      MessagingCenter.Unsubscribe<ICommsController, int[]>(this, MessageCenterNotifications.notification_RemainingOtaTime);
      MessagingCenter.Unsubscribe<ICommsController, string>(this, MessageCenterNotifications.notification_GeneralInfo);
      MessagingCenter.Unsubscribe<ICommsController, ConnectionStatusAndEndPoint>(this, MessageCenterNotifications.notification_ConnectionStatusChanged);
    }

    public void startBleBootloaderUpload()
    {
      App.commsController.startBleBootloaderUpload();
    }

    public void startStm32BootloaderUpload()
    {
      App.commsController.startStm32BootloaderUpload();
    }

    /// <summary>
    /// Concatenates two arrays, e.g. {1,2} and {3} give {1,2,3}; returns null instead of throwing
    /// if either input is null.
    /// </summary>
    public byte[] joinBytes(byte[] bytes1, byte[] bytes2)
    {
      byte[] joinedBytes = null;
      if (bytes1 != null && bytes2 != null)
      {
        joinedBytes = new byte[bytes1.Length + bytes2.Length];
        System.Buffer.BlockCopy(bytes1, 0, joinedBytes, 0, bytes1.Length);
        System.Buffer.BlockCopy(bytes2, 0, joinedBytes, bytes1.Length, bytes2.Length);
      }
      return joinedBytes;
    }

    /// <summary>
    /// Adds bytes in pairs, truncating each pair to a byte, then returns 256 minus the total mod
    /// 256. For {0x10,0x20,0x30,0x40} the pairs give 0x30 + 0x70 = 160, so 96 (0x60) is returned; a
    /// total of 0 mod 256 gives 256, which casts to 0. The length must be even or the i + 1 read
    /// goes out of range.
    /// </summary>
    public byte getBytesChecksum1(byte[] byte_value)
    {
      int sum = 0;
      byte temp;

      for (int i = 0; i < byte_value.Length; i += 2)
      {
        temp = (byte)(byte_value[i] + byte_value[i + 1]);
        sum += temp;

      }//next i
      sum %= 256;
      temp = (byte)(256 - sum);
      return temp;
    }

    /// <summary>
    /// Returns a new array one element longer, with the byte appended; the input array is not
    /// modified.
    /// </summary>
    public byte[] addByteToEndBytesArray(byte[] oldBytesArray, byte byte_to_add)
    {
      byte[] returnBytesArray = new byte[oldBytesArray.Length + 1];
      oldBytesArray.CopyTo(returnBytesArray, 0);
      returnBytesArray[oldBytesArray.Length] = byte_to_add;

      return returnBytesArray;
    }



  }
}
