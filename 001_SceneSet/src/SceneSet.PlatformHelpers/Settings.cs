/*
 * Keeps the app's persisted preferences and upgrades the layout they are stored in. Most values
 * are read and written one key at a time through the Plugin.Settings store, and each getter falls
 * back to its default when the key is absent, while Connection lives in the Xamarin.Forms
 * application properties instead. MigrateSettings walks the stored SettingsVersion forward one
 * step at a time. The stored data moves from the old key-value layout, to a JSON group list in
 * SceneSetSettings.json, to an object holding groups and security, and finally to button and
 * group-page records. The steps up to version 6 confirm their file write by reading it back and
 * leave the version unchanged when it fails, so the same step runs again on a later call.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.Net;

namespace SceneSet.PlatformHelpers
{
    public static class Settings
    {
        /// <summary>
        /// The Connection getter also accepts each member's position as a digit, NotSet 0 through
        /// Wyze 4, so reordering or inserting members changes how stored digits are read.
        /// </summary>
        public enum ConnectionType { NotSet, ObdaLio, Pelredex, Demo, Wyze } // 0, 1, 2, 3
		public enum ConnectionMethod { ConnectToLast, ConnectToAnyKnown, ConnectToNearestKnown } // 0, 1, 2

        /// <summary>
        /// These strings are the stored key names, so changing one orphans any value already saved
        /// under the old name.
        /// </summary>
        private const string ConnectionKey = "ConnectionKey";
        private const string TermsAcceptedKey = "TermsAcceptedKey";
        private const string SettingsVersionKey = "SettingsVersionKey";
        private const string WorkgroupKey = "WorkgroupKey";
		private const string LastSeenWorkgroupIPKey = "LastSeenWorkgroupIPKey";
		private const string ForceIPKey = "ForceIPKey";
        private const string UUIDKey = "UUIDKey";
        private const string HideUnknownPanelsKey = "HideUnknownPanelsKey";
        private const string LongPressTimeKey = "LongPressTime";
        private const string IsHapticFeedbackEnabledKey = "IsHapticFeedbackEnabledKey";
        private const string IPAddressOctet1Key = "IPAddressOctet1Key";
        private const string IPAddressOctet2Key = "IPAddressOctet2Key";
        private const string IPAddressOctet3Key = "IPAddressOctet3Key";
        private const string IPAddressOctet4Key = "IPAddressOctet4Key";
        /// <summary>
        /// Stored as "GroupKey"; the literal "GroupNumberKey" that Version1to2 reads is a separate,
        /// older entry.
        /// </summary>
        private const string GroupNumberKey = "GroupKey";
        private const string ShowGroupKey = "ShowGroupKey";
        private const string FriendlyGroupNameKey = "FriendlyGroupNameKey";
        private const string Scene1NameKey = "Scene1NameKey";
        private const string Scene2NameKey = "Scene2NameKey";
        private const string Scene3NameKey = "Scene3NameKey";
        private const string Scene4NameKey = "Scene4NameKey";
        private const string SceneOffNameKey = "SceneOffNameKey";

        private static readonly bool TermsAcceptedDefault = false;
        /// <summary>
        /// -1 means the version key was never written, which MigrateSettings takes as the cue to
        /// check for a version 1 store.
        /// </summary>
        private static readonly int SettingsVersionDefault = -1;
        private static readonly string WorkgroupDefault = string.Empty;
        private static readonly string LastSeenWorkgroupIPDefault = "";
		private static readonly string ForceIPDefault = "";
        public static readonly string UUIDDefault = "";
        private static readonly bool HideUnknownPanelsDefault = false;
        private static readonly int LongPressTimeDefault = 6;
        /// <summary>
        /// Public floor for LongPressTime; the LongPressTime setter itself stores any int without
        /// applying it.
        /// </summary>
        public static readonly int MinLongPressTime = 4;
        private static readonly bool IsHapticFeedbackEnabledDefault = true ;
        private static readonly string IPAddressOctet1Default = string.Empty;
        private static readonly string IPAddressOctet2Default = string.Empty;
        private static readonly string IPAddressOctet3Default = string.Empty;
        private static readonly string IPAddressOctet4Default = string.Empty;
        /// <summary>
        /// Matches the 1 that Version1to2 writes when the legacy group number is an empty string.
        /// </summary>
        private static readonly int GroupNumberDefault = 1;
        private static readonly bool ShowGroupDefault = false;
        private static readonly string FriendlyGroupNameDefault = string.Empty;
        /// <summary>
        /// Version2to3 copies these defaults into the JSON group whenever the scene name keys are
        /// absent.
        /// </summary>
        public static readonly string Scene1NameDefault = "Scene 1.1";
        public static readonly string Scene2NameDefault = "Scene 1.2";
        public static readonly string Scene3NameDefault = "Scene 1.3";
        public static readonly string Scene4NameDefault = "Scene 1.4";
        public static readonly string SceneOffNameDefault = "Off";

        #region Setting Constants
        /// <summary>
        /// The key-based properties and the migration steps all read and write through this store;
        /// Connection is the one setting kept elsewhere.
        /// </summary>
        private static ISettings AppSettings
        {
            get
            {
                return CrossSettings.Current;
            }
        }
        #endregion

        /// <summary>
        /// A fresh install jumps straight to this number in Version1to2, so raising it needs a
        /// matching step in UpdateSettings or existing installs stop short of it.
        /// </summary>
        private const int currentSettingsVersion = 7;


		 /// <summary>
		 /// Version1to2 is called only when no version is stored, because of the short-circuit, and
		 /// a true result means a fresh install already set to version 7. Each later check sees the
		 /// version the previous step left, so a store at version 2 goes to 3, 4 and 5 and then
		 /// into UpdateSettings in one call. A step that fails keeps its number, the following
		 /// checks do not match, and UpdateSettings is skipped.
		 /// </summary>
		 public static void MigrateSettings()
		{
			if (SettingsVersion == SettingsVersionDefault && Version1to2())
				return; //settings are new, don't try to migrate

			// Resolved once here and passed to each step that touches the settings file.
			IFileService fileService = DependencyService.Get<IFileService>();
			if (SettingsVersion == 2)
				Version2to3(fileService);

			if (SettingsVersion == 3)
				Version3to4(fileService);

			if (SettingsVersion == 4)
				Version4to5(fileService);

			// Versions 5, 6 and 7 all go to UpdateSettings, which runs only the steps still
			// pending.
			if (SettingsVersion >= 5) // One way or another
				UpdateSettings();
		}

		//Originally settings were stored in these variables. And these were split into settings and scene names
		//toJsonGroups is the equivalent v3 object
		//Now stored json in settings file
		public static bool Version1to2()
		{
			//following are values from V1 (0.0.0.1 and 0.0.0.2) which need to be moved into and transformed
			string testV1Default = "testV1Default";
			// The sentinel separates a missing key from any stored value, including an empty name;
			// a stored friendly group name is what marks a version 1 store.
			string friendlyGroupName = AppSettings.GetValueOrDefault("FriendlyGroupNameKey", testV1Default);
			if (friendlyGroupName != null && friendlyGroupName != testV1Default)
			{
				try
				{
					//the gtn and ip address were both changed in v2 but need to be made transferable here for v1
					string defValue = null;
					// A null default tells an absent key apart from a stored empty string; when
					// the key is absent, GroupNumber keeps whatever it already holds.
					string groupTN = AppSettings.GetValueOrDefault("GroupNumberKey", defValue);
					if (groupTN != defValue)
					{
						// An empty stored string becomes group 1; other text goes through
						// Convert.ToInt32, so "12" gives 12 and non-numeric text throws into the
						// catch below.
						if (groupTN != "")
							GroupNumber = Convert.ToInt32(groupTN);
						else
							GroupNumber = 1;
					}
				}
				catch (Exception) //if storing the gtn as Int32 then convert as int instead
				{
					int defValue = -1;
					// Re-reads the same key as an int; -1 marks it absent and leaves GroupNumber
					// unchanged.
					int groupTN = AppSettings.GetValueOrDefault("GroupNumberKey", defValue);
					if (groupTN != defValue)
						GroupNumber = groupTN;
				}

				//version 1 of settings had this formatted as a full ip string. Now octets hence parsing
				string defValue2 = "";
				string ipAddressVal = AppSettings.GetValueOrDefault("IPAddressKey", defValue2);
				if (ipAddressVal != defValue2 && ipAddressVal != "")
				{
					string[] octs = ipAddressVal.Split('.');
					if (octs.Length == 4)
					{
						//check if each octet is valid
						IPAddressOctet1 = IsOctetValid(octs[0]) ? octs[0] : "";
						IPAddressOctet2 = IsOctetValid(octs[1]) ? octs[1] : "";
						IPAddressOctet3 = IsOctetValid(octs[2]) ? octs[2] : "";
						IPAddressOctet4 = IsOctetValid(octs[3]) ? octs[3] : "";
					}
				}
				//remove the unused variables
				AppSettings.Remove("GroupNumberKey");
				// Removed even when its text was not a valid address, so a bad legacy address is
				// dropped rather than retried.
				AppSettings.Remove("IPAddressKey");

				//app updateg path, set settings version to version 2
				SettingsVersion = 2;

				// False lets MigrateSettings continue with Version2to3 in the same call.
				return false;
			}
			else
			{
				//app is a new install, don't update settings, straight to the current version
				SettingsVersion = currentSettingsVersion;

				// True stops MigrateSettings, since there is nothing older to convert.
				return true;
			}
		}
		//Convert to v3 object (json for groups)
		public static void Version2to3(IFileService fileService)
		{
			// Packs the single-group key values into a one-element list, the shape Version3to4
			// later reads back from SceneSetSettings.json.
			List<Group> toJsonGroups = new List<Group>();
			// Each property getter returns its default for a missing key, so a store without scene
			// names yields "Scene 1.1" through "Scene 1.4" and "Off".
			Group tempGroup = new Group
			{
				GroupNumber = GroupNumber,
				FriendlyGroupName = FriendlyGroupName,
				Scene1Name = Scene1Name,
				Scene2Name = Scene2Name,
				Scene3Name = Scene3Name,
				Scene4Name = Scene4Name,
				SceneOffName = SceneOffName
				//Buttons isn't missing, it intial value would be null which is actually correct
			};
			toJsonGroups.Add(tempGroup);
			try //encapsulate in try incase save is not successful
			{
				string json = JsonConvert.SerializeObject(toJsonGroups);
				if (!string.IsNullOrWhiteSpace(json))
				{
					// The keys below are removed only after the read-back matches, so a failed
					// write never loses the values it was meant to carry over.
					if (!SettingsFileSaved(fileService, json))
						return; //not saved: keep the old settings and version, to try again at the next start
				}
			}
			catch (Exception) //don't crash the app; not saved: keep the old settings and version
			{
				return;
			}

			//remove the unused values
			AppSettings.Remove(GroupNumberKey);
			AppSettings.Remove(ShowGroupKey);
			AppSettings.Remove(FriendlyGroupNameKey);
			AppSettings.Remove(Scene1NameKey);
			AppSettings.Remove(Scene2NameKey);
			AppSettings.Remove(Scene3NameKey);
			AppSettings.Remove(Scene4NameKey);
			AppSettings.Remove(SceneOffNameKey);

			SettingsVersion = 3;
		}

		//Update pressed property
		private static void Version3to4(IFileService fileService)
		{
			 string json = fileService.LoadText("SceneSetSettings.json");
			 // Ignore skips JSON members that the Group type lacks instead of throwing.
			 var jss = new JsonSerializerSettings {MissingMemberHandling = MissingMemberHandling.Ignore};

			// At this version the file holds a bare JSON array of groups, as written by
			// Version2to3.
			List<Group> toJsonGroups = JsonConvert.DeserializeObject<List<Group>>(json, jss);
			// Every group gets the same starting values: an empty button list, scenes 1 to 4 and
			// 15 for off, constant light on for every button, and a 150 to 350 mired range. Values
			// already in the file for these fields are overwritten.
			foreach (Group g in toJsonGroups)
			{
				g.Buttons = new List<AppButton>();
				g.SceneNumber1 = 1;
				g.SceneNumber2 = 2;
				g.SceneNumber3 = 3;
				g.SceneNumber4 = 4;
				g.SceneNumberOff = 15;
				g.MaintainConstLight = true;
				g.MaintainConstLight1 = true;
				g.MaintainConstLight2 = true;
				g.MaintainConstLight3 = true;
				g.MaintainConstLight4 = true;
				g.MaintainConstLightOffBtn = true;
				g.LowestMired = 150;
				g.HighestMired = 350;
			}
			try
			{
				json = JsonConvert.SerializeObject(toJsonGroups);
				if (!string.IsNullOrWhiteSpace(json))
				{
					if (!SettingsFileSaved(fileService, json))
						return; //not saved: keep the old settings and version, to try again at the next start
				}
			}
			catch (Exception) //don't crash the app; not saved: keep the old settings and version
			{
				return;
			}

			SettingsVersion = 4;
		}

		private static void Version4to5(IFileService fileService)
		{
			string json = fileService.LoadText("SceneSetSettings.json");
			var jss = new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Ignore };

			// Expects the array layout that Version3to4 wrote.
			List<Group> toJsonGroups = JsonConvert.DeserializeObject<List<Group>>(json, jss);
			// Names still equal to the old defaults, compared case-insensitively, are blanked, so
			// "Scene 1" and "SCENE 1" become empty while "Scene 1.1" or a user's own name stays.
			foreach (Group g in toJsonGroups)
			{
				g.Buttons = new List<AppButton>();

				//Scene Names need to be deleted from the groups
				if (g.Scene1Name.ToLower() == "scene 1")
					g.Scene1Name = "";

				if (g.Scene2Name.ToLower() == "scene 2")
					g.Scene2Name = "";

				if (g.Scene3Name.ToLower() == "scene 3")
					g.Scene3Name = "";

				if (g.Scene4Name.ToLower() == "scene 4")
					g.Scene4Name = "";
			}

			// Wraps the groups in an object with a new, default security section. The file changes
			// from a bare JSON array to an object with an AppObjectGroups member, which
			// Version5to6 looks for.
			AppObjectV1 appObject = new AppObjectV1
			{
				AppObjectSecurity = new AppSecurityV1(),
				AppObjectGroups = toJsonGroups
			};

			try
			{
				json = JsonConvert.SerializeObject(appObject);
				if (!string.IsNullOrWhiteSpace(json))
				{
					if (!SettingsFileSaved(fileService, json))
						return; //not saved: keep the old settings and version, to try again at the next start
				}
			}
			catch (Exception) //don't crash the app; not saved: keep the old settings and version
			{
				return;
			}

			SettingsVersion = 5;
		}

        /// <summary>
        /// Runs the steps from version 5 onward. Version 6 is written only when Version5to6 reports
        /// success, while version 7 follows Version6to7 whatever happens in it, because that step
        /// returns no result.
        /// </summary>
        public static void UpdateSettings()
        {
			IFileService fileService = DependencyService.Get<IFileService>();

			if (SettingsVersion == 5 && Version5to6(fileService))
			{
				SettingsVersion = 6;
			}

			if (SettingsVersion == 6)
			{
				Version6to7(fileService);
				SettingsVersion = 7;
			}
        }

		/* SaveText keeps its write errors to itself: the file read back tells whether the settings were saved */
		static bool SettingsFileSaved(IFileService fileService, string json)
		{
			fileService.SaveText("SceneSetSettings.json", json);
			// Any difference between the text written and the text read back counts as not saved,
			// and the caller then leaves SettingsVersion as it is.
			return fileService.LoadText("SceneSetSettings.json") == json;
		}

		/// <summary>
		/// Rebuilds each group's buttons from its per-scene fields and copies the groups into group
		/// pages inside a new AppObject. A file without "AppObjectGroups" anywhere in its text is
		/// left alone and still reported as success, so UpdateSettings moves to version 6. It
		/// returns false only when the new JSON cannot be serialized or saved, which keeps version
		/// 5 for a retry.
		/// </summary>
		public static bool Version5to6(IFileService fileService)
		{
			string json = fileService.LoadText("SceneSetSettings.json");
			var jss = new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Ignore };

			// This is a plain substring test on the raw file text, not a parse.
			if (json.Contains("AppObjectGroups"))
			{
				AppObjectV1 appV1 = JsonConvert.DeserializeObject<AppObjectV1>(json, jss);
    			// Buttons are rebuilt from scratch, eight per group: four scene recalls, off,
    			// raise, lower and an orbit toggle, with the first constructor argument running 0
    			// to 7.
    			foreach (Group g in appV1.AppObjectGroups)
   				{
					// Each action below is (block - 1) * 16 + scene: block 2 with scene 3 gives
					// 19, and block 1 with scene 15 gives 15.
					g.Buttons = new List<AppButton>();

					//Scene 1
					uint action = (uint)((g.BlockNumber1 - 1) * 16 + g.SceneNumber1);
					g.Buttons.Add(new AppButton(0, AppButton.ButtonType.SceneRecall, (uint)g.GroupNumber, g.Scene1Name, action, g.MaintainConstLight1, 0, 1, 0, 3));

					//Scene 2
					action = (uint)((g.BlockNumber2 - 1) * 16 + g.SceneNumber2);
					g.Buttons.Add(new AppButton(1, AppButton.ButtonType.SceneRecall, (uint)g.GroupNumber, g.Scene2Name, action, g.MaintainConstLight2, 1, 1, 0, 3));

					//Scene 3
					action = (uint)((g.BlockNumber3 - 1) * 16 + g.SceneNumber3);
					g.Buttons.Add(new AppButton(2, AppButton.ButtonType.SceneRecall, (uint)g.GroupNumber, g.Scene3Name, action, g.MaintainConstLight3, 2, 1, 0, 3));

					//Scene 4
					action = (uint)((g.BlockNumber4 - 1) * 16 + g.SceneNumber4);
					g.Buttons.Add(new AppButton(3, AppButton.ButtonType.SceneRecall, (uint)g.GroupNumber, g.Scene4Name, action, g.MaintainConstLight4, 3, 1, 0, 3));

					//Off
					action = (uint)((g.BlockNumberOff - 1) * 16 + g.SceneNumberOff);
					g.Buttons.Add(new AppButton(4, AppButton.ButtonType.Off, (uint)g.GroupNumber, g.SceneOffName, action, g.MaintainConstLightOffBtn, 0, 1, 3, 1));

					//Up
					g.Buttons.Add(new AppButton(5, AppButton.ButtonType.RaiseLevel, (uint)g.GroupNumber, "△", 0, true, 1, 1, 3, 1));

					//Down
					g.Buttons.Add(new AppButton(6, AppButton.ButtonType.LowerLevel, (uint)g.GroupNumber, "▽", 0, true, 2, 1, 3, 1));

					//Existing orbit
					g.Buttons.Add(new AppButton(7, AppButton.ButtonType.ToggleOrbits, (uint)g.GroupNumber, "", 0, true, 0, 0, 0, 0));
				}

				// Only the password is carried over directly; the router numbers are wrapped one
				// by one below.
				AppObject appObject = new AppObject
				{
					AppObjectSecurity = new AppSecurity
					{
						Password = appV1.AppObjectSecurity.Password
					}
				};
				// Each int router number becomes a SerialNumber entry, keeping the list order.
				foreach (int routerNumber in appV1.AppObjectSecurity.RouterNumbers)
				{
					AppSecurity.SerialNumber RtrSerNum = new AppSecurity.SerialNumber
					{
						SerNum = routerNumber
					};
					appObject.AppObjectSecurity.RouterNumbers.Add(RtrSerNum);
				}
			
				//Group Pages from groups
				if (appV1.AppObjectGroups != null)
				{
					List<GroupPage> groupPages = new List<GroupPage>();
					foreach (Group g in appV1.AppObjectGroups)
					{
						// One page per group, in the same order, with OrbitGroupNumber starting
						// equal to the group number.
						GroupPage groupPage = new GroupPage
						{
							ID = g.ID,
							GroupNumber = g.GroupNumber,
							FriendlyGroupName = g.FriendlyGroupName,
							Buttons = g.Buttons,
							StartColor = g.StartColor,
							MidColor = g.MidColor,
							EndColor = g.EndColor,
							OrbitGroupNumber = (uint)g.GroupNumber,
							ControlType = g.ControlType,
							LowestMired = g.LowestMired,
							HighestMired = g.HighestMired,
							ImageFullScr = g.ImageFullScr
						};
						groupPages.Add(groupPage);
					}
					appObject.AppObjectGroupPages = groupPages;
				}

				try
				{
					json = JsonConvert.SerializeObject(appObject);
					if (!string.IsNullOrWhiteSpace(json))
					{
						if (!SettingsFileSaved(fileService, json))
							return false; //not saved: don't update settings version
					}
				}
				catch (Exception) //don't want to crash the app. don't want to update settings version or delete settings
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Runs the same update on three files in turn; a blank or unreadable file is skipped
		/// without stopping the others.
		/// </summary>
		public static void Version6to7(IFileService fileService)
		{
			var jss = new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Ignore };

			UpdateToDestAction(fileService, "SceneSetSettings.json", jss);
			UpdateToDestAction(fileService, "SceneSetSettingsDemo.json", jss);
			UpdateToDestAction(fileService, "SceneSetSettingsIll.json", jss);
		}

		/// <summary>
		/// Fills the destination fields on each group page and button from their group numbers and
		/// sets each button's action from its scene number. A parse failure returns before anything
		/// is written, so that file stays as it was.
		/// </summary>
		public static void UpdateToDestAction(IFileService fileService, string fileName, JsonSerializerSettings jss)
        {
			string json = fileService.LoadText(fileName);
			// Blank text means there is nothing to convert, and the file is not touched.
			if (!string.IsNullOrWhiteSpace(json))
			{
				AppObject appObject;
				try
				{
					// Uses the AppObject layout written by Version5to6; pages and buttons are
					// changed in place and then the whole object is written back.
					appObject = JsonConvert.DeserializeObject<AppObject>(json, jss);
					foreach (GroupPage groupPage in appObject.AppObjectGroupPages)
					{
						groupPage.Destination = (uint)groupPage.GroupNumber;
						groupPage.OrbitDestination = groupPage.OrbitGroupNumber;
						foreach (AppButton button in groupPage.Buttons)
						{
							button.Destination = (uint)button.GroupNumber;
							// Only the SceneSetSettingsIll.json file shifts scene numbers:
							// SceneNumber 1 gives Action 0 and 16 gives 15, while 17 or higher,
							// and every button in the other files, keeps the number unchanged.
							if (fileName == "SceneSetSettingsIll.json" && button.SceneNumber < 17)
							{
								button.Action = button.SceneNumber - 1;
							}
							else
							{
								button.Action = button.SceneNumber;
							}
						}
					}
				}
				catch (Exception) //don't do anything, don't want to crash the app. don't want to update settings version or delete settings
				{
					return;
				}

				try
				{
					json = JsonConvert.SerializeObject(appObject);
					if (!string.IsNullOrWhiteSpace(json))
					{
						// Written without a read-back check, unlike the earlier steps that use
						// SettingsFileSaved.
						fileService.SaveText(fileName, json);
					}
				}
				catch (Exception) //don't do anything, don't want to crash the app. don't want to update settings version or delete settings
				{
				}
			}
		}

        /// <summary>
        /// With all four keys gone the octets read back as empty strings, so IPAddress returns null
        /// afterwards.
        /// </summary>
        public static void DeleteIPAddressFromSettings()
        {
            AppSettings.Remove(IPAddressOctet1Key);
            AppSettings.Remove(IPAddressOctet2Key);
            AppSettings.Remove(IPAddressOctet3Key);
            AppSettings.Remove(IPAddressOctet4Key);
		}

		//format the settings octets into the full ip address for the router
		public static string IPAddress
        {
            get
            {
                string oct1 = IPAddressOctet1;
                string oct2 = IPAddressOctet2;
                string oct3 = IPAddressOctet3;
                string oct4 = IPAddressOctet4;
                if (IsOctetValid(oct1) && IsOctetValid(oct2) && IsOctetValid(oct3) && IsOctetValid(oct4))
                    return oct1 + "." + oct2 + "." + oct3 + "." + oct4;
                else
                    return null;
            }
        }

        /// <summary>
        /// Accepts text that parses as an unsigned integer below 256; null, empty, non-numeric or
        /// negative text fails. For example "255" is valid and "256" is not.
        /// </summary>
        public static bool IsOctetValid(string text)
        {
            if (uint.TryParse(text, out uint octet))
            {
                if (octet < 256)
                    return true;
            }

            return false;
        }

        public static bool TermsAccepted
        {
            get
            {
                return AppSettings.GetValueOrDefault(TermsAcceptedKey, TermsAcceptedDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(TermsAcceptedKey, value);
            }
        }

        public static string Workgroup
        {
            get
            {
                return AppSettings.GetValueOrDefault(WorkgroupKey, WorkgroupDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(WorkgroupKey, value);
            }
        }

        /// <summary>
        /// Reads -1 when the key was never written. MigrateSettings and UpdateSettings branch on
        /// this value, and each migration step writes it as it finishes.
        /// </summary>
        public static int SettingsVersion
        {
            get
            {
                return AppSettings.GetValueOrDefault(SettingsVersionKey, SettingsVersionDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(SettingsVersionKey, value);
            }
        }

        /// <summary>
        /// The four octets are stored separately; Version1to2 fills them from the old single
        /// address string and IPAddress joins them.
        /// </summary>
        public static string IPAddressOctet1
        {
            get
            {
                return AppSettings.GetValueOrDefault(IPAddressOctet1Key, IPAddressOctet1Default);
            }
            set
            {
                AppSettings.AddOrUpdateValue(IPAddressOctet1Key, value);
            }
        }
        public static string IPAddressOctet2
        {
            get
            {
                return AppSettings.GetValueOrDefault(IPAddressOctet2Key, IPAddressOctet2Default);
            }
            set
            {
                AppSettings.AddOrUpdateValue(IPAddressOctet2Key, value);
            }
        }

        public static string IPAddressOctet3
        {
            get
            {
                return AppSettings.GetValueOrDefault(IPAddressOctet3Key, IPAddressOctet3Default);
            }
            set
            {
                AppSettings.AddOrUpdateValue(IPAddressOctet3Key, value);
            }
        }

        public static string IPAddressOctet4
        {
            get
            {
                return AppSettings.GetValueOrDefault(IPAddressOctet4Key, IPAddressOctet4Default);
            }
            set
            {
                AppSettings.AddOrUpdateValue(IPAddressOctet4Key, value);
            }
        }

        /// <summary>
        /// Legacy single-group values: Version2to3 reads these into the JSON file and then removes
        /// their keys, after which these getters return their defaults.
        /// </summary>
        public static int GroupNumber
        {
            get
            {
                return AppSettings.GetValueOrDefault(GroupNumberKey, GroupNumberDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(GroupNumberKey, value);
            }
        }

        public static bool ShowGroup
        {
            get
            {
                return AppSettings.GetValueOrDefault(ShowGroupKey, ShowGroupDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(ShowGroupKey, value);
            }
        }

        public static string FriendlyGroupName
        {
            get
            {
                return AppSettings.GetValueOrDefault(FriendlyGroupNameKey, FriendlyGroupNameDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(FriendlyGroupNameKey, value);
            }
        }

		public static string Scene1Name
		{
			get
			{
				return AppSettings.GetValueOrDefault(Scene1NameKey, Scene1NameDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(Scene1NameKey, value);
			}
		}

		public static string Scene2Name
		{
			get
			{
				return AppSettings.GetValueOrDefault(Scene2NameKey, Scene2NameDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(Scene2NameKey, value);
			}
		}

		public static string Scene3Name
		{
			get
			{
				return AppSettings.GetValueOrDefault(Scene3NameKey, Scene3NameDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(Scene3NameKey, value);
			}
		}

		public static string Scene4Name
		{
			get
			{
				return AppSettings.GetValueOrDefault(Scene4NameKey, Scene4NameDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(Scene4NameKey, value);
			}
		}

		public static string SceneOffName
        {
            get
            {
                return AppSettings.GetValueOrDefault(SceneOffNameKey, SceneOffNameDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(SceneOffNameKey, value);
            }
        }

		public static string LastSeenWorkgroupIP
		{
			get
			{
				return AppSettings.GetValueOrDefault(LastSeenWorkgroupIPKey, LastSeenWorkgroupIPDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(LastSeenWorkgroupIPKey, value);
			}
		}

		public static string ForceIP
		{
			get
			{
				return AppSettings.GetValueOrDefault(ForceIPKey, ForceIPDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(ForceIPKey, value);
			}
		}

		#region Settings Page

		public static bool HideUnknownPanels
        {
            get
            {
                return AppSettings.GetValueOrDefault(HideUnknownPanelsKey, HideUnknownPanelsDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(HideUnknownPanelsKey, value);
            }
        }

        /// <summary>
        /// Defaults to 6; the setter stores any int, including values below MinLongPressTime.
        /// </summary>
        public static int LongPressTime
        {
            get
            {
                return AppSettings.GetValueOrDefault(LongPressTimeKey, LongPressTimeDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(LongPressTimeKey, value);
            }
        }

        public static bool IsHapticFeedbackEnabled
        {
            get
            {
                return AppSettings.GetValueOrDefault(IsHapticFeedbackEnabledKey, IsHapticFeedbackEnabledDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(IsHapticFeedbackEnabledKey, value);
            }
        }

        #endregion

        /// <summary>
        /// Kept as a string in Application.Current.Properties rather than in the settings plugin
        /// store.
        /// </summary>
        public static ConnectionType Connection
        {
            get
            {
                string conType = "NotSet"; // App lunch doesn't necessarily return dictionary from earlier save.
                if (Application.Current.Properties.ContainsKey(ConnectionKey))
                {
                    // The setter writes the member name, but stored digits are also accepted
                    // below.
                    conType = Application.Current.Properties[ConnectionKey] as string;
                }

                // Matches either the member name or its digit, so "Demo" or "3" gives Demo; any
                // other text, such as "5", falls back to NotSet.
                return conType.Equals("NotSet") || conType.Equals("0") ? Settings.ConnectionType.NotSet :
                 conType.Equals("ObdaLio") || conType.Equals("1") ? Settings.ConnectionType.ObdaLio :
                 conType.Equals("Pelredex") || conType.Equals("2") ? Settings.ConnectionType.Pelredex :
                 conType.Equals("Demo") || conType.Equals("3") ? Settings.ConnectionType.Demo :
                 conType.Equals("Wyze") || conType.Equals("4") ? Settings.ConnectionType.Wyze :
                 /*ELSE*/ Settings.ConnectionType.NotSet;
            }

            set
            {
                // Writes the member name, for example "Wyze" for ConnectionType.Wyze.
                Application.Current.Properties[ConnectionKey] = value.ToString();
            }
        }
    }
}
