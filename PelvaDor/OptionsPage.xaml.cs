using System.Windows.Controls;

namespace PelvaDor
{
    /// <summary>
    /// Interaction logic for OptionsPage.xaml
    /// </summary>
    public partial class OptionsPage : Page
    {
        public OptionsPage()
        {
            InitializeComponent();

            // Each density limit is checked against the other's last accepted value.
            MinMaxValidator min = (MinMaxValidator)Resources["DensityMinValidator"];
            MinMaxValidator max = (MinMaxValidator)Resources["DensityMaxValidator"];
            min.OtherValidator = max;
            max.OtherValidator = min;
        }
    }
}
