using System;
using System.Windows;
using FieldTalk;

namespace SolroVik
{
    /// <summary>
    /// A ModbusConnection is a broader class meant to support
    /// multiple types of modbus connection.
    /// 
    /// At this point, FieldTalk is used for Modbus RTU over serial.
    /// </summary>
    public class ModbusConnection : DependencyObject
    {
        /// <summary>
        /// Null default and no change callback; Open and Close assume the value has been set first.
        /// </summary>
        public static readonly DependencyProperty SerialPortProperty =
               DependencyProperty.Register(
               "SerialPort", typeof(string), typeof(ModbusConnection),
               new UIPropertyMetadata(null));

        public string SerialPort
        {
            get { return (string)GetValue(SerialPortProperty); }
            set { SetValue(SerialPortProperty, value); }
        }

        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register(
            "IsOpen", typeof(bool), typeof(ModbusConnection),
            new UIPropertyMetadata(false));

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        protected MbusRtuMasterProtocol connection = new MbusRtuMasterProtocol();


        public ModbusConnection()
        {
        }

        #region connection
        public bool Open()
        {
            // The comparison is case-insensitive, so "LOOPBACK" and "Loopback" also skip opening
            // the port; a null SerialPort throws NullReferenceException here and in every read and
            // write.
            if (this.SerialPort.ToLower() != "loopback") {
                // The "\\.\" prefix forms a Win32 device path for the port name; 8 data bits, 1
                // stop bit and parity 0 are fixed.
                int error = this.connection.openProtocol(@"\\.\" + this.SerialPort, 9600, 8, 1, 0);
                if (error != 0) {
                    throw new InvalidOperationException("Error code: " + error);
                }
            }
            // Reached only when the protocol opened or loopback was chosen, since a nonzero error
            // code throws above.
            this.IsOpen = true;
            return true;
        }

        public bool Close()
        {
            if (this.SerialPort.ToLower() != "loopback") {
                // IsOpen stays unchanged if the protocol was not open, so the flag can stay true
                // after a failed or external close.
                if (this.connection.isOpen()) {
                    this.connection.closeProtocol();
                    this.IsOpen = false;
                }
            } else {
                this.IsOpen = false;
            }
            return true;
        }
        #endregion

        #region ReadRegister(s)
        public bool ReadRegister(int index, out short result)
        {
            // return true if the data is good
            result = 0; 
            // When the port is closed the result stays 0; in loopback mode the call still reports
            // success, so callers must not treat true as a real reading.
            if (this.connection.isOpen()) {
                int error = 0;
                // Index splits as a decimal prefix and remainder, e.g. 400017 gives type 4 and
                // register 17, and 300005 gives type 3 and register 5; a negative index gives
                // neither type and fails.
                int holdtype = index / 100000;      // "holding type" determined by the value in the hundred-thousands place
                int register = index % 100000;      // The modbus address/register is the remainder
                short[] readBuffer = new short[1];
                if (holdtype == 4) {
                    // Holding type 4 (or 400000) indicates holding registers
                    error = this.connection.readMultipleRegisters(/*slave*/255, /*start*/register, readBuffer);
                } else if (holdtype == 3) {
                    // Holding type 3 indicates input registers
                    error = this.connection.readInputRegisters(/*slave*/255, /*start*/ register, readBuffer);
                } else {
                    // don't know how, or unable, to read other item types.
                    error = 1;
                }
                if (error == 0) {
                    result = readBuffer[0];
                    return true;
                }
            } else if (this.SerialPort.ToLower() == "loopback") {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The length of result sets how many values are requested; the array is filled in place.
        /// </summary>
        public bool ReadRegisters(int index, ref int[] result)
        {
            if (this.connection.isOpen()) {
                int error = 0;
                int holdtype = index / 100000;      // "holding type" determined by the value in the hundred-thousands place
                int register = index % 100000;      // The modbus address/register is the remainder
                if (holdtype == 4) {
                    // Holding type 4 (or 400000) indicates holding registers
                    error = this.connection.readMultipleLongInts(/*slave*/255, /*start*/register, result);
                } else if (holdtype == 3) {
                    // Holding type 3 indicates input registers
                    error = this.connection.readInputRegisters(/*slave*/255, /*start*/ register, result);
                } else {
                    // don't know how, or unable, to read other item types.
                    error = 1;
                }
                if (error == 0) {
                    return true;
                }
            } else if (this.SerialPort.ToLower() == "loopback") {
                return true;
            }
            return false;
        }
        #endregion

        #region WriteRegister(s)
        public bool WriteRegister(int index, short value)
        {
            if (this.connection.isOpen()) {
                int error = 0;
                int register = index % 100000;      // The modbus address/register is the remainder
                error = this.connection.writeSingleRegister(/*slave*/255, /*start*/register, value);
                if (error == 0) {
                    return true;
                }
            } else if (this.SerialPort.ToLower() == "loopback") {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Routes through WriteRegisters, so this overload only accepts 4xxxxx indexes.
        /// </summary>
        public bool WriteRegister(int index, int value)
        {
            if (this.connection.isOpen()) {
                var values = new[] { value };
                return WriteRegisters(index, values);
            }
            return this.SerialPort.ToLower() == "loopback";
        }

        public bool WriteRegisters(int index, int[] values)
        {
            if (this.connection.isOpen()) {
                int error = 0;
                int holdtype = index / 100000;      // "holding type" determined by the value in the hundred-thousands place
                int register = index % 100000;      // The modbus address/register is the remainder
                // Only holding registers are writable; input registers (3xxxxx) are read-only in
                // Modbus, so they fall to the error branch.
                if (holdtype == 4) {
                    // Holding type 4 (or 400000) indicates holding registers
                    error = this.connection.writeMultipleLongInts(/*slave*/255, /*start*/register, values);
                } else {
                    // don't know how, or unable, to write other item types.
                    error = 1;
                }
                if (error == 0) {
                    return true;
                }
            } else if (this.SerialPort.ToLower() == "loopback") {
                return true;
            }
            return false;
        }
        #endregion
    }
}
