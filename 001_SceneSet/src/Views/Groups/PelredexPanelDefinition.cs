/*
 * Plain data holders for a panel: a GTIN array, a list of buttons pairing an Id with an
 * AppButton.ButtonType, and an orbit control type. The empty constructor leaves GTIN and Buttons
 * null.
 */
using System;
using System.Collections.Generic;

namespace SceneSet
{
    public class PelredexPanelDefinition
    {
        public UInt64[] GTIN;
        public List<PelredexPanelButton> Buttons;
        public GroupPage.OrbitControlType ControlType;

        public PelredexPanelDefinition()
        {
        }
    }

    public class PelredexPanelButton
    {
        public uint Id;
        public AppButton.ButtonType ButtonType;

        public PelredexPanelButton(uint id, AppButton.ButtonType buttonType)
        {
            Id = id;
            ButtonType = buttonType;
        }
    }
}
