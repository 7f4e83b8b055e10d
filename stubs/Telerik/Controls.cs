// Stand-in for the Telerik UI for WPF buttons that the program uses, which no package registry
// serves: each is the matching WPF control, reachable from XAML under Telerik's namespace.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]

namespace Telerik.Windows.Controls
{
    public class RadButton : Button
    {
    }

    public class RadRadioButton : RadioButton
    {
    }
}
