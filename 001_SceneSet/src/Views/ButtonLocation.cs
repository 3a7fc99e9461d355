namespace SceneSet
{
    /// <summary>
    /// A button of a ButtonLayout and the grid columns (Left to Right) and rows (Top to Bottom) it takes.
    /// </summary>
    public class ButtonLocation
    {
        public AppButton.ButtonType Type;
        public int Left;
        public int Right;
        public int Top;
        public int Bottom;
    }
}
