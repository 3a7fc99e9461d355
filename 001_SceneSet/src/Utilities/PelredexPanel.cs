using System;
using System.Text;
using System.Collections.Generic;
using Xamarin.Forms;


namespace SceneSet
{
    public class PelredexPanel
    {
        public ulong serialNumber;
        public enum pelredexGeneration : int { GenOne = 0, GenOnePointFive =1 }

        /*             General Area                   */

        public PelredexPanelSettings PanelSettings = new PelredexPanelSettings();

        /*         End of General Area                */

        /*              Panel Data Area               */

        public PelredexPanelData PanelData = new PelredexPanelData();

        /* get extension - cos it is different for GenOne / GenOnePointFive  */
        public String getPelredexGenerationUpdateFileExt()
        {
            // The suffix matches the one passed to AppData.getSTMFirmVersion for the same
            // generation. Any unlisted generation gets "", as GenOne does.
            switch (PanelSettings.stmGeneration)
            {
                case PelredexPanel.pelredexGeneration.GenOne:
                    return "";
                case PelredexPanel.pelredexGeneration.GenOnePointFive:
                    return "_GenOnePointFive";
            }
            return "";
        }
        // a firmware version at or above the generation 1.5 base version means generation 1.5
        public void setGeneration(ushort version)
        {
            if (version >= AppData.StmFirmVersion_GenOnePointFive_Base)
                PanelSettings.stmGeneration = PelredexPanel.pelredexGeneration.GenOnePointFive;
            else
                PanelSettings.stmGeneration= PelredexPanel.pelredexGeneration.GenOne;
        }
        public ushort getLatestOtaVersion()
        {
            // Latest firmware version for this panel's generation; unlisted generations get the
            // GenOne version.
            switch (PanelSettings.stmGeneration)
            {
                case PelredexPanel.pelredexGeneration.GenOne:
                    return AppData.StmFirmVersion;
                case PelredexPanel.pelredexGeneration.GenOnePointFive:
                    return AppData.StmFirmVersion_GenOnePointFive;
            }
           return AppData.StmFirmVersion;
        }
    }

    public class PelredexPanelSettings
    {
        public string UUID = "";
        public string PelredexName = "PELREDEX";
        public string AdminPassword = "1111";
        public string UserPassword = "0000";
        public int AdvertisePower = 2;    /* 2 = medium power */
        public int ConnectionPower = 9;   /* 9 = 3 dBm on pelredex */
        public int Timeout = 0;
        public string URL = "";

        public UInt64 GTIN = 0;     /*  Pelredex 6 byte custom GTIN set in the factory */
        public uint CRC = 0;
        //end header

        /* record of those things set in status byte flags on
        the Pelredex that can be affected by the app, with
        sending of a BYTE_FLAGS Bluetooth command - eg
        - locked
        - locked_by_switch
        - router mode
        - etc
        */
        public byte statusFlags = 0;

        /* When the firmware is stored on the Pelredex
         * When OTA firmware upgrade completes - it creates a firmware
         * with 16 bit (16 / 256 per byte) as opposed to 8 bit (single byte only)
         * So update to use 2 bytes for version as contained in the .bin firmware files
         * - that also have 2 bytes for version number. 
         */
        public ushort bleFirmwareVersion = 0;
        public ushort stmFirmwareVersion = 0;
        public PelredexPanel.pelredexGeneration stmGeneration = PelredexPanel.pelredexGeneration.GenOne;
        // has the real GTIN of the Pelredex panel, because this database holds a
        // custom GTIN - being the GTIN + Month + Year
        public ulong realGTIN = 0;
        public int paneldata_in_panelsetting = 6;
        public bool isFavourite = false;

        /// <summary>
        /// Copies every field of source one by one. A field added to this class must also be added
        /// here or it is lost in copies; source is never reassigned.
        /// </summary>
        public void copy(ref PelredexPanelSettings source)
        {
            UUID = source.UUID;
            PelredexName = source.PelredexName;
            AdminPassword = source.AdminPassword;
            UserPassword = source.UserPassword;
            AdvertisePower = source.AdvertisePower;
            ConnectionPower = source.ConnectionPower;
            Timeout = source.Timeout;
            GTIN = source.GTIN;
            CRC = source.CRC;
            URL = source.URL;
            statusFlags = source.statusFlags;
            bleFirmwareVersion = source.bleFirmwareVersion;
            stmFirmwareVersion = source.stmFirmwareVersion;
            stmGeneration = source.stmGeneration;
            realGTIN = source.realGTIN;
            paneldata_in_panelsetting = source.paneldata_in_panelsetting;
            isFavourite = source.isFavourite;
        }

