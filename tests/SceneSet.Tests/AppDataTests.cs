/*
 * Unit tests for the static state in AppData and Settings: the table that turns DigiDim picker
 * entries into destinations and its converter, login expiry and its rolling extension, and the
 * settings file kept for each connection. AppData, Settings, App.commsController and the
 * Xamarin.Forms Application are process-wide statics, so each test sets every value it reads
 * (LoginDateTime, HOME, DataFolder, Settings.Connection) before reading it. The file tests build a
 * new Application and register the Droid FileService through DependencyService before any read or
 * write. One test replaces App.commsController with a DispatchProxy that answers only
 * GetSelectedPanel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SceneSet.PlatformHelpers;
using Xamarin.Forms;
using Xunit;

namespace SceneSet.Tests
{
    public class AppDataDigiDimTests
    {
        // picker index 0-15 is DALI group 0x40 + n, 16 is broadcast 127: the mapping IndexToSceneConverter encodes
        [Fact]
        public void DestinationConversionBothWays()
        {
            // The converter is checked against the dictionary in both directions, so the two
            // encodings cannot drift apart unnoticed.
            IndexToSceneConverter converter = new IndexToSceneConverter();

            // The table holds 17 entries, indexes 0 to 16, so an entry added or removed fails here
            // before the loop runs.
            Assert.Equal(17, AppData.DigiDimDestinationConversion.Count);
            for (int index = 0; index <= 16; index++)
            {
                // For example, index 3 gives 0x43 = 67 and index 15 gives 0x4F = 79, but index 16
                // gives 127 and not 0x50.
                uint destination = index == 16 ? 127u : (uint)(0x40 + index);

                // as EditControlPage reads it: index -> destination, destination -> index
                Assert.Equal(destination, AppData.DigiDimDestinationConversion.Where(entry => entry.Key == index).FirstOrDefault().Value);
                // The reverse lookup uses FirstOrDefault. A destination missing from the table
                // would come back as key 0, and a duplicated destination would return its first
                // key.
                Assert.Equal(index, AppData.DigiDimDestinationConversion.Where(entry => entry.Value == destination).FirstOrDefault().Key);

                // ConvertBack maps picker index to destination and Convert maps destination to
                // index, both boxed as int.
                Assert.Equal((int)destination, converter.ConvertBack(index, typeof(int), null, null));
                Assert.Equal(index, converter.Convert((int)destination, typeof(int), null, null));
            }

            // Both tables must offer the same indexes, so a picker filled from one can be read
            // through the other.
            Assert.Equal(AppData.DigiDimDestinationConversion.Keys, AppData.DigiDimLightingDestinations.Keys);
        }
    }

    public class AppDataLoginTests
    {
        [Fact]
        public void LoginExpiry()
        {
            // An unset login time must count as expired.
            AppData.LoginDateTime = default(DateTime);
            Assert.True(AppData.IsLoginExpired());

            AppData.LoginDateTime = DateTime.Now;
            Assert.False(AppData.IsLoginExpired());

            // The exact window is not pinned here, only that a login from one hour ago falls
            // outside it.
            AppData.LoginDateTime = DateTime.Now.AddHours(-1);
            Assert.True(AppData.IsLoginExpired());
        }

        [Fact]
        public void RollingLoginExtendsOnlyLiveLogin()
        {
            DateTime live = DateTime.Now.AddMinutes(-1);
            AppData.LoginDateTime = live;
            // A login one minute old is still live, so CheckRollingLogin moves LoginDateTime
            // forward past the value just set.
            AppData.CheckRollingLogin();
            Assert.True(AppData.LoginDateTime > live);
            Assert.False(AppData.IsLoginExpired());

            DateTime expired = DateTime.Now.AddHours(-1);
            AppData.LoginDateTime = expired;
            // An expired login is left exactly as it was, and rolling does not revive it.
            AppData.CheckRollingLogin();
            Assert.Equal(expired, AppData.LoginDateTime);
            Assert.True(AppData.IsLoginExpired());
        }
    }

    public class AppDataFileTests
    {
        // each connection keeps its pages and security in its own settings file (the Android FileService's folder)
        [Fact]
        public void PagesAndSecurityAreKeptPerConnection()
        {
            // Each run gets its own temporary HOME. The files under HOME/.config therefore start
            // absent, and the first ReadGroupPages for each connection returns false.
            var home = Directory.CreateTempSubdirectory("sceneset-test-").FullName;
            Environment.SetEnvironmentVariable("HOME", home);
            Directory.CreateDirectory(Path.Combine(home, ".config"));
            Application.DataFolder = Path.Combine(home, "files");
            new Application();
            DependencyService.Register<IFileService, SceneSet.Droid.FileService>();
            var files = new Dictionary<Settings.ConnectionType, string>
            {
                { Settings.ConnectionType.ObdaLio, "SceneSetSettings.json" },
                { Settings.ConnectionType.Pelredex, "SceneSetSettingsIll.json" },
                { Settings.ConnectionType.Demo, "SceneSetSettingsDemo.json" },
            };
            foreach (var connection in files.Keys)
            {
                Settings.Connection = connection;
                // ReadGroupPages returns false while this connection's file does not exist yet.
                Assert.False(AppData.ReadGroupPages());
                AppData.CurrentGroup = GroupPage.CreateEmpty();
                AppData.CurrentGroup.FriendlyGroupName = connection.ToString();
                // The page is made current and added to GroupPages before WriteGroupPages runs, so
                // the second pass can check both.
                AppData.GroupPages.Add(AppData.CurrentGroup);
                AppData.Security.Password = "hash of " + connection;
                AppData.WriteGroupPages();
                Assert.True(File.Exists(Path.Combine(home, ".config", files[connection])));
            }
            // The second pass reads each file back. One page and the matching password per
            // connection show that no write overwrote another connection's file.
            foreach (var connection in files.Keys)
            {
                Settings.Connection = connection;
                Assert.True(AppData.ReadGroupPages());
                Assert.Equal(connection.ToString(), Assert.Single(AppData.GroupPages).FriendlyGroupName);
                Assert.Equal(connection.ToString(), AppData.CurrentGroup.FriendlyGroupName);
                Assert.Equal("hash of " + connection, AppData.Security.Password);
            }
            // NotSet has no file of its own, so reading with it fails even though the other three
            // files exist.
            Settings.Connection = Settings.ConnectionType.NotSet;
            Assert.False(AppData.ReadGroupPages());
        }

        // in router mode the panel's buttons are addressed from 64 up, one address each, in the panel's order
        [Fact]
        public void InRouterModeEachButtonOfAMixedPanelHasItsOwnAddress()
        {
            var home = Directory.CreateTempSubdirectory("sceneset-test-").FullName;
            Environment.SetEnvironmentVariable("HOME", home);
            Application.DataFolder = Path.Combine(home, "files");
            new Application();
            DependencyService.Register<ILocalize, SceneSet.Droid.Localize>();
            DependencyService.Register<IFileService, SceneSet.Droid.FileService>();
            new App();
            var panel = new PelredexPanel();
            panel.PanelSettings.statusFlags = 0x20;
            // commsController is static. The finally block resets it to null so that later tests
            // do not get this proxy.
            App.commsController = SelectedPanelComms.For(panel);
            try
            {
                Settings.Connection = Settings.ConnectionType.Pelredex;
                GroupPage page = GroupPage.CreateEmpty();
                // two scene buttons, then off, raise and lower
                GroupPage.SetGroupPageControls(ref page, 5030797001107);
                // Five buttons get five consecutive addresses from 64, in the order
                // SetGroupPageControls laid them out.
                Assert.Equal(new uint[] { 64, 65, 66, 67, 68 }, page.Buttons.Take(5).Select(button => button.Action));
            }
            finally
            {
                App.commsController = null;
            }
        }

        // the comms controller with a selected panel and nothing else
        public class SelectedPanelComms : DispatchProxy
        {
            /// <summary>
            /// For sets this right after Create, and Invoke returns it for every GetSelectedPanel
            /// call.
            /// </summary>
            PelredexPanel panel;

            public static ICommsController For(PelredexPanel panel)
            {
                // DispatchProxy.Create builds a type that implements ICommsController and routes
                // every call to Invoke. The cast through object reaches the proxy's own field.
                var comms = DispatchProxy.Create<ICommsController, SelectedPanelComms>();
                ((SelectedPanelComms)(object)comms).panel = panel;
                return comms;
            }

            /// <summary>
            /// GetSelectedPanel returns the panel. Any other method returns a value type's default
            /// (0, false or a zeroed struct), or null for void and reference returns.
            /// </summary>
            protected override object Invoke(MethodInfo method, object[] args) =>
                method.Name == nameof(ICommsController.GetSelectedPanel) ? panel
                : method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }

        [Fact]
        public void EveryConnectionIsReadBackAsSet()
        {
            new Application();
            // Every enum value, NotSet included, must come back unchanged after being written to
            // Settings.Connection.
            foreach (Settings.ConnectionType connection in Enum.GetValues(typeof(Settings.ConnectionType)))
            {
                Settings.Connection = connection;
                Assert.Equal(connection, Settings.Connection);
            }
        }
    }
}
