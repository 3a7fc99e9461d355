/*
 * Describes one command: its index, display name, ordered parameter list, reply parser factory and
 * the numeric values to send. CommandFromIndex looks the index up in the static ObdaLioCommands
 * table, builds a fresh instance from the matching factory and copies in the caller's values.
 * ToAscii serializes the command as "V:2,C:<index>,A:1" followed by one field for each listed
 * parameter, in list order. ParseReply hands the reply to the factory's parser. The table
 * therefore decides both which fields a command sends and which parser subtype its reply produces.
 */
using System;
using System.Globalization;

namespace ObdaLio
{
    public class ObdaLioCommand
    {
        /// <summary>
        /// The order of these kinds in a command's parameter list sets the order of the fields in
        /// ToAscii's output.
        /// </summary>
        public enum Param
        {
            Group, Block, Scene, DeviceCategory, KonstantLight, Proportion, Level, Fade, Address, Force
        }

        /// <summary>
        /// The numeric value is what goes out in the "C:" field. Unknown and QueryTemperatureMax
        /// have no table entry, so CommandFromIndex returns null for them.
        /// </summary>
        public enum ObdaLioCommandIndex
        {
            Unknown = 0,
            RecallSceneGroup = 11,
            RecallSceneDevice = 12,
            DirectLevelGroup = 13,
            DirectLevelDevice = 14,
            DirectProportionGroup = 15,
            DirectProportionDevice = 16,
            ModifyProportionGroup = 17,
            ModifyProportionDevice = 18,
            EmergencyFunctionTestGroup = 19,
            EmergencyFunctionTestDevice = 20,
            EmergencyDurationTestGroup = 21,
            EmergencyDurationTestDevice = 22,
            QueryLampRunningHours = 70,
            QueryTemperatureMax = 74,
            QueryDeviceType = 104,
            QueryDescriptionGroup = 105,
            QueryDescriptionDevice = 106,
            QueryWorkgroupName = 107,
            QueryWorkgroupMembership = 108,
            QueryDeviceState = 110,
            QueryLoadLevel = 152,
            QueryPowerConsumption = 160,
            QueryGroupPowerConsumption = 161,
            QueryGroup = 164,
            QueryGroups = 165,
            QuerySceneNames = 166,
            QuerySceneInfo = 167,
            QueryColourSceneInfo = 168,
            QueryEmergencyFunctionTestTime = 170,
            QueryEmergencyFunctionTestState = 171,
            QueryEmergencyDurationTestTime = 172,
            QueryEmergencyDurationTestState = 173,
            QueryEmergencyBatteryCharge = 174,
            QueryEmergencyBatteryTime = 175,
            QueryEmergencyTotalLampTime = 176,
            QueryTime = 185,
            StoreAsSceneDevice = 202,
            StoreAsSceneGroup = 203,
            ResetLampBurnHours = 250
        }

        public static ObdaLioCommandFactory[] GetCommands()
        {
            // Returns the table array itself rather than a copy, so replacing an element changes
            // what CommandFromIndex finds.
            return ObdaLioCommands;
        }
        string address;
        /// <summary>
        /// The setter is empty, so assignments through the property have no effect; the field is
        /// written only by CommandFromIndex.
        /// </summary>
        public string Address
        {
            get => address;
            private set { }
        }

        ReplyFactory replyFactory;
        Param[] commandParameters;

        public ObdaLioCommandIndex obdaLioCommandIndex;
        public string name;

        /// <summary>
        /// All values start at zero and are overwritten by CommandFromIndex. Whether each one is
        /// sent depends on commandParameters.
        /// </summary>
        int group = 0;
        int block = 0;
        int scene = 0;
        int konstantLight = 0;
        int deviceCategory = 0;
        int proportion = 0;
        int level = 0;
        int fade = 0;
        int force = 0;

        public bool CompareGroupBlockScene(int compGroup, uint compScene)
        {
            // Compares against a flat scene number of (block - 1) * 16 + scene. For example, group
            // 3, block 2, scene 5 gives 21, so (3, 21) matches. This is the same numbering
            // SceneNamesReplyParser produces. With block 0 the flat number is negative, and since
            // the int/uint comparison is done in long it never equals any uint.
            if (compGroup == group && compScene == (block - 1) * 16 + scene)
                return true;

            return false;
        }

