using Xamarin.Forms;

namespace SceneSet
{
    /// <summary>
    /// Rounded bar showing the progress of an upload or download.
    /// </summary>
    public class ProgressBarView : RoundedBoxView
    {
        #region BindableProperties
        public static readonly BindableProperty ProgressProperty = BindableProperty.Create(nameof(Progress), typeof(double), typeof(ProgressBarView), 0.0);
        #endregion

        /// <summary>
        /// Progress in percent, 0 - 100.
        /// </summary>
        public double Progress
        {
            get { return (double)GetValue(ProgressProperty); }
            set { SetValue(ProgressProperty, value); }
        }
    }
}
