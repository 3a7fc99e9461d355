/*
 * Lets the user choose a background photo for the current group, from the library or the camera,
 * and previews it. A picked image is resized into two files keyed by AppData.CurrentGroup.ID: a
 * page-sized "ID.jpg" and a quarter-size "ID_thumb.jpg". SetBackgroundImage shows "ID.jpg"
 * full-page on phones or when the expand switch is on, and otherwise shows it in a centred square
 * panel. Save only hides the save/discard bar, because the files are written as soon as a photo is
 * picked; discard deletes both files. SelectPicture and TakePicture take the permission result
 * from their caller.
 */
using System;
using Xamarin.Forms;
using Plugin.Media;
using Plugin.Media.Abstractions;
using System.IO;
using System.Threading.Tasks;
using Acr.UserDialogs;
using SceneSet.PlatformHelpers;

namespace SceneSet
{
    /// <summary>
    /// A page built entirely in code; all controls are created in the constructor and rearranged by
    /// SetBackgroundImage.
    /// </summary>
    public class SetPhotoPage : ContentPage
    {
        /// <summary>
        /// backgroundImg fills the whole page, while smallBackgroundImg only appears inside
        /// imgPanel on non-phone devices.
        /// </summary>
        Image backgroundImg, smallBackgroundImg, discardImg, saveImg;
        StackLayout saveDiscardSl;
        RelativeLayout rl;
        /// <summary>
        /// Only created when the device is not a phone, so it stays null on phones and every use is
        /// null-checked.
        /// </summary>
        RoundedBoxView imgPanel;
        public MenuItemCell cameraMenuItemCell, libraryMenuItemCell;
        PlainTextCell noStoragePlainTextCell;
        CustomSwitchCell expandImageSwitchCell;
        string expandText = Resx.AppResources.ExpandTxt;
        string dontExpandText = Resx.AppResources.DoNotExpandTxt;

        /// <summary>
        /// These services are resolved once, when the page is constructed.
        /// </summary>
        IToast notificator = DependencyService.Get<IToast>();
        ILifecycleHelper helper = DependencyService.Get<ILifecycleHelper>();
        SceneSet.PlatformHelpers.IFileService imageService = DependencyService.Get<SceneSet.PlatformHelpers.IFileService>();

