/*
 * Lets the user pick one of the machine's serial port names, hands it to the ModbusConnection set
 * as the window's DataContext, and opens that connection. The Choose button and a double-click
 * share the same path: the port is opened first, DialogResult takes the result of Open, and only
 * then is the chosen name kept in SerialPort. Any exception, including a missing connection
 * object, is shown in a message box and the dialog stays open.
 */
using SolroVik;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelvaDor
{
    /// <summary>
    /// Interaction logic for ChooseSerialPortDialog.xaml
    /// </summary>
    public partial class ChooseSerialPortDialog : Window
    {
        public string SerialPort;

        public ChooseSerialPortDialog()
        {
            InitializeComponent();
            // The list holds plain port name strings, so SelectedItem.ToString() below yields the
            // name itself.
            SerialPortList.ItemsSource = System.IO.Ports.SerialPort.GetPortNames();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (this.SerialPortList.SelectedIndex == -1)
                return;
            try
            {
                this.DialogResult = this.openModbusPort();
                this.SerialPort = this.SerialPortList.SelectedItem.ToString();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error Opening " + this.SerialPortList.SelectedItem.ToString());
            }
        }

        private void SerialPortList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (SerialPortList.SelectedIndex != -1)
            {
                try
                {
                    this.DialogResult = this.openModbusPort();
                    this.SerialPort = this.SerialPortList.SelectedItem.ToString();
                }
                catch (Exception ex)
                {
					MessageBox.Show(ex.Message, "Error Opening " + this.SerialPortList.SelectedItem.ToString());
				}
            }
        }

        private bool openModbusPort()
        {
            ModbusConnection mc = this.DataContext as ModbusConnection;
            if (mc == null)
                throw new InvalidOperationException("Internal Error: no Modbus Connection Object");
            mc.SerialPort = this.SerialPortList.SelectedItem.ToString();
            return mc.Open();
        }

        /// <summary>
        /// Opens the connection in loopback mode with no physical port; the dialog's SerialPort
        /// field is not set on this path.
        /// </summary>
        private void Loopback_Click(object sender, RoutedEventArgs e)
        {
            ModbusConnection mc = this.DataContext as ModbusConnection;
            if (mc!=null)
            {
                mc.SerialPort = "loopback";
                this.DialogResult = mc.Open();
            }
        }
    }
}
