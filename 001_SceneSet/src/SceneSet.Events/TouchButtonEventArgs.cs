/*
 * Event data carrying the touch phase a touch button raised, set once by its constructor.
 */
using System;

namespace SceneSet.Events
{
    public class TouchButtonEventArgs : EventArgs
    {
        public TouchButtonEventArgs(TouchButtonEvents touchEv)
        {
            TouchEvent = touchEv;
        }

        public TouchButtonEvents TouchEvent { get; private set; } = TouchButtonEvents.TouchDown;
    }
}
