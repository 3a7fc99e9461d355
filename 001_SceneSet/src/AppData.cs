/*
 * Holds the app's model of group pages and the static state around them. GroupPage is a bindable
 * page that is stored as JSON. Its ID, taken from the creation time in ticks, names its image
 * files. CreateEmpty and then CreateDefault, which calls SetGroupPageControls, fill in a page's
 * destinations and button grid; on Pelredex the grid follows a panel definition picked by GTIN
 * from an embedded JSON list. AppData keeps the page list, the current page, security and the
 * known panels, and loads and saves them as one JSON file per connection type, so
 * Settings.Connection must be set before reading or writing. It also keeps a rolling admin login
 * and reads the bundled firmware images and their versions.
 */
using Acr.UserDialogs;
using Newtonsoft.Json;
using SceneSet.PlatformHelpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Forms;
namespace SceneSet
{
    /// <summary>
    /// Container for the page details for each pulsed button.
    /// </summary>
    public class GroupPage : BindableObject
    {
        /// <summary>
        /// Backing store for the ID wrapper below; JSON carries the wrapper's value, not this
        /// static field.
        /// </summary>
        [JsonIgnore]
        public static readonly BindableProperty IDProperty =
            BindableProperty.Create("ID", typeof(long), typeof(GroupPage), (long)0);

        [JsonIgnore]
        public static readonly BindableProperty GroupNameProperty =
            BindableProperty.Create("GroupName", typeof(string), typeof(GroupPage),
                string.Empty);

        [JsonIgnore]
        public static readonly BindableProperty GroupNumberProperty =
            BindableProperty.Create("GroupNumber", typeof(int),
                typeof(GroupPage), 1);

        [JsonIgnore]
        public static readonly BindableProperty DestinationProperty =
            BindableProperty.Create("Destination", typeof(uint), typeof(GroupPage), (uint)0);

        [JsonIgnore]
        public static readonly BindableProperty FriendlyGroupNameProperty =
            BindableProperty.Create("FriendlyGroupName", typeof(string), typeof(GroupPage), string.Empty);

        /// <summary>
        /// Chosen from the panel definition on Pelredex; every other connection uses Level.
        /// </summary>
        public enum OrbitControlType
        {
            Level = 0,
            CT = 1,
            RGB_APP = 2,
            RGB_LIGHT = 3
        };

        /// <summary>
        /// Gets the ID for this page. This is based on the time of creation.
        /// </summary>
        public long ID
        {
            get { return (long)GetValue(IDProperty); }
            set { SetValue(IDProperty, value); }
        }

        /// <summary>
        /// Gets the name of this page.
        /// </summary>
        [JsonIgnore]
        public string GroupName
        {
            get
            {
                // A friendly name wins when it is set. Otherwise the name is GroupTxt, a space and
                // the number, so GroupNumber 3 gives GroupTxt + " 3".
                if (!String.IsNullOrEmpty(FriendlyGroupName))
                    return FriendlyGroupName;
                return Resx.AppResources.GroupTxt + " " + GroupNumber.ToString();
            }
            set
            {
                // The assigned value is dropped. The setter only raises PropertyChanged, so
                // bindings re-read the computed getter. The property is JsonIgnore'd and never
                // saved.
                OnPropertyChanged("GroupName");
            }
        }

        /// <summary>
        /// Gets the group number.
        /// </summary>
        public int GroupNumber
        {
            get { return (int)GetValue(GroupNumberProperty); }
            set { SetValue(GroupNumberProperty, value); }
        }

        /// <summary>
        /// The default palette button address to be used.
        /// </summary>
        public uint Destination
        {
            get { return (uint)GetValue(DestinationProperty); }
            set { SetValue(DestinationProperty, value); }
        }

        /// <summary>
        /// The directly calculated additional controls button address to be used.
        /// </summary>
        public uint OrbitGroupNumber;

        /// <summary>
        /// The octally calculated additional controls button address to be used.
        /// </summary>
        public uint OrbitDestination;

        /// <summary>
        /// Gets or sets the friendly group name.
        /// </summary>
        /// <value>The name of the friendly group.</value>
        public string FriendlyGroupName
        {
            get { return (string)GetValue(FriendlyGroupNameProperty); }
            set
            {
                SetValue(FriendlyGroupNameProperty, value);
                // Assigning GroupName stores nothing; it raises the change for the computed name,
                // so labels bound to GroupName refresh when the friendly name changes.
                GroupName = FriendlyGroupName;
            }
        }

