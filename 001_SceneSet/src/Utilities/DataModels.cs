/*
 * Serializable shapes for stored app data: an older form with a list of groups and plain integer
 * router numbers, and the current form with group pages, router serial numbers as bindable
 * objects, and panel settings keyed by a 64-bit number.
 */
using System;

using System.Collections.Generic;
using System.Collections.ObjectModel;

using Xamarin.Forms;
using Newtonsoft.Json;
namespace SceneSet
{
    public class AppObjectV1
    {
        public List<Group> AppObjectGroups;
        public AppSecurityV1 AppObjectSecurity;
    }
    public class AppSecurityV1
    {
        public String Password = string.Empty;
        public List<int> RouterNumbers = new List<int>();
    }
   public class AppObject
    {
        public List<GroupPage> AppObjectGroupPages;
        public AppSecurity AppObjectSecurity;
        public Dictionary<ulong, PelredexPanelSettings> AppObjectKnownPanels;
    }
    public class AppSecurity
    {
        public String Password = string.Empty;
        public ObservableCollection<SerialNumber> RouterNumbers = new ObservableCollection<SerialNumber>();

        public class SerialNumber : BindableObject
        {
            [JsonIgnore]
            public static BindableProperty SerNumProperty =
                BindableProperty.Create("SerNum", typeof(int), typeof(SerialNumber), 0);
            public int SerNum
            {
                get
                {
                    // The value is stored XORed with a fixed constant and XORed again on read, so
                    // SerNum returns what was set while the bindable property holds a different
                    // number.
                    return (int)GetValue(SerNumProperty) ^ 8296413;
                }
                set
                {
                    SetValue(SerNumProperty, ((int)value ^ 8296413));

                }
            }
        }
    }
}
