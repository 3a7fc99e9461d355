/*
 * A bindable model of a panel, where each property setter raises PropertyChanged for its own name.
 * FriendlyName has no field: it is worked out from SerialNumber and AppData.dict_KnownPanels,
 * falling back to Name. For that reason the Name and SerialNumber setters also raise a
 * FriendlyName change.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SceneSet.PlatformHelpers
{
    /// <summary>
    /// A Pelredex panel seen by the Bluetooth scan.
    /// </summary>
    public class ElvotraBLEDevice : INotifyPropertyChanged
    {
        string name;
        string uuid;
        ulong serialNumber;
        int rssi;
        bool paired;
        DateTime timeLastSeen;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                OnPropertyChanged();
                // Raised because FriendlyName returns Name whenever the panel has no stored name.
                OnPropertyChanged(nameof(FriendlyName));
            }
        }

        /// <summary>
        /// The Bluetooth address of the panel.
        /// </summary>
        public string UUID
        {
            get { return uuid; }
            set { uuid = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The name given to a known panel, else the advertised name.
        /// </summary>
        public string FriendlyName
        {
            get
            {
                PelredexPanelSettings panelSettings;
                // Name is returned when the dictionary is null, when it has no entry for this
                // serial number, or when the entry's PelredexName is empty. Changing the
                // dictionary alone raises no change, so bound views update only when Name or
                // SerialNumber is set again.
                if (AppData.dict_KnownPanels != null && AppData.dict_KnownPanels.TryGetValue(SerialNumber, out panelSettings)
                    && !String.IsNullOrEmpty(panelSettings.PelredexName))
                {
                    return panelSettings.PelredexName;
                }
                return Name;
            }
        }

        public ulong SerialNumber
        {
            get { return serialNumber; }
            set
            {
                serialNumber = value;
                OnPropertyChanged();
                // A new serial number can select a different known-panel entry, so FriendlyName
                // may change as well.
                OnPropertyChanged(nameof(FriendlyName));
            }
        }

        /// <summary>
        /// Signal strength of the last advertisement, 255 = not seen lately.
        /// </summary>
        public int RSSI
        {
            get { return rssi; }
            set { rssi = value; OnPropertyChanged(); }
        }

        public bool Paired
        {
            get { return paired; }
            set { paired = value; OnPropertyChanged(); }
        }

        public DateTime TimeLastSeen
        {
            get { return timeLastSeen; }
            set { timeLastSeen = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// CallerMemberName fills in the name of the calling property when a setter calls this with
        /// no argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