        public static ObdaLioCommand CommandFromIndex(ObdaLioCommandIndex Index, int Group, int Block, int Scene, int DeviceCategory, int KonstantLight, int Proportion, int Level, int Fade, int Force, string Address)
        {

            ObdaLioCommand command = null;
            // Linear search that stops at the first factory with this index.
            foreach (ObdaLioCommandFactory factory in ObdaLioCommands)
            {
                if (Index == factory.obdaLioCommandIndex)
                {
                    // A fresh instance per call keeps values from one command from leaking into
                    // another. It shares the factory's parameter array.
                    command = factory.MakeObdaLioCommand();
                    break;
                }
            }
            if (command == null)
                return null;
            // Every value is copied even if this command's parameter list never sends it.
            command.group = Group;
            command.block = Block;
            command.scene = Scene;
            command.konstantLight = KonstantLight;
            command.proportion = Proportion;
            command.level = Level;
            command.fade = Fade;
            command.address = Address;
            command.force = Force;
            command.deviceCategory = DeviceCategory;

            return command;
        }

        /// <summary>
        /// Numeric fields stay zero and address stays null unless CommandFromIndex sets them
        /// afterwards.
        /// </summary>
        public ObdaLioCommand(ObdaLioCommandIndex Index, string Name, ReplyFactory ReplyFactory, params Param[] parameters)
        {

            replyFactory = ReplyFactory;
            commandParameters = parameters;

            obdaLioCommandIndex = Index;
            name = Name;

        }

        public override string ToString()
        {
            return name;
        }

        public ObdaLioReplyParser ParseReply(string reply, TargetedMessage.MessageError MessageError)
        {
            // The delegate chosen in the table decides which ObdaLioReplyParser subclass comes
            // back.
            return replyFactory(reply, MessageError);
        }


        /// <summary>
        /// Example trace: RecallSceneGroup with group 1, block 1, scene 1, fade 35 and konstant
        /// light 0 lists KonstantLight, Group, Block, Scene, Fade. That gives
        /// "V:2,C:11,A:1,K:0,G:1,B:1,S:1,F:35".
        /// </summary>
        internal string ToAscii()
        {
            //V:2,C:11,G:1,B:1,S:1,CX:0;CY: 0,L:255,F:35 vs V:2,C:11,G:1,B:1,S:1,F:35

            string s = "V:2,C:";
            s += ((int)obdaLioCommandIndex).ToString();
            // The "A:1" field is written for every command, whatever its parameter list.
            s += ",A:1";

            foreach (Param param in commandParameters)
            {
                switch (param)
                {
                    case Param.DeviceCategory:
                        s += ",DC:" + deviceCategory;
                        break;
                    case Param.KonstantLight:
                        {
                            
                            // For the two direct-level commands and StoreAsSceneDevice, the value
                            // goes out as "M:" and only when it is non-zero. Every other command
                            // sends "K:" even when it is zero.
                            switch (obdaLioCommandIndex)
                            {
                                
                                case ObdaLioCommandIndex.DirectLevelGroup:
                                case ObdaLioCommandIndex.DirectLevelDevice:
                                case ObdaLioCommandIndex.StoreAsSceneDevice:
                                    if (konstantLight == 0)
                                    {
                                        //don't send if zero to be backwards compatible
                                    }
                                    else
                                    {
                                        s += ",M:" + konstantLight;
                                        // For StoreAsSceneDevice a non-zero konstant light also
                                        // adds "H:1". The proportion branch adds "H:1" only when
                                        // konstant light is zero, so at most one "H:1" appears.
                                        if (obdaLioCommandIndex == ObdaLioCommandIndex.StoreAsSceneDevice)
                                            s += ",H:1";
                                    }
                                    break;
                                default:
                                    s += ",K:" + konstantLight;
                                    break;
                            }                            
                            break;
                        }
                    case Param.Group:
                        s += ",G:" + group;
                        break;
                    case Param.Block:
                        s += ",B:" + block;
                        break;
                    case Param.Scene:
                        s += ",S:" + scene;
                        break;
                    case Param.Proportion:
                        {
                            switch (obdaLioCommandIndex)
                            {
                                case ObdaLioCommandIndex.DirectLevelGroup:
                                case ObdaLioCommandIndex.DirectLevelDevice:
                                case ObdaLioCommandIndex.StoreAsSceneDevice:
                                    if (proportion == 0)
                                    {
                                        //don't send if zero to be backwards compatible
                                    }
                                    else
                                    {
                                        // Proportion is treated as two packed 16-bit values, with
                                        // X in the high half and Y in the low half. Masking after
                                        // the shift keeps both in 0..65535 even for negative
                                        // input.
                                        int xaxis_16bit = (proportion >> 16) & 0xFFFF;
                                        int yaxis_16bit = (proportion) & 0xFFFF;

                                        double xaxis = System.Convert.ToDouble(xaxis_16bit);
                                        double yaxis = System.Convert.ToDouble(yaxis_16bit);

                                        // Each half is scaled to 0..1 and printed with the
                                        // invariant-culture "F" format (two decimals). For
                                        // example, 0x40008000 gives X = 16384 / 65535, printed
                                        // "0.25", and Y = 32768 / 65535, printed "0.50". The
                                        // result is ",CX:0.25;CY:0.50", with ';' rather than ','
                                        // between the two.
                                        xaxis /= 65535;
                                        yaxis /= 65535;
                                        s += ",CX:" + xaxis.ToString("F", CultureInfo.InvariantCulture) + ";" + "CY:" + yaxis.ToString("F", CultureInfo.InvariantCulture);

                                        if (obdaLioCommandIndex == ObdaLioCommandIndex.StoreAsSceneDevice && konstantLight == 0)
                                            s += ",H:1";
                                    }
                                    break;
                                default:
                                    // All other commands send the raw packed integer.
                                    s += ",P:" + proportion;
                                    break;
                            }
                            break;
                        }
                    case Param.Level:
                        // A level outside 0..254, such as 255 or -1, omits the "L:" field entirely
                        // instead of clamping.
                        if (level >= 0 && level <= 254)
                            s += ",L:" + level;
                        break;
                    case Param.Fade:
                        s += ",F:" + fade;
                        break;
                    case Param.Force:
                        // Force is a bit set: bit 0 sends "O:1" and bit 1 sends "CI:1", so 3 sends
                        // both and 0 sends neither.
                        if ((force & 1) == 1)
                            s += ",O:1";
                        if ((force & 2) == 2)
                            s += ",CI:1"; //convert intensity
                        break;
                    case Param.Address:
                        // The address is appended after "@" with no key. A null address
                        // concatenates as empty, leaving ",@".
                        s += ",@" + address;
                        break;
                };
            }
            return s;
        }