        public SetPhotoPage()
        {
            this.Title = Resx.AppResources.SelectPhotoPageTitleTxt;

            discardImg = new Image { Source = "ic_action_cancel", HorizontalOptions = LayoutOptions.CenterAndExpand, StyleId = "Discard" };
            saveImg = new Image { Source = "ic_action_accept", HorizontalOptions = LayoutOptions.CenterAndExpand, StyleId = "Save" };

            saveDiscardSl = new StackLayout { HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.CenterAndExpand, Orientation = StackOrientation.Horizontal, BackgroundColor = Color.FromRgba(0, 0, 0, 0.5), Children = { discardImg, saveImg } };

            // The initial aspect mirrors the group's stored ImageFullScr flag, and
            // ExpandImageSwitchCell_OnChanged keeps the two in step afterwards.
            backgroundImg = new Image { Aspect = AppData.CurrentGroup.ImageFullScr ? Aspect.AspectFill : Aspect.AspectFit };
            

            smallBackgroundImg = new Image { Aspect = Aspect.AspectFill };
            var imgPath = "";

            // Define menu item cells
            switch (Device.RuntimePlatform)  // For the resx image IOS requires higher resolution
            {
                // On any platform other than iOS or Android, imgPath keeps its previous value.
                case (Device.iOS):
                    imgPath = "ic_photo_camera_black_64px.png";
                    break;
                case (Device.Android):
                    imgPath = "ic_photo_camera_black_32px.png";
                    break;
            }
            cameraMenuItemCell = new MenuItemCell(Resx.AppResources.TakePhotoTxt, imgPath);
            switch (Device.RuntimePlatform)  // For the resx image IOS requires higher resolution
            {
                case (Device.iOS):
                    imgPath = "ic_photo_album_black_64px.png";
                    break;
                case (Device.Android):
                    imgPath = "ic_photo_album_black_32px.png";
                    break;
            }
            libraryMenuItemCell = new MenuItemCell(Resx.AppResources.ChoosePhotoTxt, imgPath);
            noStoragePlainTextCell = new PlainTextCell(Resx.AppResources.SDCardRequiredTxt, Device.GetNamedSize(NamedSize.Medium, typeof(Label)));

            expandImageSwitchCell = new CustomSwitchCell { Text = Resx.AppResources.ExpandImgTxt, On = AppData.CurrentGroup.ImageFullScr };
            // Removing the handler before adding it means it is attached exactly once.
            expandImageSwitchCell.OnChanged -= ExpandImageSwitchCell_OnChanged;
            expandImageSwitchCell.OnChanged += ExpandImageSwitchCell_OnChanged;

            // Only the width is constrained when the table is added to the layout, so this height
            // request sets its height.
            TableView tableView = new TableView { HeightRequest = 250 };
            
            tableView.Root = new TableRoot{ new TableSection () { libraryMenuItemCell, cameraMenuItemCell, noStoragePlainTextCell, expandImageSwitchCell } };
            // Stays hidden until CheckWhatsAvailable runs on appearing.
            noStoragePlainTextCell.IsVisible = false;

            var layoutPanel = new RoundedBoxView
            {
                Color = Color.White,
                Opacity = 0.9,
                InputTransparent = true,
                Stroke = Color.White,
                StrokeThickness = 1,
                CornerRadius = 10
            };

            rl = new RelativeLayout();

            // Added first so it sits beneath everything else; RelativeLayout draws later children
            // on top.
            rl.Children.Add(backgroundImg, Constraint.Constant(0), Constraint.Constant(0), Constraint.RelativeToParent((parent) => { return parent.Width; }), Constraint.RelativeToParent((parent) => { return parent.Height; }));

            if (Device.Idiom != TargetIdiom.Phone)
            {
                // The square panel's side is H - H/2.4, so it depends on height only. For a
                // 1600x1200 parent the side is 1200 - 500 = 700, x = (1600 - 700) / 2 = 450 and y
                // = (1200 - 700) / 2 = 250.
                double screenProportion = 2.4;

                imgPanel = new RoundedBoxView
                {
                    Color = Color.Black,
                    Opacity = 0.3,
                    InputTransparent = true,
                    Stroke = Color.Black,
                    StrokeThickness = 1,
                    CornerRadius = 10
                };

                rl.Children.Add(imgPanel,
                  Constraint.RelativeToParent((parent) =>
                  {
                      return (parent.Width - (parent.Height - (parent.Height / screenProportion))) / 2;
                  }),
                  Constraint.RelativeToParent((parent) =>
                  {
                      return (parent.Height - (parent.Height - (parent.Height / screenProportion))) / 2;
                  }),
                  Constraint.RelativeToParent((parent) =>
                  {
                      return (parent.Height - (parent.Height / screenProportion));
                  }),
                  Constraint.RelativeToParent((parent) =>
                  {
                      return (parent.Height - (parent.Height / screenProportion));
                  }));

                // Image on panel
                rl.Children.Add(smallBackgroundImg,
                    Constraint.RelativeToParent((parent) =>
                    {
                        // The image is inset 10 on each edge of the panel. With the 1600x1200
                        // example it sits at (460, 260) with side 680, hence the -20 on width and
                        // height.
                        return (parent.Width - (parent.Height - (parent.Height / screenProportion))) / 2 + 10;
                    }),
                    Constraint.RelativeToParent((parent) =>
                    {
                        return (parent.Height - (parent.Height - (parent.Height / screenProportion))) / 2 + 10;
                    }),
                    Constraint.RelativeToParent((parent) =>
                    {
                        return (parent.Height - (parent.Height / screenProportion))-20;
                    }),
                    Constraint.RelativeToParent((parent) =>
                    {
                        return (parent.Height - (parent.Height / screenProportion))-20;
                    }));
            }
            else

                //Menu background shape
                rl.Children.Add(layoutPanel,
                    Constraint.RelativeToView(tableView,
                        (parent, sibling) =>
                        {
                            // The else has no braces, so only this Add belongs to it. The white
                            // box tracks the table's bounds, widened by 3 and heightened by 2 on
                            // each side (width +6, height +4). It is InputTransparent, so taps
                            // reach the table drawn above it.
                            return sibling.X - 3;
                        }),
                    Constraint.RelativeToView(tableView,
                        (parent, sibling) =>
                        {
                            return sibling.Y - 2;
                        }),
                    Constraint.RelativeToView(tableView,
                        (parent, sibling) =>
                        {
                            return sibling.Width + 6;
                        }),
                    Constraint.RelativeToView(tableView,
                        (parent, sibling) =>
                        {
                            return sibling.Height + 4;
                        })
                   );

            //Menu
            rl.Children.Add(tableView, Constraint.Constant(10), Constraint.Constant(10), Constraint.RelativeToParent((parent) => { return parent.Width - 20; }));

            //Rest
            rl.Children.Add(saveDiscardSl,
                   Constraint.Constant(0),
                   Constraint.RelativeToParent((parent) =>
                   {
                       // Anchors the bar to the bottom by subtracting its own height from the
                       // parent's height.
                       return parent.Height - saveDiscardSl.Height;
                   }),
                   Constraint.RelativeToParent((parent) =>
                   {
                       return parent.Width;
                   })
             );

            // The two images act as buttons through tap recognizers.
            var saveTap = new TapGestureRecognizer();
            saveTap.Tapped += saveBtn_Clicked;
            saveImg.GestureRecognizers.Add(saveTap);
            var discardTap = new TapGestureRecognizer();
            discardTap.Tapped += discardBtn_Clicked;
            discardImg.GestureRecognizers.Add(discardTap);
            
            // The bar stays hidden until SetBackgroundImage finds a stored image.
            saveDiscardSl.IsVisible = false;

            this.Content = rl;
        }

