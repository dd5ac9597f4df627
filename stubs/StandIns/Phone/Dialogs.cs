// Stand-in for the phone's alert and action sheet windows: each stays open until the phone user answers it.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Phone
{
    public static class Dialogs
    {
        internal sealed class Dialog
        {
            public string Title, Message, Cancel;
            public List<string> Buttons;
            public TaskCompletionSource<string> Answer;
        }

        internal static readonly List<Dialog> Shown = new List<Dialog>();

        public static Task<string> Open(string title, string message, string cancel, string destruction, params string[] buttons)
        {
            var dialog = new Dialog
            {
                Title = title, Message = message, Cancel = cancel,
                Buttons = buttons.Prepend(destruction).Append(cancel).Where(b => b != null).ToList(),
                Answer = new TaskCompletionSource<string>()
            };
            lock (Shown) Shown.Add(dialog);
            return dialog.Answer.Task;
        }
    }
}
