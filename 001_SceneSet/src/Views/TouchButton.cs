using System;
using Xamarin.Forms;

using SceneSet.Events;

namespace SceneSet
{
    /// <summary>
    /// Button that reports touch down, up and cancel; the TouchButtonRenderer feeds it the touches.
    /// </summary>
    public class TouchButton : Button
    {
        public event EventHandler<TouchButtonEventArgs> NewTouchButtonEvent;

        public void SetTouchButtonEvent(TouchButtonEvents touchEvent, bool notify)
        {
            if (notify) { NewTouchButtonEvent?.Invoke(this, new TouchButtonEventArgs(touchEvent)); }
        }
    }
}