        /// <summary>
        /// Updates both the displayed aspect and the persisted flag, then calls SetBackgroundImage.
        /// On non-phones that call moves the preview between the panel and the full-page image.
        /// </summary>
        void ExpandImageSwitchCell_OnChanged(object sender, ToggledEventArgs e)
        {
            if (e.Value)
            {
                backgroundImg.Aspect = Aspect.AspectFill;
                AppData.CurrentGroup.ImageFullScr = true;
            }
            else
            {
                backgroundImg.Aspect = Aspect.AspectFit;
                AppData.CurrentGroup.ImageFullScr = false;
            }

            SetBackgroundImage();
        }

        void CheckWhatsAvailable()
        {
            if (App.isPhotoStorageAvailable)
            {
                this.cameraMenuItemCell.IsVisible = true;
                this.noStoragePlainTextCell.IsVisible = false;
            }
            else
            {
                this.cameraMenuItemCell.IsVisible = false;
                this.noStoragePlainTextCell.IsVisible = true;
            }
            this.cameraMenuItemCell.IsVisible = App.isPhotoStorageAvailable && CrossMedia.Current.IsCameraAvailable && CrossMedia.Current.IsTakePhotoSupported;
            this.libraryMenuItemCell.IsVisible = CrossMedia.Current.IsPickPhotoSupported;
        }

        /// <summary>
        /// Runs every time the page is shown. It marks settings for saving and refreshes both the
        /// available options and the preview.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            AppData.SettingsNeedSave = true;
            this.CheckWhatsAvailable();
            SetBackgroundImage();
        }

        /// <summary>
        /// Clears both image sources and hides the panel and bar first, so if "ID.jpg" is absent
        /// nothing is shown. If the file exists, phones or full-screen mode use backgroundImg;
        /// otherwise the panel and smallBackgroundImg are used. The bar is shown in both cases.
        /// </summary>
        void SetBackgroundImage()
        {
            if (imgPanel != null)
            {
                imgPanel.IsVisible = false;
            }
            smallBackgroundImg.Source = null;
            backgroundImg.Source = null;
            saveDiscardSl.IsVisible = false;

            if (imageService.ImgExists(AppData.CurrentGroup.ID.ToString() + ".jpg"))
            {
                if (Device.Idiom == TargetIdiom.Phone || AppData.CurrentGroup.ImageFullScr)
                {
                    backgroundImg.Source = Path.Combine(DependencyService.Get<SceneSet.PlatformHelpers.IFileService>().GetDocPath(), AppData.CurrentGroup.ID.ToString() + ".jpg");
                    saveDiscardSl.IsVisible = true;
                }
                else
                {
                    if (imgPanel != null)
                    {
                        imgPanel.IsVisible = true;
                    }
                    smallBackgroundImg.Source = Path.Combine(DependencyService.Get<SceneSet.PlatformHelpers.IFileService>().GetDocPath(), AppData.CurrentGroup.ID.ToString() + ".jpg");
                    saveDiscardSl.IsVisible = true;
                }
            }
        }

