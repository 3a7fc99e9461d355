// Stand-in for Acr.UserDialogs: prompts and loading dialogs, answered by whoever drives the phone.
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Acr.UserDialogs
{
    public enum InputType
    {
        Default,
        Number,
        Password,
        NumericPassword
    }

    public class PromptConfig
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public string CancelText { get; set; } = "Cancel";
        public bool IsCancellable { get; set; }
        public InputType InputType { get; set; }
    }

    public class PromptResult
    {
        public PromptResult(bool ok, string text)
        {
            Ok = ok;
            Text = text;
        }

        public bool Ok { get; }
        public string Text { get; }
    }

    public interface IProgressDialog
    {
        void Hide();
    }

    public interface IUserDialogs
    {
        Task<PromptResult> PromptAsync(PromptConfig config);
        IProgressDialog Loading(string title, Action onCancel, string cancelText, bool show);
        void HideLoading();
    }

    public static class UserDialogs
    {
        static readonly IUserDialogs instance = new UserDialogsImpl();

        public static IUserDialogs Instance => instance;
    }

    public class UserDialogsImpl : IUserDialogs
    {
        IProgressDialog loading;

        // The driver types the text and accepts it; the cancel text or null cancels.
        public async Task<PromptResult> PromptAsync(PromptConfig config)
        {
            // InputType is not passed on, so a password or number prompt behaves as plain text,
            // unlike the plugin, which masks or restricts the input.
            var dialog = new HostDialog { Kind = "prompt", Title = config.Title, TakesText = true, InitialValue = config.Text };
            if (config.IsCancellable)
            {
                dialog.Choices.Add(config.CancelText);
                dialog.Cancel = config.CancelText;
            }
            var text = await Host.Show(dialog);
            if (text == null || (config.IsCancellable && text == config.CancelText))
                return new PromptResult(false, config.Text);
            return new PromptResult(true, text);
        }

        public IProgressDialog Loading(string title, Action onCancel, string cancelText, bool show)
        {
            var progress = new ProgressDialog(title, onCancel, cancelText);
            if (show)
                progress.Show();
            loading = progress;
            return progress;
        }

        // Closes the last loading dialog (the app never calls ShowLoading, whose dialog this closes in the plugin).
        public void HideLoading()
        {
            loading?.Hide();
            loading = null;
        }
    }

    // Open while shown; answering it is pressing its cancel button.
    public class ProgressDialog : IProgressDialog
    {
        readonly HostDialog dialog;
        readonly Action onCancel;
        bool hidden;

        public ProgressDialog(string title, Action onCancel, string cancelText)
        {
            this.onCancel = onCancel;
            dialog = new HostDialog { Kind = "loading", Title = title, Choices = { cancelText }, Cancel = cancelText };
        }

        public async void Show()
        {
            await Host.Show(dialog);
            if (!hidden)
                Host.Post(onCancel);
        }

        public void Hide()
        {
            hidden = true;
            dialog.Answer(null);
        }
    }
}
