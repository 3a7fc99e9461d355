/*
 * Event data telling handlers whether a swatch was tapped, fixed at construction.
 */
using System;

namespace SceneSet.Events
{
    public class OrbitEventArgs : EventArgs
    {
        public OrbitEventArgs(bool swatchTapped)
        {
            SwatchTapped = swatchTapped;
        }

        public bool SwatchTapped { get; private set; }
    }
}
