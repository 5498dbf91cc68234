/*
 * Declares the contracts a dialog view model exposes (a title and command buttons) and the window
 * operations it drives: setting the result and closing.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace ClickOnceUtility.UiHelper
{
    public interface IDialogViewModel
    {
        string Title { get; }

        IEnumerable<ICommandViewModel> Commands { get; }
    }

    public interface ICommandViewModel
    {
        string Text { get; set; }
        ICommand Command { get; }
    }

    public interface IWindow
    {
        bool? DialogResult { get; set; }
        void Close();
    }
}