        /// <summary>
        /// Gets or sets the colours of the background gradient.
        /// </summary>
        /// <value>The colours of the background gradient.</value>
        [JsonIgnore]
        public BackgroundColours GroupColours
        {
            get
            {
                // Any of the three AppColor fields can be null, for example when the JSON lacks
                // it, and falls back to opaque black. Each get builds a new BackgroundColours
                // object.
                return new BackgroundColours
                {
                    StartColour = StartColor != null ? StartColor.ToFormsColor() : new Color(0, 0, 0, 1),
                    MidColour = MidColor != null ? MidColor.ToFormsColor() : new Color(0, 0, 0, 1),
                    EndColour = EndColor != null ? EndColor.ToFormsColor() : new Color(0, 0, 0, 1),
                };
            }
            set
            {
                OnPropertyChanged("GroupColours");
            }
        }
        /// <summary>
        /// These initialisers read router mode when the page is constructed, and that includes JSON
        /// deserialisation before the saved values replace them. Router mode widens the default
        /// range to 20–600, against 150–350 otherwise.
        /// </summary>
        public uint LowestMired = (uint)(AppData.isRouterMode() ? 20 : 150);
        public uint HighestMired = (uint)(AppData.isRouterMode() ? 600 : 350);
        public int ConnType;
        public string ConnEndPoint;
        /// <summary>
        /// Null after the bare constructor until CreateEmpty or SetGroupPageControls assigns a
        /// list.
        /// </summary>
        public List<AppButton> Buttons;
        public AppColor StartColor;
        public AppColor MidColor;
        public AppColor EndColor;
        [JsonIgnore]
        public ImageSource GradientImage
        {
            get
            {
                // The gradient is cached as "<ID>_grad.jpg". It is drawn at 100×100 only when that
                // file is missing, so a colour change shows only after the file has been removed,
                // as DeleteCurrentGroupPage does for the whole page.
                IFileService fileHelper = DependencyService.Get<IFileService>();
                if (!fileHelper.ImgExists(ID.ToString() + "_grad.jpg"))
                {
                    var black = new double[] { 0, 0, 0, 1 };
                    // Missing colours are drawn as opaque black, matching the GroupColours
                    // fallback.
                    var colours = new double[][] { StartColor?.ColourValues ?? black, MidColor?.ColourValues ?? black, EndColor?.ColourValues ?? black };
                    fileHelper.CreateGradientImage(colours, ID.ToString() + "_grad.jpg", 100, 100);
                }
                return (ImageSource)Path.Combine(fileHelper.GetDocPath(), ID.ToString() + "_grad.jpg");
            }
            set
            {
                OnPropertyChanged("GradientImage");
            }
        }

        [JsonIgnore]
        public ImageSource BackgroundImage
        {
            get
            {
                IFileService fileHelper = DependencyService.Get<IFileService>();
                // Returns the thumbnail path without checking that the file exists.
                return (ImageSource)Path.Combine(fileHelper.GetDocPath(), ID.ToString() + "_thumb.jpg");
            }
            set
            {
                OnPropertyChanged("BackgroundImage");
            }
        }
        public OrbitControlType ControlType;
        public bool ImageFullScr;

        public GroupPage()
        {
            // Creation ticks give each new page its ID. A page loaded from JSON gets the saved ID
            // in its place.
            ID = DateTime.Now.Ticks;
        }

        /// <summary>
        /// Creates an empty group.
        /// </summary>
        /// <returns>returns a group page object with default properties.</returns>
        public static GroupPage CreateEmpty()
        {
            GroupPage tempPage = new GroupPage();
            tempPage.ID = DateTime.Now.Ticks;
            // Empty, so GroupName falls back to the numbered form.
            tempPage.FriendlyGroupName = "";
            tempPage.Buttons = new List<AppButton>();
            tempPage.LowestMired = (uint)(AppData.isRouterMode() ? 20 : 150);
            tempPage.HighestMired = (uint)(AppData.isRouterMode() ? 600 : 350);
            // Default gradient, given as RGBA components between 0 and 1.
            tempPage.StartColor = new AppColor(new double[] { 1, 0.48, 0.61, 1 });
            tempPage.MidColor = new AppColor(new double[] { 0.95, 0.25, 0.43, 1 });
            tempPage.EndColor = new AppColor(new double[] { 0.88, 0.059, 0.25, 1 });
            tempPage.ConnType = 0;
            tempPage.ConnEndPoint = "0";
            tempPage.GroupNumber = 1;
            tempPage.OrbitDestination = 1;
            return tempPage;
        }

