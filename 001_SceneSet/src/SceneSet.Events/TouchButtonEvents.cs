/*
 * Touch phases of a touch button: down, up, or cancelled before release.
 */
namespace SceneSet.Events
{
    public enum TouchButtonEvents
    {
        TouchDown = 0,
        TouchUp = 1,
        TouchCancelled = 2
    }
}
