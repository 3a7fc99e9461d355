/*
 * Application root that applies a light or dark resource theme and follows system theme changes.
 * It localizes resources except on UWP, resolves platform services through DependencyService,
 * migrates and loads saved settings, and chooses the first page. The comms controller and
 * lifecycle helper are kept in static fields for the rest of the app, and OnSleep and OnResume
 * toggle AppSuspended and forward to the comms controller. The static Navigation comes from the
 * chosen root NavigationPage, so static helpers such as GotoImportPage can push pages.
 */
using System;

using Xamarin.Forms;
using System.Threading.Tasks;
using SceneSet.Resx;
using SceneSet.PlatformHelpers;

namespace SceneSet
{
    public class App : Application
    {
        public static bool launchedFromFile = false;

        public static bool AppSuspended = false;
        public static INavigation Navigation;
        public static bool isPhotoStorageAvailable = true;
        public static string AppVersion;
        public static bool IsiPhone4s = false;

        public static ICommsController commsController = null;
        public static ILifecycleHelper lifecycleHelper = null;

        public MainPage PelredexConnectionPage { get; set; }

        public SelectBtDevicePage PelredexSelectionPage { get; set; }

        public App()
        {
            /* Set up theme settings in here */
            Application.Current.RequestedThemeChanged += (s, a) => SetTheAppTheme(a.RequestedTheme);
            /* call this to set theme */
            SetTheAppTheme (Application.Current.RequestedTheme);

            /* get current platform */
            String platform = String.Empty;

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    platform = "iOS";
                    break;
                case Device.Android:
                    platform = "Android";
                    break;
                case Device.UWP:
                    platform = "UWP";
                    break;
            }
            // UWP keeps the default resource culture; other platforms take the device culture from
            // the ILocalize service.
            if (platform != "UWP")
            {
                SceneSet.Resx.AppResources.Culture = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
            }

            Boolean hasGroupPages = false;
            commsController = DependencyService.Get<ICommsController>();

            lifecycleHelper = DependencyService.Get<ILifecycleHelper>();

            try
            {
                /* check if files exist and if so then migrate them to somewhere that can be accessed */
                /* by iTunes on iOS */
                DependencyService.Get<IFileService>().MigrateSettings();
                PlatformHelpers.Settings.MigrateSettings();
                // Any exception from migration or reading leaves hasGroupPages false, so the app
                // then starts on the connection-choice page.
                hasGroupPages = AppData.ReadGroupPages();
            }
            catch (Exception)
            {
                
            }
            // Runs before the pages are built, so the stored firmware versions are already in
            // AppData.
            setupFirmVersion();
            /* its got to be here to it can create the READ/WRITE characteristics object */
            PelredexConnectionPage = new MainPage();
            PelredexSelectionPage = new SelectBtDevicePage();

            /* For Android we need to check terms accepted - only needed once */
            if ((platform == "Android") && (SceneSet.PlatformHelpers.Settings.TermsAccepted == false))
            {
                // On Android, a user who has not accepted the terms starts on the EULA page,
                // whatever saved group pages exist.
                MainPage = new NavigationPage(new EULAPage());
            }
            else
            {
                // Without saved group pages the user first picks a connection; with them, the
                // MainPage built above is shown directly.
                if (!hasGroupPages)
                {
                    MainPage = new NavigationPage(new ChooseConnection());
                }
                else
                {
                    /* Go straight to the page */
                    MainPage = new NavigationPage(PelredexConnectionPage);

                }
            }
            // Read only after MainPage is assigned, so it is the navigation of whichever root page
            // was chosen.
            Navigation = MainPage.Navigation;
        }


        /// <summary>
        /// Any theme other than Dark, including unspecified, gets the light theme; replacing
        /// Resources swaps every entry, such as the AccentColor read by pages.
        /// </summary>
        static void SetTheAppTheme(OSAppTheme requestedTheme)
        {
            switch (requestedTheme)
            {
                case OSAppTheme.Dark:
                    Application.Current.Resources = new SceneSet.Themes.DarkTheme();
                    break;
                case OSAppTheme.Light:
                    Application.Current.Resources = new SceneSet.Themes.LightTheme();
                    break;
                default:
                    Application.Current.Resources = new SceneSet.Themes.LightTheme();
                    break;
            }
        }

        protected override void OnStart()
        {
            // Handle when your app starts
            base.OnStart();
        }

        protected override void OnResume()
        {
            AppSuspended = false;
            if (commsController != null)
            {
                commsController.OnResume();
            }

            base.OnResume();
        }

        public static async Task GotoImportPage()
        {
            await Navigation.PushAsync(new FileSharePage());
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
            AppSuspended = true;
            // The stored login time is reset to DateTime's default each time the app sleeps.
            AppData.LoginDateTime = default(DateTime);
            if (commsController != null)
            {
                commsController.OnSleep();
            }
            base.OnSleep();
        }

        private void setupFirmVersion()
        {
            // BLE version nubmer stored by BLE when firmware requested
            AppData.BleFirmVersion = AppData.getBLEFirmVersion();

            /* set the two STM versions */
            AppData.StmFirmVersion = AppData.getSTMFirmVersion("");
            // The suffix matches the update-file extension PelredexPanel returns for each
            // generation: empty for GenOne and "_GenOnePointFive" for generation 1.5.
            AppData.StmFirmVersion_GenOnePointFive = AppData.getSTMFirmVersion("_GenOnePointFive");
         }
     
    }
}