        public static void CreateDefault(ref GroupPage groupPage, ulong gtin = 0)
        {
            // Sets ConnType and both destinations from the current connection, then rebuilds
            // Buttons. In the default case ConnType keeps whatever the page already had, which is
            // 0 from CreateEmpty.
            switch (Settings.Connection)
            {
                case Settings.ConnectionType.Pelredex:
                    groupPage.ConnType = (int)Settings.ConnectionType.Pelredex;
                    // Router mode uses the all-ones address; otherwise 127.
                    groupPage.Destination = AppData.isRouterMode() ? 0xffffffff : 127u;
                    groupPage.OrbitDestination = AppData.isRouterMode() ? 0xffffffff : 127u;
                    break;
                case Settings.ConnectionType.ObdaLio:
                    groupPage.ConnType = (int)Settings.ConnectionType.ObdaLio;
                    groupPage.Destination = 1;
                    groupPage.OrbitDestination = 1;
                    break;
                case Settings.ConnectionType.Demo:
                    {
                        groupPage.ConnType = (int)Settings.ConnectionType.Demo;
                        groupPage.Destination = 1;
                        groupPage.OrbitDestination = 1;
                        break;
                    }
                default:
                    groupPage.Destination = 1;
                    groupPage.OrbitDestination = 1;
                    break;
            }

            // Called last so the buttons are built with the Destination set above.
            SetGroupPageControls(ref groupPage, gtin);
        }

