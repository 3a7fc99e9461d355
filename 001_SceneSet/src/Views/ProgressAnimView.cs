/*
 * Holds state and one event and draws nothing: bindable StartSeconds (default 1), EndSeconds
 * (default 10) and Trigger (default Hide), plus a plain ProgressEvent field. ProgressAnimTick
 * stores the latest Start or End event in that field and, if asked, raises ProgressAnimEvent,
 * whose handlers read the field from the sender.
 */
using System;
using Xamarin.Forms;

namespace SceneSet
{
    public class ProgressAnimView : View
    {
        #region BindableProperties
        /// <summary>
        /// The defaults are cast to uint because a bindable property's default must match its
        /// declared type.
        /// </summary>
        public static readonly BindableProperty StartSecondsProperty = BindableProperty.Create(nameof(StartSeconds), typeof(uint), typeof(ProgressAnimView), (uint)1);
        public static readonly BindableProperty EndSecondsProperty = BindableProperty.Create(nameof(EndSeconds), typeof(uint), typeof(ProgressAnimView), (uint)10);
        public static readonly BindableProperty TriggerProperty = BindableProperty.Create(nameof(Trigger), typeof(ProgressAnimTrigger), typeof(ProgressAnimView), ProgressAnimTrigger.Hide);
        #endregion
        public uint StartSeconds {
            get => (uint)GetValue(StartSecondsProperty);
            set => SetValue(StartSecondsProperty, value);
        }
        public uint EndSeconds {
            get => (uint)GetValue(EndSecondsProperty);
            set => SetValue(EndSecondsProperty, value);
        }
        public enum ProgressAnimEvType { Start, End }
        /// <summary>
        /// A plain field, not bindable: bindings see no change to it, only ProgressAnimEvent
        /// reports one.
        /// </summary>
        public ProgressAnimEvType ProgressEvent;

        public ProgressAnimTrigger Trigger
        {
            get { return (ProgressAnimTrigger)GetValue(TriggerProperty); }
            set { SetValue(TriggerProperty, value); }
        }
        public enum ProgressAnimTrigger { Start, Reset, Show, Hide }

        public event EventHandler<EventArgs> ProgressAnimEvent;
        /// <summary>
        /// The field is set before the event is raised, so handlers see the new value. With notify
        /// false the value changes silently. The EventArgs carry no data.
        /// </summary>
        public void ProgressAnimTick(ProgressAnimEvType progressEvent, bool notify)
        {
            ProgressEvent = progressEvent;
            if (notify) { ProgressAnimEvent?.Invoke(this, new EventArgs()); }
        }
    }
}
