/*
 * Touch phases for radio buttons: press down as 0, release as 1.
 */
namespace SceneSet.Events
{
    public enum RadioButtonEvents
    {
        TouchDown = 0,
        TouchUp = 1
    }
}