        public static void SetGroupPageControls(ref GroupPage groupPage, ulong gtin)
        {
            // Replaces any existing buttons; nothing from the old list is kept.
            groupPage.Buttons = new List<AppButton>();
            if (Settings.Connection == Settings.ConnectionType.Pelredex)
            {
                bool rm = AppData.isRouterMode();
                uint dest = 0;
                uint loop = 0;

                // Never null here, because GetPanelDefinition falls back to the first definition.
                PelredexPanelDefinition panelDef = GetPanelDefinition(gtin);
                int buttonCount = panelDef.Buttons.Count;
                int buttonCountOfRcType = panelDef.Buttons.FindAll(btn => btn.ButtonType == AppButton.ButtonType.SceneRecall).Count;

                // Rounds up, so 5 buttons give mid = 3 and the first row holds the extra button.
                int mid = (int)Math.Ceiling((decimal)buttonCount / 2);
                int xGrid;
                int gridColSpan = 1;
                int yGrid;
                int gridRowSpan;
                // If all the buttons are scene recall, or there are more than 5 scene recall buttons
                //   In which case the other buttons wouldn't have been shown together on one panel
                if (buttonCountOfRcType == buttonCount || buttonCountOfRcType > 5)
                {
                    // Single band: each button spans two rows, the first half in row 0 and the
                    // rest in row 2.
                    xGrid = 0;
                    yGrid = 0;
                    gridRowSpan = 2;
                    foreach (PelredexPanelButton btn in panelDef.Buttons)
                    {
                        switch (btn.ButtonType)
                        {
                            case AppButton.ButtonType.SceneRecall:
                                // The direct buttons are addressed as #01 - #09, and for some reason not start from 0
                                dest = rm ? (64u + loop) : loop;
                                // In router mode the label is the panel button Id plus one;
                                // otherwise it is left empty.
                                groupPage.Buttons.Add(new AppButton((int)btn.Id, btn.ButtonType, groupPage.Destination,
                                    rm ? (btn.Id + 1).ToString() : "",
                                    dest, true, xGrid, gridColSpan, yGrid, gridRowSpan));
                                break;
                            case AppButton.ButtonType.Off:
                                // Without router mode every Off button goes to 15 and every other
                                // non-recall button to 0. Router mode gives every button 64 plus
                                // its position.
                                dest = rm ? 64 + loop : 15;
                                groupPage.Buttons.Add(new AppButton((int)btn.Id, btn.ButtonType, groupPage.Destination,
                                    Resx.AppResources.OffTxt,
                                    dest, true, xGrid, gridColSpan, yGrid, gridRowSpan));
                                break;
                            default:
                                dest = rm ? 64 + loop : 0;
                                groupPage.Buttons.Add(new AppButton((int)btn.Id, btn.ButtonType, groupPage.Destination,
                                    "",
                                    dest, true, xGrid, gridColSpan, yGrid, gridRowSpan));
                                break;
                        }

                        loop++;
                        // With 5 buttons, the buttons at positions 0–2 take columns 0–2 of row 0.
                        // After the third one loop equals 3, so the grid moves to column 0 of row
                        // 2, and positions 3–4 take columns 0–1.
                        if (loop == mid) // 1st half of the total buttons
                        {
                            xGrid = 0;
                            yGrid = 2;
                        }
                        else
                        {
                            xGrid++;
                        }
                    }
                }
                else
                {
                    // find the scene recall buttons
                    List<PelredexPanelButton> rcButtons = panelDef.Buttons.FindAll(btn => btn.ButtonType == AppButton.ButtonType.SceneRecall);

                    // find the other buttons
                    List<PelredexPanelButton> otherButtons = panelDef.Buttons.FindAll(btn => btn.ButtonType != AppButton.ButtonType.SceneRecall);

                    // set scene recall buttons to line up at the top
                    xGrid = 0;
                    yGrid = 0;
                    // Two bands: recall buttons fill row 0 and span three rows, and the other
                    // buttons start in row 3 and span one.
                    gridRowSpan = 3;
                    loop = 0;

                    foreach (PelredexPanelButton btn in rcButtons)
                    {
                        // loop counts from 0 for the recall buttons, so without router mode they
                        // go to 0, 1, 2 and so on.
                        dest = rm ? (64u + loop) : loop;
                        groupPage.Buttons.Add(new AppButton((int)btn.Id, btn.ButtonType, groupPage.Destination,
                            rm ? (btn.Id + 1).ToString() : "",
                            dest, true, xGrid, gridColSpan, yGrid, gridRowSpan));
                        xGrid++;
                        loop++;
                    }

                    // new coords
                    xGrid = 0;
                    yGrid = 3;
                    gridRowSpan = 1;

                    foreach (PelredexPanelButton btn in otherButtons)
                    {
                        switch (btn.ButtonType)
                        {
                            case AppButton.ButtonType.Off:
                                // loop carries on from the recall count. With 4 recall buttons and
                                // one Off in router mode, the recall buttons go to 64–67 and Off
                                // to 68; without router mode Off goes to 15.
                                dest = rm ? (64 + loop) : 15;
                                groupPage.Buttons.Add(new AppButton((int)btn.Id, btn.ButtonType, groupPage.Destination,
                                    Resx.AppResources.OffTxt,
                                    dest, true, xGrid, gridColSpan, yGrid, gridRowSpan));
                                break;
                            default:
                                dest = rm ? (64 + loop) : 0;
                                groupPage.Buttons.Add(new AppButton((int)btn.Id, btn.ButtonType, groupPage.Destination,
                                    "",
                                    dest, true, xGrid, gridColSpan, yGrid, gridRowSpan));
                                break;
                        }

                        xGrid++;
                        loop++;
                    }
                }

                // ToggleOrbits is appended with id 5, address 0 and zero grid spans.
                groupPage.Buttons.Add(new AppButton(5, AppButton.ButtonType.ToggleOrbits, groupPage.Destination, "", 0, true, 0, 0, 0, 0));
                groupPage.ControlType = panelDef.ControlType;
            }
            else
            {
                // Fixed layout: four recall buttons with addresses 1–4 in columns 0–3 spanning
                // rows 0–2, then Off (0x0f), raise and lower in row 3. ToggleOrbits takes id 7.
                groupPage.ControlType = OrbitControlType.Level;
                for (int i = 0; i < 4; i++)
                {
                    groupPage.Buttons.Add(new AppButton(i, AppButton.ButtonType.SceneRecall, groupPage.Destination, "", (uint)(i + 1), true, i, 1, 0, 3));
                }
                groupPage.Buttons.Add(new AppButton(4, AppButton.ButtonType.Off, groupPage.Destination, Resx.AppResources.OffTxt, 0x0f, true, 0, 1, 3, 1));
                groupPage.Buttons.Add(new AppButton(5, AppButton.ButtonType.RaiseLevel, groupPage.Destination, "△", 0, true, 1, 1, 3, 1));
                groupPage.Buttons.Add(new AppButton(6, AppButton.ButtonType.LowerLevel, groupPage.Destination, "▽", 0, true, 2, 1, 3, 1));
                groupPage.Buttons.Add(new AppButton(7, AppButton.ButtonType.ToggleOrbits, groupPage.Destination, "", 0, true, 0, 0, 0, 0));
            }
        }

