namespace SceneSet
{
    /// <summary>
    /// The radio button of the edit control page; the control itself is RadioButton.
    /// </summary>
    public class RadioButtonView : RadioButton
    {
    }
}
