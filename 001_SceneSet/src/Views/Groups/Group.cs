using System;
using System.Collections.Generic;

namespace SceneSet
{
    /// <summary>
    /// Saved settings for one group: addressing, scene mapping, buttons, colors and orbit control.
    /// </summary>
    public class Group
    {
        // The creation date/time ticks of this group
        public long ID;

        // The Elvotra Group Number
        public int GroupNumber;

        // The Elvotra Friendly Group Name
        public string FriendlyGroupName;

		// Scene Block Numbers
		public int BlockNumber1 = 1, BlockNumber2 = 1, BlockNumber3 = 1, BlockNumber4 = 1, BlockNumberOff = 1;

        // Scene Numbers
        public int SceneNumber1 = 1, SceneNumber2 = 2, SceneNumber3 = 3, SceneNumber4 = 4, SceneNumberOff = 15;

		// Scene Names
		public string Scene1Name, Scene2Name, Scene3Name, Scene4Name, SceneOffName;

        // Flags
        public bool MaintainConstLight, MaintainConstLight1, MaintainConstLight2, MaintainConstLight3, MaintainConstLight4, MaintainConstLightOffBtn;

        // Our Buttons
        public List<AppButton> Buttons;

        // Orbit colors
        public AppColor StartColor;
        public AppColor MidColor;
        public AppColor EndColor;

        // Color temperatures
        public uint LowestMired = 150;
        public uint HighestMired = 350;

        // Orbit control
        public GroupPage.OrbitControlType ControlType;

        // Image fullscreen
        public bool ImageFullScr;

        public Group()
        {
            // Ticks at creation. Two groups created within the same tick get the same ID.
            ID = DateTime.Now.Ticks;
        }
    }
}