        private static PelredexPanelDefinition GetPanelDefinition(ulong gtin)
        {
            // The embedded list is read and parsed again on every lookup.
            var panelDefs = ReadPanelDefinitions();

            PelredexPanelDefinition found = null;

            foreach (PelredexPanelDefinition def in panelDefs)
            {
                // Takes the first definition whose GTIN array contains the value. A gtin of 0
                // matches the built-in fallback definition, whose GTIN list is [0].
                if (Array.IndexOf(def.GTIN, gtin) >= 0)
                {
                    found = def;
                    break;
                }
            }

            if (found == null)
            {
                // If the panel GTIN was not found,
                //   Use the first entry as default.
                found = panelDefs[0];
            }

            return found;
        }

        public static void SetOrbitControlType(ref GroupPage groupPage, ulong gtin, bool updateCTRange)
        {
            // Other connections leave ControlType unchanged.
            if (Settings.Connection == Settings.ConnectionType.Pelredex)
            {
                PelredexPanelDefinition panelDef = GetPanelDefinition(gtin);
                if (panelDef != null)
                {
                    groupPage.ControlType = panelDef.ControlType;
                }
            }
        }

        public static List<PelredexPanelDefinition> ReadPanelDefinitions()
        {
            IFileService fishelper = DependencyService.Get<IFileService>();

            string json = "";
            List<PelredexPanelDefinition> panels = null;

            try
            {
                // The resource is looked up in the running application's assembly.
                var assembly = Xamarin.Forms.Application.Current.GetType().GetTypeInfo().Assembly;
                var textFile = "SceneSet.Texts.pelredex_panel_definitions.json";
                using (Stream input = assembly.GetManifestResourceStream(textFile))
                {
                    using (StreamReader reader = new StreamReader(input))
                    {
                        // Lines are joined with no separator, which JSON accepts because newlines
                        // there are only whitespace.
                        while (reader.Peek() >= 0)
                        {
                            string line = reader.ReadLine();
                            json += line;
                        }

                        try
                        {
                            JsonSerializerSettings jsonSetting = new JsonSerializerSettings();
                            // Properties in the file that the model lacks are skipped rather than
                            // failing the parse.
                            jsonSetting.MissingMemberHandling = MissingMemberHandling.Ignore;
                            panels = JsonConvert.DeserializeObject<List<PelredexPanelDefinition>>(json, jsonSetting);
                        }
                        catch (Exception) { panels = null; }
                    }
                }
            }
            catch (Exception)
            {

            }

            // Any failure above leaves panels null. A null or empty list is replaced by one
            // built-in definition: GTIN 0, five buttons and control type 0.
            if (panels == null || panels.Count == 0)
            {
                string jsonMini = "[{\"GTIN\": [0]," +
                    "\"Buttons\": [" +
                    "{\"Id\": 0,\"ButtonType\": 0}," +
                    "{\"Id\": 1,\"ButtonType\": 0}," +
                    "{\"Id\": 2,\"ButtonType\": 0}," +
                    "{\"Id\": 3,\"ButtonType\": 0}," +
                    "{\"Id\": 4,\"ButtonType\": 5}" +
                    "]," +
                    "\"ControlType\": 0}]";

                panels = new List<PelredexPanelDefinition>();

                JsonSerializerSettings jsonSetting = new JsonSerializerSettings();
                jsonSetting.MissingMemberHandling = MissingMemberHandling.Ignore;
                panels = JsonConvert.DeserializeObject<List<PelredexPanelDefinition>>(jsonMini, jsonSetting);
            }

            return panels;
        }
    }

    /// <summary>
    /// The app's state: the group pages of the current connection, security, login and the bundled firmware.
    /// </summary>
    public static class AppData
    {
        // an admin login expires when no button or orbit has been used for this many minutes
        private const int LoginTimeoutMinutes = 10;

        // the default pages use button ids 0-7
        public const int MaxButtonsPerPage = 8;

        // firmware at or above 4.00 is generation 1.5
        public const ushort StmFirmVersion_GenOnePointFive_Base = 0x0400;

