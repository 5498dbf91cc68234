using System.Windows;
using ClickOnceUtility.UiHelper;

namespace ClickOnceUtility.View
{
    /// <summary>
    /// The dialog that shows the progress of a setup or download; Window already has DialogResult
    /// and Close, which IWindow asks for.
    /// </summary>
    public partial class DialogSetup : Window, IWindow
    {
        public DialogSetup()
        {
            InitializeComponent();
        }
    }
}
