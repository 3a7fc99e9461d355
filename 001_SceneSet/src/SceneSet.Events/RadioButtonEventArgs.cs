/*
 * Event data carrying the RadioButtonEvents value that occurred, set once at construction and
 * read-only afterwards.
 */
using System;
using static SceneSet.RadioButton;

namespace SceneSet.Events
{
    public class RadioButtonEventArgs : EventArgs
    {
        public RadioButtonEventArgs(RadioButtonEvents touchEv)
        {
            TouchEvent = touchEv;
        }

        public RadioButtonEvents TouchEvent { get; private set; }
    }
}