        /// <summary>
        /// Null when there are no pages.
        /// </summary>
        public static GroupPage CurrentGroup;
        /// <summary>
        /// Observable, so bound lists follow adds and removes.
        /// </summary>
        public static ObservableCollection<GroupPage> GroupPages = new ObservableCollection<GroupPage>();
        public static AppSecurity Security = new AppSecurity();
        /// <summary>
        /// Set by edits such as creating or deleting a page; only WriteGroupPages clears it.
        /// </summary>
        public static bool SettingsNeedSave = false;

        /// <summary>
        /// The panels connected to so far, by serial number.
        /// </summary>
        public static Dictionary<ulong, PelredexPanelSettings> dict_KnownPanels = new Dictionary<ulong, PelredexPanelSettings>();

        public static Settings.ConnectionType connectionFromChooseConnectionPage = Settings.ConnectionType.NotSet;
        public static bool is_pelredex_direct_connect = false;

        /// <summary>
        /// The default DateTime value means no login has taken place.
        /// </summary>
        public static DateTime LoginDateTime;

        /// <summary>
        /// White at 25% and 75% opacity for normal and highlighted buttons.
        /// </summary>
        public static Color ButtonColor = new Color(1, 1, 1, 0.25);
        public static Color ButtonColorHiLite = new Color(1, 1, 1, 0.75);

        /// <summary>
        /// Picker index to DigiDim destination: DALI groups 0-15 are 64-79, 127 is broadcast.
        /// </summary>
        public static Dictionary<int, uint> DigiDimDestinationConversion = new Dictionary<int, uint>
        {
            { 0, 64 }, { 1, 65 }, { 2, 66 }, { 3, 67 }, { 4, 68 }, { 5, 69 }, { 6, 70 }, { 7, 71 },
            { 8, 72 }, { 9, 73 }, { 10, 74 }, { 11, 75 }, { 12, 76 }, { 13, 77 }, { 14, 78 }, { 15, 79 },
            { 16, 127 }
        };

        /// <summary>
        /// Picker index to the text of its DigiDim destination.
        /// </summary>
        public static Dictionary<int, string> DigiDimLightingDestinations
        {
            get
            {
                // Built fresh on each get. Address 64 shows as GroupTxt + " 1" (64 − 63) and 127
                // shows as the broadcast text.
                Dictionary<int, string> destinations = new Dictionary<int, string>();
                foreach (KeyValuePair<int, uint> entry in DigiDimDestinationConversion)
                {
                    destinations.Add(entry.Key, entry.Value == 127 ? Resx.AppResources.GroupBroadcastTxt : Resx.AppResources.GroupTxt + " " + (entry.Value - 63));
                }
                return destinations;
            }
        }

        /* bundled firmware versions, major << 8 | minor */
        public static ushort BleFirmVersion = 0;
        public static ushort StmFirmVersion = 0;
        public static ushort StmFirmVersion_GenOnePointFive = 0;

        /// <summary>
        /// Reads the group pages, security and known panels of the current connection.
        /// </summary>
        /// <returns>true if there is at least one page.</returns>
        public static bool ReadGroupPages()
        {
            // State is reset first, so a missing or unreadable file leaves no pages, fresh
            // security and no known panels.
            GroupPages.Clear();
            Security = new AppSecurity();
            dict_KnownPanels = new Dictionary<ulong, PelredexPanelSettings>();

            string fileName = GetSettingsFileName();
            // With no connection chosen there is no file name and nothing is loaded.
            string json = fileName != null ? DependencyService.Get<IFileService>().LoadText(fileName) : null;
            if (!string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    var jss = new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Ignore };
                    // A document that parses to null makes the null checks below throw; the catch
                    // then treats it like a broken file.
                    AppObject appObject = JsonConvert.DeserializeObject<AppObject>(json, jss);
                    if (appObject.AppObjectGroupPages != null)
                    {
                        foreach (GroupPage groupPage in appObject.AppObjectGroupPages)
                        {
                            GroupPages.Add(groupPage);
                        }
                    }
                    if (appObject.AppObjectSecurity != null)
                    {
                        Security = appObject.AppObjectSecurity;
                    }
                    if (appObject.AppObjectKnownPanels != null)
                    {
                        dict_KnownPanels = appObject.AppObjectKnownPanels;
                    }
                }
                catch (Exception) //a broken file reads as no pages
                {
                }
            }

