using System.Collections.Generic;

namespace SceneSet
{
    /// <summary>
    /// A choice of buttons for a page: their places in the button grid and its height.
    /// </summary>
    public class ButtonLayout
    {
        public double Height;
        public List<ButtonLocation> Buttons;
    }
}