        /// <summary>
        /// The image was already stored when it was picked, so saving only needs to dismiss the
        /// bar.
        /// </summary>
        void saveBtn_Clicked(object sender, EventArgs e)
        {
            saveDiscardSl.IsVisible = false;
        }

        /// <summary>
        /// Removes both the page-sized image and the thumbnail, and clears the group's
        /// BackgroundImage. The panel's visibility is left as is until the next SetBackgroundImage
        /// hides it.
        /// </summary>
        void discardBtn_Clicked(object sender, EventArgs e)
        {
            backgroundImg.Source = null;
            smallBackgroundImg.Source = null;
            saveDiscardSl.IsVisible = false;
            imageService.DeleteImg(AppData.CurrentGroup.ID.ToString() + ".jpg");
            imageService.DeleteImg(AppData.CurrentGroup.ID.ToString() + "_thumb.jpg");
            AppData.CurrentGroup.BackgroundImage = null;
        }

        /// <summary>
        /// Picks a picture from the external storage
        /// </summary>
        public async Task SelectPicture(bool permissionGranted)
        {
            // The permission result comes from the caller; no permission request happens here.
            if (permissionGranted)
            {
                try
                {
                    // The result is passed to resizeAndStoreImg, which ignores a null result. The
                    // reset of BackgroundImage on the next line happens whether or not a file came
                    // back.
                    var mediaFile = await CrossMedia.Current.PickPhotoAsync();
                    this.resizeAndStoreImg(mediaFile);
                    AppData.CurrentGroup.BackgroundImage = null;
                }
                catch (Exception ex)
                {
                    // Exceptions are also thrown when no file is selected
                    if (ex is TaskCanceledException)
                    {
                       // Cancelling the picker ends quietly; any other failure shows a toast.
                       return;                    
                    }
                    else
                    {
                        this.notificator.MakeToast(Resx.AppResources.CannotAccessImgTxt);
                    }
                }
            }
            else
            // Present error message
            {
                this.notificator.MakeToast(Resx.AppResources.FileAccessRevoked);
            }
            return;
        }

        /// <summary>
        /// Takes a picture with the device camera
        /// </summary>
        public async Task TakePicture(bool permissionGranted)
        {
            if (permissionGranted)
            {
                // The media plugin is initialized before the camera is used.
                await CrossMedia.Current.Initialize();
                MediaFile mediaFile = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions());
                // With a null result nothing is stored and BackgroundImage is left unchanged.
                if (mediaFile != null)
                {
                    this.resizeAndStoreImg(mediaFile);
                    AppData.CurrentGroup.BackgroundImage = null;
                }
            }
            else
            {
                // Present error message
                this.notificator.MakeToast(Resx.AppResources.CameraAccessRevoked);
            }
        }


        /// <summary>
        /// Resize and store image locally on device
        /// </summary>
        /// <param name="mediaFile">The Media file to store</param>
        private void resizeAndStoreImg(MediaFile mediaFile)
        {
            // If image was actually selected, do work, otherwise ignore
            if (mediaFile != null)
            {
                // The resizing is posted to the main thread, so this method returns before the
                // files are written. Callers reset BackgroundImage before the new image exists.
                Device.BeginInvokeOnMainThread(() =>
                {
                    // The target size is the page's current bounds. A 400x800 page yields a
                    // 400x800 "ID.jpg" here and a 100x200 thumbnail below.
                    imageService.ResizeImage(mediaFile.Path, AppData.CurrentGroup.ID.ToString() + ".jpg", (float)Bounds.Width, (float)Bounds.Height);
                    // Called right after the main file is written, so the preview appears before
                    // the thumbnail is produced.
                    this.SetBackgroundImage();

                    imageService.ResizeImage(mediaFile.Path, AppData.CurrentGroup.ID.ToString() + "_thumb.jpg", (float)Bounds.Width / 4, (float)Bounds.Height / 4);

                    // SetBackgroundImage normally shows the bar already; this guarantees it is
                    // visible once both files exist.
                    if (!saveDiscardSl.IsVisible)
                    {
                        saveDiscardSl.IsVisible = true;
                    }
                });
            }
        }

        /// <summary>
        /// Shows an alert only when both strings are non-null; otherwise it does nothing.
        /// </summary>
        public async Task ImportExportError(string errorType, string errorText)
        {
            if (errorType != null && errorText != null)
            {
                await this.DisplayAlert(errorType, errorText, Resx.AppResources.OkTxt);
            }
        }
    }
}