            // keep the current page if it is still there
            CurrentGroup = GroupPages.FirstOrDefault(groupPage => CurrentGroup != null && groupPage.ID == CurrentGroup.ID) ?? GroupPages.FirstOrDefault();
            return GroupPages.Count > 0;
        }

        /// <summary>
        /// Writes the group pages, security and known panels of the current connection.
        /// </summary>
        public static void WriteGroupPages()
        {
            string fileName = GetSettingsFileName();
            // With no connection chosen nothing is written and SettingsNeedSave stays as it was.
            if (fileName == null)
                return;

            AppObject appObject = new AppObject
            {
                AppObjectGroupPages = GroupPages.ToList(),
                AppObjectSecurity = Security,
                AppObjectKnownPanels = dict_KnownPanels
            };
            // Security and known panels are saved together with the pages as one object.
            DependencyService.Get<IFileService>().SaveText(fileName, JsonConvert.SerializeObject(appObject));
            SettingsNeedSave = false;
        }

        // settings file names as Settings.MigrateSettings knows them
        private static string GetSettingsFileName()
        {
            // One file per connection type, so switching connection switches which pages are read
            // and written.
            switch (Settings.Connection)
            {
                case Settings.ConnectionType.ObdaLio:
                    return "SceneSetSettings.json";
                case Settings.ConnectionType.Pelredex:
                    return "SceneSetSettingsIll.json";
                case Settings.ConnectionType.Demo:
                    return "SceneSetSettingsDemo.json";
                default:
                    return null;
            }
        }

        public static void CreateGroupAndSetCurrent(ulong gtin = 0)
        {
            // CreateEmpty's values are the base; CreateDefault then sets the connection-specific
            // destinations and buttons for the given panel GTIN.
            GroupPage groupPage = GroupPage.CreateEmpty();
            GroupPage.CreateDefault(ref groupPage, gtin);
            GroupPages.Add(groupPage);
            CurrentGroup = groupPage;
            // The new page is only marked unsaved; nothing is written here.
            SettingsNeedSave = true;
        }

        /// <summary>
        /// Removes the current page and its images, the page before it becomes current.
        /// </summary>
        public static void DeleteCurrentGroupPage()
        {
            // CurrentGroup must not be null, because its ID names the files.
            IFileService fileService = DependencyService.Get<IFileService>();
            // A page can own three images: the picture, its thumbnail and the cached gradient.
            foreach (string suffix in new string[] { ".jpg", "_thumb.jpg", "_grad.jpg" })
            {
                string imgName = CurrentGroup.ID.ToString() + suffix;
                if (fileService.ImgExists(imgName))
                {
                    fileService.DeleteImg(imgName);
                }
            }

            int index = GroupPages.IndexOf(CurrentGroup);
            GroupPages.Remove(CurrentGroup);
            // The page before the removed one becomes current. With [A, B, C], deleting B selects
            // A; deleting A selects B (index −1 clamps to 0).
            CurrentGroup = GroupPages.Count > 0 ? GroupPages[Math.Max(index - 1, 0)] : null;
            SettingsNeedSave = true;
        }

        /// <summary>
        /// Start, mid and end background colours of the current page.
        /// </summary>
        public static Color[] GetCurrentColours()
        {
            if (CurrentGroup == null)
            {
                // Without a page every colour is black.
                return new Color[] { Color.Black, Color.Black, Color.Black };
            }
            BackgroundColours colours = CurrentGroup.GroupColours;
            return new Color[] { colours.StartColour, colours.MidColour, colours.EndColour };
        }

        public static bool IsLoginExpired()
        {
            // Measured from the last refresh: at 10 minutes exactly it is still valid, and any
            // longer it is expired.
            return LoginDateTime == default(DateTime) || DateTime.Now - LoginDateTime > TimeSpan.FromMinutes(LoginTimeoutMinutes);
        }

        // every action while logged in restarts the timeout
        public static void CheckRollingLogin()
        {
            // Only an unexpired login is extended; once expired it stays expired until
            // LoginDateTime is set again.
            if (!IsLoginExpired())
            {
                LoginDateTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Asks for the panel password after a wrong one.
        /// </summary>
        /// <returns>the password, null when cancelled.</returns>
        public static async Task<string> LoginPrompt()
        {
            // Waits half a second before the prompt is shown.
            await Task.Delay(500);

            PromptResult pr = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                Title = Resx.AppResources.RequestPanelPasswordTxt,
                Text = "",
                IsCancellable = true,
                InputType = InputType.NumericPassword
            });

            // Cancelling or entering only whitespace both give null.
            if (pr.Ok == true && !string.IsNullOrWhiteSpace(pr.Text))
            {
                return pr.Text;
            }
            return null;
        }

        public static bool isRouterMode()
        {
            // False unless the connection is Pelredex and the selected panel reports router mode;
            // a missing controller or panel also gives false.
            return Settings.Connection == Settings.ConnectionType.Pelredex &&
                (App.commsController?.GetSelectedPanel()?.PanelSettings.IsRouterMode ?? false);
        }

        /// <summary>
        /// A long press stores a scene: Pelredex admin, not router mode, scene store not locked.
        /// </summary>
        public static bool isLongPressEnabled()
        {
            if (Settings.Connection != Settings.ConnectionType.Pelredex || App.commsController == null)
                return false;

            PelredexPanel panel = App.commsController.GetSelectedPanel();
            // Needs an admin connection, no router mode, a selected panel and an unlocked scene
            // store.
            return App.commsController.GetConnectionStatus() == ConnectionStatus.ConnectedAsAdmin &&
                !isRouterMode() && panel != null && !panel.PanelData.sceneStoreLocked;
        }

        /// <summary>
        /// IP address and subnet mask of the phone.
        /// </summary>
        public static string[] GetIPAddressAndSubnet()
        {
            return App.lifecycleHelper.GetIPAddress();
        }

        /// <summary>
        /// Bytes start to end (inclusive) of data.
        /// </summary>
        public static byte[] get_part_bytearray_from_bytearray(int start, int end, byte[] data)
        {
            // Both ends are inclusive, so start 2 and end 5 copy 4 bytes. A range past the end of
            // data makes Array.Copy throw.
            byte[] part = new byte[end - start + 1];
            Array.Copy(data, start, part, 0, part.Length);
            return part;
        }

        public static ushort getBLEFirmVersion()
        {
            // 0 when the firmware resource can't be read.
            CypressWrapper cypress = ReadFirmware<CypressWrapper>("ble_firmware.json");
            return cypress != null ? VersionFromString(cypress.version) : (ushort)0;
        }

        public static ushort getSTMFirmVersion(string ext)
        {
            bootloader_Update update = createStmbootList(ext);
            return update != null ? VersionFromString(update.version) : (ushort)0;
        }

        /// <summary>
        /// The lines of the bundled BLE (Cypress .cyacd) image.
        /// </summary>
        public static List<string> createBlebootList()
        {
            CypressWrapper cypress = ReadFirmware<CypressWrapper>("ble_firmware.json");
            if (cypress == null)
                return null;
            // Splits on '\n'. Trim removes the '\r' of CRLF files, and blank lines are dropped.
            return cypress.firmware.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
        }

        /// <summary>
        /// The bundled STM32 update for the generation ext ("" or "_GenOnePointFive").
        /// </summary>
        public static bootloader_Update createStmbootList(string ext)
        {
            // ext picks the file, and only the first update in it is used.
            bootloader_AllJson all = ReadFirmware<bootloader_AllJson>("stm32_firmware" + ext + ".json");
            if (all == null || all.Updates == null || all.Updates.Count == 0)
                return null;
            return all.Updates[0];
        }

        // reads an embedded firmware file of this assembly, null if missing
        private static T ReadFirmware<T>(string fileName) where T : class
        {
            try
            {
                // Looked up in this class's own assembly, unlike the panel definitions, which come
                // from the application's assembly.
                var assembly = typeof(AppData).GetTypeInfo().Assembly;
                using (Stream input = assembly.GetManifestResourceStream("SceneSet.Texts." + fileName))
                {
                    using (StreamReader reader = new StreamReader(input))
                    {
                        // A missing resource gives a null stream, so StreamReader throws; that
                        // error and any parse error both end as null.
                        return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        // "3.10" -> 0x030A
        private static ushort VersionFromString(string version)
        {
            string[] parts = version.Split('.');
            // Only the first two parts are read. A version with no dot throws
            // IndexOutOfRangeException, and a part above 255 or a non-number makes byte.Parse
            // throw. Neither caller catches these.
            return (ushort)((byte.Parse(parts[0]) << 8) | byte.Parse(parts[1]));
        }
    }
}
