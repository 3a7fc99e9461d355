/*
 * Builds a settings page for the group held in AppData.CurrentGroup. For each scene-recall button
 * it adds a scene-name entry and a scene-number entry, and tags both with the button's Id through
 * StyleId so the change handlers can find that button again. Edits are written straight onto the
 * button objects or the group and raise AppData.SettingsNeedSave, but nothing is saved here. Each
 * time the page appears, it rebuilds a colour-temperature range control if the group uses the CT
 * control type, and that control's changes copy the mired limits back to the group. Two click
 * handlers push the colour and photo pages.
 */
using System;
using System.Linq;

using Newtonsoft.Json;
using Plugin.Settings;
using Plugin.Settings.Abstractions;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SceneSet
{
	public partial class BLEGroupPageSettingsPage : ContentPage
	{

		public BLEGroupPageSettingsPage ()
		{
			InitializeComponent();

			// Counts only scene-recall buttons, so the headings read "Scene Button 1", "Scene
			// Button 2" and so on, however many other buttons sit between them in the list.
			int sceneButtonNumber = 0;
			foreach (var button in AppData.CurrentGroup.Buttons)
			{
				if (button.Type == AppButton.ButtonType.SceneRecall)
				{
					sceneButtonNumber++;

					SceneNumsStack.Children.Add(new Label()
					{
						Text = "Scene Button " + sceneButtonNumber,
						FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
						TextColor = (Color)Application.Current.Resources["AccentColor"],
						HorizontalOptions = LayoutOptions.Start,
						HorizontalTextAlignment = TextAlignment.Start	
					});

					SceneNumsStack.Children.Add(new Label()
					{
						Text = "Friendly Scene Name",
						FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
						TextColor = (Color)Application.Current.Resources["PrimaryColor"],
						HorizontalOptions = LayoutOptions.Start,
						HorizontalTextAlignment = TextAlignment.Start
					});

					// When no name is set, the entry falls back to "Scene N", built from the
					// 0-based Action; for example, Action 2 with a blank name shows "Scene 3".
					var sceneNameEntry = new Entry()
					{
						Text = (String.IsNullOrWhiteSpace(button.SceneName)) ? "Scene " + (button.Action + 1) : button.SceneName,
						TextColor = (Color)Application.Current.Resources["PrimaryColor"],
						Keyboard = Keyboard.Text,
						HorizontalOptions = LayoutOptions.Start,
						WidthRequest = (Device.Idiom == TargetIdiom.Phone ? 300 : 400),
						StyleId = button.Id.ToString()
					};

					sceneNameEntry.TextChanged += sceneNameEntry_TextChanged;

					SceneNumsStack.Children.Add(sceneNameEntry);


					SceneNumsStack.Children.Add(new Label()
					{
						Text = "Scene Number",
						FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
						TextColor = (Color)Application.Current.Resources["PrimaryColor"],
						HorizontalOptions = LayoutOptions.Start,
						HorizontalTextAlignment = TextAlignment.Start

					});
					// The scene number is shown 1-based, so Action 0 appears as "1".
					var numberEntry = new Entry()
					{
						Text = (button.Action + 1).ToString(),
						TextColor = (Color)Application.Current.Resources["PrimaryColor"],
						Keyboard = Keyboard.Numeric,
						HorizontalOptions = LayoutOptions.Start,
						WidthRequest = 200,
						StyleId = button.Id.ToString()
					};

					numberEntry.TextChanged += numberEntry_TextChanged;

					SceneNumsStack.Children.Add(numberEntry);
				}
			}
		}

		

		protected override void OnAppearing()
		{
			base.OnAppearing();

			// The stack is cleared first because OnAppearing runs on every return to the page, and
			// without this a second range control would be stacked under the first.
			CTStack.Children.Clear();
			if (AppData.CurrentGroup.ControlType == GroupPage.OrbitControlType.CT)
			{
				RelativeLayout topLayout = new RelativeLayout() { HeightRequest = 200 };
				CTStack.Children.Add(topLayout);

				CTRangeContentView ctRangeContentView = new CTRangeContentView();
				ctRangeContentView.OnCTValueChanged += ctRangeContentView_OnCTValueChanged;
				topLayout.Children.Add(
					ctRangeContentView,
					Constraint.RelativeToParent((parent) => { return parent.X; }),
					Constraint.RelativeToParent((parent) => { return parent.Y; }),
					Constraint.RelativeToParent((parent) => { return parent.Width; }),
					Constraint.RelativeToParent((parent) => { return parent.Height; }));
			}
		}

		void ctRangeContentView_OnCTValueChanged(object sender, EventArgs e)
		{
			CTRangeContentView ctv = (CTRangeContentView)sender;
			AppData.CurrentGroup.HighestMired = ctv.HighestMired;
			AppData.CurrentGroup.LowestMired = ctv.LowestMired;
			AppData.SettingsNeedSave = true;
		}

		void sceneNameEntry_TextChanged(object sender, TextChangedEventArgs e)
		{
			var sceneNameEntry = (Entry)sender;
			// int.Parse relies on StyleId holding the button Id that the constructor set.
			int buttonNumber = int.Parse(sceneNameEntry.StyleId);
			string sceneName = sceneNameEntry.Text;
			AppButton button = AppData.CurrentGroup.Buttons.Where(i => i.Id == buttonNumber).FirstOrDefault();
			// If no button has that Id, the name is dropped, but the save flag is still raised.
			if (button != null)
			{
				button.SceneName = sceneName;
			}
			AppData.SettingsNeedSave = true;
		}

		void numberEntry_TextChanged(object sender, TextChangedEventArgs e)
		{
			var numberEntry = sender as Entry;
			if (numberEntry != null)
			{
				uint sceneNumber = 0;
				// Text that is not a number or falls outside 1 to 16, such as "0", "17" or an
				// empty box, is ignored and leaves the previous Action in place.
				if (UInt32.TryParse(e.NewTextValue,out sceneNumber) && sceneNumber > 0 && sceneNumber < 17) // allow 1-16
				{
					int buttonNumber = 0;
					int.TryParse(numberEntry.StyleId, out buttonNumber);
					AppButton button = AppData.CurrentGroup.Buttons.Where(i => i.Id == buttonNumber).FirstOrDefault();
					if (button != null)
					{
						// For example, typing "5" stores Action 4.
						button.Action = (sceneNumber - 1);  // stored 0 based
					}
					AppData.SettingsNeedSave = true;
				}
			}
		}

		async void setColoursBtnClicked(object sender, EventArgs e)
		{
			await Navigation.PushAsync(new SetColoursPage());
		}

		async void setPhotoBtnClicked(object sender, EventArgs e)
		{
			await Navigation.PushAsync(new SetPhotoPage());
		}
	}
}
