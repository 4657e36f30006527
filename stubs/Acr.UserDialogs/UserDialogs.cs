// Stand-in for Acr.UserDialogs: each dialog is recorded in Shown and answered a moment later, on the
// synchronization context of the call (the app's main loop), the way a user taps later, with the
// button that Answer picks: by default its cancel button, or else its first one.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    public enum MaskType
    {
        Black,
        Gradient,
        Clear,
        None
    }

    /// <summary>
    /// A dialog as shown: its texts, its buttons, the button that answered it, and whether it is
    /// still showing (a loading dialog shows until it is hidden or disposed).
    /// </summary>
    public class Dialog : IDisposable
    {
        public string Title { get; internal set; }

        public string Message { get; internal set; }

        public string Cancel { get; internal set; }

        public string[] Buttons { get; internal set; }

        public string Answer { get; internal set; }

        public bool IsShowing { get; private set; } = true;

        public void Show() => IsShowing = true;

        public void Hide() => IsShowing = false;

        public void Dispose() => Hide();
    }

    public class UserDialogs
    {
        public static UserDialogs Instance { get; } = new UserDialogs();

        /// <summary>Every dialog, in the order shown.</summary>
        public ConcurrentQueue<Dialog> Shown { get; } = new ConcurrentQueue<Dialog>();

        /// <summary>Picks the button that answers a dialog; a run or a test may set it.</summary>
        public Func<Dialog, string> Answer { get; set; } = dialog => dialog.Cancel ?? dialog.Buttons[0];

        public void Alert(string message, string title = null, string okText = null) => AlertAsync(message, title, okText);

        public Task AlertAsync(string message, string title = null, string okText = null) => Ask(title, message, null, okText);

        public async Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null) =>
            await Ask(title, message, cancelText, okText) == okText;

        public Task<string> ActionSheetAsync(string title, string cancel, string destructive, CancellationToken? cancelToken = null, params string[] buttons) =>
            Ask(title, null, cancel, destructive == null ? buttons : [destructive, .. buttons]);

        public Dialog Loading(string title = null, MaskType? maskType = null) => Record(new Dialog { Title = title, Buttons = [] });

        Dialog Record(Dialog dialog)
        {
            Shown.Enqueue(dialog);
            return dialog;
        }

        Task<string> Ask(string title, string message, string cancel, params string[] buttons)
        {
            var dialog = Record(new Dialog { Title = title, Message = message, Cancel = cancel, Buttons = buttons });
            var answered = new TaskCompletionSource<string>();
            (SynchronizationContext.Current ?? new SynchronizationContext()).Post(_ =>
            {
                dialog.Answer = Answer(dialog);
                dialog.Hide();
                answered.SetResult(dialog.Answer);
            }, null);
            return answered.Task;
        }
    }
}
