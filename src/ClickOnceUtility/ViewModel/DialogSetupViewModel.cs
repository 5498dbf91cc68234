using System.Collections.Generic;
using ClickOnceUtility.UiHelper;

namespace ClickOnceUtility.ViewModel
{
    /// <summary>
    /// What the setup dialog shows: its texts, what is set up from where, the progress and the buttons.
    /// </summary>
    public class DialogSetupViewModel : IDialogViewModel
    {
        public DialogSetupViewModel(string title, string header, string text, IEnumerable<ICommandViewModel> commands,
            NameFromViewModel nameFrom, ProgressViewModel progress)
        {
            Title = title;
            Header = header;
            Text = text;
            Commands = commands;
            NameFrom = nameFrom;
            Progress = progress;
        }

        public string Title { get; }
        public string Header { get; }
        public string Text { get; }
        public IEnumerable<ICommandViewModel> Commands { get; }
        public NameFromViewModel NameFrom { get; }
        public ProgressViewModel Progress { get; }
    }
}
