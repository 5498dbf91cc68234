using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ClickOnceUtility.ViewModel
{
    /// <summary>
    /// The progress of a dialog: a text and a value from 0 to 100, each change raised to the view.
    /// </summary>
    public class ProgressViewModel : INotifyPropertyChanged
    {
        private string _text;
        private double _value;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Text
        {
            get => _text;
            set
            {
                _text = value;
                OnPropertyChanged();
            }
        }

        public double Value
        {
            get => _value;
            set
            {
                _value = value;
                OnPropertyChanged();
            }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