        /// <summary>
        /// One entry per supported command. Each entry's Param order fixes the field order in
        /// ToAscii, and its ReplyFactory fixes the parser type. An entry with no parameters, such
        /// as QueryGroups, sends only "V:2,C:165,A:1".
        /// </summary>
        private static ObdaLioCommandFactory[] ObdaLioCommands = {
                new ObdaLioCommandFactory( ObdaLioCommandIndex.RecallSceneGroup,        "Recall Scene (Group)",                   new ReplyFactory(ObdaLioReplyParser.ObdaLioReplyParserFactory), Param.KonstantLight, Param.Group, Param.Block, Param.Scene, Param.Fade ),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.RecallSceneDevice,       "Recall Scene (Device)",                  new ReplyFactory(ObdaLioReplyParser.ObdaLioReplyParserFactory), Param.Block, Param.Scene, Param.Fade,Param.Address),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.DirectLevelGroup,        "Direct Level (Group)",                   new ReplyFactory(ObdaLioReplyParser.ObdaLioReplyParserFactory), Param.Group, Param.KonstantLight, Param.Proportion, Param.Level, Param.Fade ),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.DirectLevelDevice,       "Direct Level (Device)",                  new ReplyFactory(ObdaLioReplyParser.ObdaLioReplyParserFactory), Param.KonstantLight, Param.Proportion, Param.Level, Param.Fade, Param.Address ),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.DirectProportionGroup,   "Direct Proportion (Group)",              new ReplyFactory(ObdaLioReplyParser.ObdaLioReplyParserFactory), Param.Proportion, Param.Group, Param.Block, Param.Scene, Param.Fade),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.DirectProportionDevice,  "Direct Proportion (Device)",             new ReplyFactory(ObdaLioReplyParser.ObdaLioReplyParserFactory), Param.Proportion, Param.Fade, Param.Address),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.ModifyProportionGroup,   "Modify Proportion (Group)",              new ReplyFactory(ObdaLioReplyParser.ObdaLioReplyParserFactory), Param.Proportion, Param.Group, Param.Fade),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.ModifyProportionDevice,  "Modify Proportion (Device)",             new ReplyFactory(ObdaLioReplyParser.ObdaLioReplyParserFactory), Param.Proportion, Param.Fade, Param.Address ),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.QueryLampRunningHours,   "Query Lamp Running Hours",               new ReplyFactory(UintReplyParser.UintReplyParserFactory), Param.Address ),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.QueryDeviceType,         "Query Device Type",                      new ReplyFactory(UintReplyParser.UintReplyParserFactory), Param.Address ),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.QueryDescriptionGroup,   "Query Description Group",               new ReplyFactory(ObdaLioReplyParser.ObdaLioReplyParserFactory), Param.Group ),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.QueryDescriptionDevice,  "Query Description Device",              new ReplyFactory(ObdaLioReplyParser.ObdaLioReplyParserFactory), Param.Address ),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.QueryWorkgroupName,      "Query Workgroup Name",                   new ReplyFactory(ObdaLioReplyParser.ObdaLioReplyParserFactory) ),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.QueryWorkgroupMembership,"Query Workgroup Membership",             new ReplyFactory(ObdaLioReplyParser.ObdaLioReplyParserFactory)),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.QueryDeviceState,        "Query Device State",                     new ReplyFactory(DeviceStateReplyParser.DeviceStateReplyParserFactory), Param.Address ),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.QueryLoadLevel,          "Query Load Level",                       new ReplyFactory(LoadLevelReplyParser.LoadLevelReplyParserFactory), Param.Address ),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.QueryPowerConsumption,   "Query Power Consumption",                new ReplyFactory(PowerConsumptionParser.PowerConsumptionParserFactory), Param.Address ),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.QueryGroupPowerConsumption,   "Query Group Power Consumption",      new ReplyFactory(PowerConsumptionParser.PowerConsumptionParserFactory), Param.Group ),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.QueryGroup,              "Query Group",                            new ReplyFactory(GroupReplyParser.GroupReplyParserFactory), Param.Group, Param.DeviceCategory ),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.QueryGroups,             "Query Groups",                           new ReplyFactory(GroupsReplyParser.GroupsReplyParserFactory)),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.QuerySceneNames,         "Query Scene Names",                      new ReplyFactory(SceneNamesReplyParser.SceneNamesReplyParserFactory)),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.QuerySceneInfo,          "Query Scene Info",                       new ReplyFactory(SceneInfoReplyParser.SceneInfoReplyParserFactory), Param.Address),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.QueryColourSceneInfo,    "Query Colour Scene Info",                new ReplyFactory(ColourSceneInfoReplyParser.ColourSceneInfoReplyParserFactory), Param.Address),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.EmergencyFunctionTestGroup,  "Emergency Function Test Group",      new ReplyFactory(ObdaLioReplyParser.ObdaLioReplyParserFactory), Param.Group ),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.EmergencyFunctionTestDevice, "Emergency Function Test Device",     new ReplyFactory(ObdaLioReplyParser.ObdaLioReplyParserFactory), Param.Address ),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.EmergencyDurationTestGroup,  "Emergency Duration Test Group",      new ReplyFactory(ObdaLioReplyParser.ObdaLioReplyParserFactory), Param.Group ),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.EmergencyDurationTestDevice, "Emergency Duration Test Device",     new ReplyFactory(ObdaLioReplyParser.ObdaLioReplyParserFactory), Param.Address ),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.QueryEmergencyFunctionTestTime,    "Query Emergency Function Test Time",      new ReplyFactory(TimeReplyParser.TimeReplyParserFactory), Param.Address ),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.QueryEmergencyFunctionTestState,   "Query Emergency Function Test State",     new ReplyFactory(UintReplyParser.UintReplyParserFactory), Param.Address ),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.QueryEmergencyDurationTestTime,    "Query Emergency Duration Test Time",      new ReplyFactory(TimeReplyParser.TimeReplyParserFactory), Param.Address ),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.QueryEmergencyDurationTestState,   "Query Emergency Duration Test State",     new ReplyFactory(UintReplyParser.UintReplyParserFactory), Param.Address ),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.QueryEmergencyBatteryCharge,   "Query Emergency Battery Charge",      new ReplyFactory(UintReplyParser.UintReplyParserFactory), Param.Address ),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.QueryEmergencyBatteryTime,   "Query Emergency Battery Time",      new ReplyFactory(TimeReplyParser.TimeReplyParserFactory), Param.Address ),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.QueryEmergencyTotalLampTime,   "Query Emergency Total Lamp Time",      new ReplyFactory(TimeReplyParser.TimeReplyParserFactory), Param.Address ),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.QueryTime,               "Query Time",                             new ReplyFactory(TimeReplyParser.TimeReplyParserFactory)),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.StoreAsSceneDevice,          "Store As Scene (Device)",                  new ReplyFactory(ObdaLioReplyParser.ObdaLioReplyParserFactory), Param.KonstantLight, Param.Proportion,Param.Level,Param.Fade,Param.Address, Param.Block, Param.Scene, Param.Force),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.StoreAsSceneGroup,           "Store As Scene (Group)",                   new ReplyFactory(ObdaLioReplyParser.ObdaLioReplyParserFactory), Param.Group, Param.Force, Param.Block, Param.Scene),
                new ObdaLioCommandFactory( ObdaLioCommandIndex.ResetLampBurnHours,          "Reset Lamp Burn Hours",                   new ReplyFactory(ObdaLioReplyParser.ObdaLioReplyParserFactory), Param.Address )


        };

    }
}
