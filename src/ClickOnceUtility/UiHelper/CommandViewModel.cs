using System;
using System.Windows.Input;

namespace ClickOnceUtility.UiHelper
{
    /// <summary>
    /// A button of a dialog: its text and a command that runs the action and then closes the
    /// window, when one is given.
    /// </summary>
    public class CommandViewModel : ICommandViewModel
    {
        public CommandViewModel(string text, Action action, IWindow window)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));

            Text = text;
            Command = new ActionCommand(() =>
            {
                action();
                window?.Close();
            });
        }

        public string Text { get; set; }

        public ICommand Command { get; }

        private class ActionCommand : ICommand
        {
            private readonly Action _execute;

            public ActionCommand(Action execute)
            {
                _execute = execute;
            }

            // The command can always run, so the event is never raised.
            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object parameter) => true;

            public void Execute(object parameter) => _execute();
        }
    }
}