        public Boolean IsRouterMode
        {
            get
            {
                // Only bit 0x20 of statusFlags decides router mode; other bits have no effect
                // here.
                if ((statusFlags & 0x20) == 0)
                    return false;
                return true;
            }
        }

        public string FirmareVersions
        {
            get
            {
                // Each version has the major number in the high byte and the minor in the low
                // byte. Ble 0x0103 and stm 0x020A give "1.03/2.10", since the minor is always two
                // digits.
                byte ble_major = (byte)(bleFirmwareVersion >> 8);
                byte ble_minor = (byte)(bleFirmwareVersion);
                byte stm_major = (byte)(stmFirmwareVersion >> 8);
                byte stm_minor = (byte)(stmFirmwareVersion);

                StringBuilder versionString = new StringBuilder();
                versionString.AppendFormat("{0}.{1:D2}/{2}.{3:D2}", ble_major, ble_minor, stm_major, stm_minor);


                return versionString.ToString();
            }
        }

    }

    public class PelredexPanelData
    {
        public Boolean bluetoothEnabled = true;   //bluetooth enable button state
        public Boolean controlsEnabled = true;    // controls enable button state
        public Boolean sceneStoreLocked = false;
        public uint destination = 127;
        /* Colour Settings - as set by IPAC NRF sent commands */

        public uint HighMired = 0;
        public uint LowMired = 0;
    }

    public class BulkdataJsonFormat
    {
        public int v = 1;
        public BulkdataJsonFormatGroupPage gp = new BulkdataJsonFormatGroupPage();
        public List<BulkdataJsonFormatButtons> btns = new List<BulkdataJsonFormatButtons>();

    }
    public class BulkdataJsonFormatGroupPage
    {
        public String gnm;
        public uint gno;
        public uint ogno;
        public String hm;
        public String lm;
        public UInt64 rgtin;
        public String url;
        public int pd;
    }
    public class BulkdataJsonFormatButtons
    {

        public uint gno;
        public uint sno;
        public int ml;
        public String sn;
    }
    public class AppColor
    {
        /// <summary>
        /// Four values in Color constructor order: red, green, blue, alpha.
        /// </summary>
        public double[] ColourValues = new double[4];
        public AppColor()
        {
            // default constructor
        }

        /// <summary>
        /// colourVals needs at least four elements; only the first four are copied, into this
        /// instance's own array.
        /// </summary>
        public AppColor(double[] colourVals)
        {
            this.ColourValues[0] = colourVals[0];
            this.ColourValues[1] = colourVals[1];
            this.ColourValues[2] = colourVals[2];
            this.ColourValues[3] = colourVals[3];
        }

        public Color ToFormsColor()
        {
            return new Color(ColourValues[0], ColourValues[1], ColourValues[2], ColourValues[3]);
        }

        /// <summary>
        /// Copies values into this array instead of sharing srcColor's array.
        /// </summary>
        public void CopyFrom(ref AppColor srcColor)
        {
            this.ColourValues[0] = srcColor.ColourValues[0];
            this.ColourValues[1] = srcColor.ColourValues[1];
            this.ColourValues[2] = srcColor.ColourValues[2];
            this.ColourValues[3] = srcColor.ColourValues[3];
        }
    }

    public class AppButton
    {
        public enum ButtonType { SceneRecall = 0, Off, RaiseLevel, LowerLevel, ToggleOrbits, ToggleOnOff };

        public int Id;
        public ButtonType Type;
        public int GroupNumber;
        public UInt32 Destination;
        public String SceneName;
        public uint SceneNumber;
        public UInt32 Action;
        public Boolean MaintainsConstLight;
        public int Row;
        public int RowSpan;
        public int Column;
        public int ColSpan;
        public int BlockNumber = 1;

        /// <summary>
        /// GroupNumber and SceneNumber stay 0 and BlockNumber stays 1; this constructor does not
        /// set them.
        /// </summary>
        public AppButton(int buttID, ButtonType buttType, uint destination, String buttSceneName, uint buttAction, Boolean buttConstLight, int row, int rowSpan, int column, int colSpan)
        {
            Id = buttID;
            Type = buttType;
            Destination = destination;
            SceneName = buttSceneName;
            Action = buttAction;
            MaintainsConstLight = buttConstLight;
            Row = row;
            RowSpan = rowSpan;
            Column = column;
            ColSpan = colSpan;
        }
    }

    public class bootloader_AllJson
    {
        public List<bootloader_Updates> Updates;
    }

    /* one STM32 firmware image: its version ("major.minor") and its data blocks as hex strings, in order */
    public class bootloader_Update
    {
        public string version;
        public List<string> blocks;
    }

    /* the same image under the name bootloader_AllJson uses */
    public class bootloader_Updates : bootloader_Update
    {
    }
}
