/*
 * Links the photo page's library and camera menu cells to Android runtime permission requests,
 * then passes the outcome to the page. When the renderer is bound to a page, its tap handlers are
 * subscribed, and they are removed again when the element changes. Each handler asks for the
 * needed permission, shows a rationale message when the platform suggests one, asks once more, and
 * hands the page a true or false result. Any exception during the request yields false.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Content;
using Android.Graphics;
using SceneSet.Events;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;
using Plugin.Permissions;
using Android.OS;

[assembly: ExportRenderer(typeof(SceneSet.SetPhotoPage), typeof(SceneSet.Droid.SetPhotoPageRenderer))]
namespace SceneSet.Droid
{
	internal class SetPhotoPageRenderer : PageRenderer
	{
		SetPhotoPage page;

		public SetPhotoPageRenderer (Context context) : base(context)
		{
		}

		protected override void OnElementChanged (ElementChangedEventArgs<Page> e)
		{
			base.OnElementChanged (e);
			// Removes the handlers from the previous page first so a reused renderer does not
			// leave stale subscriptions behind.
			if (page != null) {
				page.libraryMenuItemCell.Tapped -= CheckFilePermissions;
				page.cameraMenuItemCell.Tapped -= CheckCameraPermission;
			}
			page = e.NewElement as SetPhotoPage;

			if (page != null) {
				page.libraryMenuItemCell.Tapped += CheckFilePermissions;
				page.cameraMenuItemCell.Tapped += CheckCameraPermission;
			}
		}

		/// <summary>
		/// An async void event handler, so exceptions thrown by TakePicture are not returned to the
		/// caller.
		/// </summary>
		private async void CheckCameraPermission (object sender, EventArgs e)
		{
			bool permissionGranted = await GetCameraPermissions ();
			await page.TakePicture (permissionGranted);
		}

		private async void CheckFilePermissions (object sender, EventArgs e)
		{
			bool permissionGranted = await GetFilePermissions ();
			await page.SelectPicture (permissionGranted);
		}

		private async Task<bool> GetCameraPermissions ()
		{
			// Stays false unless the final request returns Granted, so a denial and a caught
			// exception give the same result.
			bool permissionGranted = false;

			try {
				//First try the direct approach
				var tryGetPermission = await CrossPermissions.Current.RequestPermissionAsync<CameraPermission> ();

				//If that doesn't work, the user might have to specifically authorize the permission
				if (tryGetPermission != Plugin.Permissions.Abstractions.PermissionStatus.Granted) {
					if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync (Permission.Camera)) {
						await page.ImportExportError ("Camera access required", "SceneSet requires permission to access your camera");
					}
					tryGetPermission = await CrossPermissions.Current.RequestPermissionAsync<CameraPermission> ();
				}

				if (tryGetPermission == Plugin.Permissions.Abstractions.PermissionStatus.Granted) {
					permissionGranted = true;
				}

			} catch (Exception) {
				//Something went wrong
			}

			return permissionGranted;
		}

		private async Task<bool> GetFilePermissions ()
		{
			bool permissionGranted = false;
			// On API level 33 (Tiramisu) and above, storage permission is treated as granted
			// without making a request.
			if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu) {
				permissionGranted = true;
			} else {
				try {
					//First try the direct approach
					var tryGetPermission = await CrossPermissions.Current.RequestPermissionAsync<StoragePermission> ();

					//If that doesn't work, the user might have to specifically authorize the permission
					if (tryGetPermission != Plugin.Permissions.Abstractions.PermissionStatus.Granted) {
						if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync (Permission.Storage)) {
							await page.ImportExportError ("File access required", "SceneSet requires permission to access external files");
						}
						tryGetPermission = await CrossPermissions.Current.RequestPermissionAsync<StoragePermission> ();
					}

					if (tryGetPermission == Plugin.Permissions.Abstractions.PermissionStatus.Granted) {
						permissionGranted = true;
					}

				} catch (Exception) {
					//Something went wrong
				}
			}

			return permissionGranted;
		}
	}
}
