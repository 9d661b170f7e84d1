using System.ComponentModel;

namespace Calleria.UI.ViewModels
{
    // The four Excel offsets (F23:F26) shown beside the panel's offset buttons.
    public class ToolpathsViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private double offset1, offset2, offset3, offset4;
        public double Offset1 { get => offset1; set { offset1 = value; OnPropertyChanged(nameof(Offset1)); } }
        public double Offset2 { get => offset2; set { offset2 = value; OnPropertyChanged(nameof(Offset2)); } }
        public double Offset3 { get => offset3; set { offset3 = value; OnPropertyChanged(nameof(Offset3)); } }
        public double Offset4 { get => offset4; set { offset4 = value; OnPropertyChanged(nameof(Offset4)); } }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
