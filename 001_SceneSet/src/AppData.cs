using Newtonsoft.Json;
using SceneSet.PlatformHelpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Reflection;
using Xamarin.Forms;
namespace SceneSet
{
    /// <summary>
    /// Container for the page details for each pulsed button.
    /// </summary>
    public class GroupPage : BindableObject
    {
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
                if (!String.IsNullOrEmpty(FriendlyGroupName))
                    return FriendlyGroupName;
                return Resx.AppResources.GroupTxt + " " + GroupNumber.ToString();
            }
            set
            {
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
        public uint LowestMired = (uint)(AppData.isRouterMode() ? 20 : 150);
        public uint HighestMired = (uint)(AppData.isRouterMode() ? 600 : 350);
        public int ConnType;
        public string ConnEndPoint;
        public List<AppButton> Buttons;
        public AppColor StartColor;
        public AppColor MidColor;
        public AppColor EndColor;
        [JsonIgnore]
        public ImageSource GradientImage
        {
            get
            {
                IFileService fileHelper = DependencyService.Get<IFileService>();
                if (!fileHelper.ImgExists(ID.ToString() + "_grad.jpg"))
                {
                    var colours = new double[][] { StartColor.ColourValues, MidColor.ColourValues, EndColor.ColourValues };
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
                var path = Path.Combine(fileHelper.GetDocPath(), ID.ToString() + "_thumb.jpg");
                return (ImageSource)path;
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
            tempPage.FriendlyGroupName = "";
            tempPage.Buttons = new List<AppButton>();
            tempPage.LowestMired = (uint)(AppData.isRouterMode() ? 20 : 150);
            tempPage.HighestMired = (uint)(AppData.isRouterMode() ? 600 : 350);
            tempPage.StartColor = new AppColor(new double[] { 1, 0.48, 0.61, 1 });
            tempPage.MidColor = new AppColor(new double[] { 0.95, 0.25, 0.43, 1 });
            tempPage.EndColor = new AppColor(new double[] { 0.88, 0.059, 0.25, 1 });
            tempPage.ConnType = 0;
            tempPage.ConnEndPoint = "0";
            tempPage.GroupNumber = 1;
            tempPage.OrbitDestination = 1;
            return tempPage;
        }

        public static void CreateDefault(ref GroupPage groupPage, ulong gtin)
        {
            switch (Settings.Connection)
            {
                case Settings.ConnectionType.Pelredex:
                    groupPage.ConnType = (int)Connections.ConnectionType.Pelredex;
                    groupPage.Destination = AppData.isRouterMode() ? 0xffffffff : 127u;
                    groupPage.OrbitDestination = AppData.isRouterMode() ? 0xffffffff : 127u;
                    break;
                case Settings.ConnectionType.ObdaLio:
                    groupPage.ConnType = (int)Connections.ConnectionType.Obdalio;
                    groupPage.Destination = 1;
                    groupPage.OrbitDestination = 1;
                    break;
                case Settings.ConnectionType.Demo:
                    {
                        groupPage.ConnType = (int)Connections.ConnectionType.Demo;
                        groupPage.Destination = 1;
                        groupPage.OrbitDestination = 1;
                        break;
                    }
                default:
                    groupPage.Destination = 1;
                    groupPage.OrbitDestination = 1;
                    break;
            }

            SetGroupPageControls(ref groupPage, gtin);
        }

        public static void SetGroupPageControls(ref GroupPage groupPage, ulong gtin)
        {
            groupPage.Buttons = new List<AppButton>();
            if (Settings.Connection == Settings.ConnectionType.Pelredex)
            {
                bool rm = AppData.isRouterMode();
                uint dest = 0;
                uint loop = 0;

                PelredexPanelDefinition panelDef = GetPanelDefinition(gtin);
                int buttonCount = panelDef.Buttons.Count;
                int buttonCountOfRcType = panelDef.Buttons.FindAll(btn => btn.ButtonType == AppButton.ButtonType.SceneRecall).Count;

                int mid = (int)Math.Ceiling((decimal)buttonCount / 2);
                int xGrid;
                int gridColSpan = 1;
                int yGrid;
                int gridRowSpan;
                // If all the buttons are scene recall, or there are more than 5 scene recall buttons
                //   In which case the other buttons wouldn't have been shown together on one panel
                if (buttonCountOfRcType == buttonCount || buttonCountOfRcType > 5)
                {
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
                                groupPage.Buttons.Add(new AppButton((int)btn.Id, btn.ButtonType, groupPage.Destination,
                                    rm ? (btn.Id + 1).ToString() : "",
                                    dest, true, xGrid, gridColSpan, yGrid, gridRowSpan));
                                break;
                            case AppButton.ButtonType.Off:
                                dest = (uint)(rm ? 64 + loop : 15);
                                groupPage.Buttons.Add(new AppButton((int)btn.Id, btn.ButtonType, groupPage.Destination,
                                    Resx.AppResources.OffTxt,
                                    dest, true, xGrid, gridColSpan, yGrid, gridRowSpan));
                                break;
                            default:
                                dest = (uint)(rm ? 64 + loop : 0);
                                groupPage.Buttons.Add(new AppButton((int)btn.Id, btn.ButtonType, groupPage.Destination,
                                    "",
                                    dest, true, xGrid, gridColSpan, yGrid, gridRowSpan));
                                break;
                        }

                        loop++;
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
                    gridRowSpan = 3;
                    loop = 0;

                    foreach (PelredexPanelButton btn in rcButtons)
                    {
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
                                dest = (uint)(rm ? (64 + loop) : 15);
                                groupPage.Buttons.Add(new AppButton((int)btn.Id, btn.ButtonType, groupPage.Destination,
                                    Resx.AppResources.OffTxt,
                                    dest, true, xGrid, gridColSpan, yGrid, gridRowSpan));
                                break;
                            default:
                                dest = (uint)(rm ? (64 + loop) : 0);
                                groupPage.Buttons.Add(new AppButton((int)btn.Id, btn.ButtonType, groupPage.Destination,
                                    "",
                                    dest, true, xGrid, gridColSpan, yGrid, gridRowSpan));
                                break;
                        }

                        xGrid++;
                    }
                }

                groupPage.Buttons.Add(new AppButton(5, AppButton.ButtonType.ToggleOrbits, groupPage.Destination, "", 0, true, 0, 0, 0, 0));
                groupPage.ControlType = panelDef.ControlType;
            }
            else
            {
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
            var panelDefs = ReadPanelDefinitions();

            PelredexPanelDefinition found = null;

            foreach (PelredexPanelDefinition def in panelDefs)
            {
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
                var assembly = Xamarin.Forms.Application.Current.GetType().GetTypeInfo().Assembly;
                var textFile = "SceneSet.Texts.pelredex_panel_definitions.json";
                using (Stream input = assembly.GetManifestResourceStream(textFile))
                {
                    using (StreamReader reader = new StreamReader(input))
                    {
                        while (reader.Peek() >= 0)
                        {
                            string line = reader.ReadLine();
                            json += line;
                        }

                        try
                        {
                            JsonSerializerSettings jsonSetting = new JsonSerializerSettings();
                            jsonSetting.MissingMemberHandling = MissingMemberHandling.Ignore;
                            panels = JsonConvert.DeserializeObject<List<PelredexPanelDefinition>>(json, jsonSetting);
                        }
                        catch (Exception) { return null; }
                    }
                }
            }
            catch (Exception)
            {

            }

            if (panels == null || panels.Count == 0)
            {
                string jsonMini = "{\"GTIN\": 0," +
                    "\"Buttons\": [" +
                    "{\"Id\": 0,\"ButtonType\": 0}," +
                    "{\"Id\": 1,\"ButtonType\": 0}," +
                    "{\"Id\": 2,\"ButtonType\": 0}," +
                    "{\"Id\": 3,\"ButtonType\": 0}," +
                    "{\"Id\": 4,\"ButtonType\": 5}" +
                    "]," +
                    "\"ControlType\": 0}";

                panels = new List<PelredexPanelDefinition>();

                JsonSerializerSettings jsonSetting = new JsonSerializerSettings();
                jsonSetting.MissingMemberHandling = MissingMemberHandling.Ignore;
                panels = JsonConvert.DeserializeObject<List<PelredexPanelDefinition>>(jsonMini, jsonSetting);
            }

            return panels;
        }
    }
}
