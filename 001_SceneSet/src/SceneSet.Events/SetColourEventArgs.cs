/*
 * Event data carrying a SetColourView.ColourPosition, set once at construction and read-only
 * afterwards.
 */
using System;

namespace SceneSet.Events
{
    public class SetColourEventArgs : EventArgs
    {
        public SetColourEventArgs(SetColourView.ColourPosition colourPos)
        {
            ColourPos = colourPos;
        }

        public SetColourView.ColourPosition ColourPos { get; private set; }
    }
}
