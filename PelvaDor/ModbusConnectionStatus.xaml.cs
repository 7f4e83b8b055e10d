using System.Windows.Controls;

namespace PelvaDor
{
    /// <summary>
    /// Shows the port and the open state of the configuration's Modbus connection, taken from the
    /// configuration in DataContext.
    /// </summary>
    public partial class ModbusConnectionStatus : UserControl
    {
        public ModbusConnectionStatus()
        {
            InitializeComponent();
        }
    }
}
