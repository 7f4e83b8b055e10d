/*
 * Holds a page that only loads its markup, and a style selector for analog ports: a port whose
 * Measurement starts with "Temp" gets TemperatureStyle, and any other AnalogPort gets NormalStyle.
 */
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Data;
using Telerik.Windows.Controls.GridView;
using static PelvaDor.Parameters.VT700Configuration;
using System;

namespace PelvaDor
{
    /// <summary>
    /// Interaction logic for IOConfigurationPage.xaml
    /// </summary>
    public partial class IOConfigurationPage : Page
    {
        public IOConfigurationPage()
        {
            InitializeComponent();
        }
    }
    public class TemperatureFieldStyleSelector : StyleSelector
    {
        public Style TemperatureStyle { get; set; }
        public Style NormalStyle { get; set; }

        public override Style SelectStyle(object item, DependencyObject container)
        {
            if (item is AnalogPort)
            {
                AnalogPort port = item as AnalogPort;
                // The string overload of StartsWith is case-sensitive, so "Temperature" matches
                // but "temp" does not.
                if (port.Measurement.StartsWith("Temp"))
                {
                    return TemperatureStyle;
                }
                else
                {
                    return NormalStyle;
                }
            }
            // Items that are not analog ports get no style from this selector.
            return null;
        }
    }
}
