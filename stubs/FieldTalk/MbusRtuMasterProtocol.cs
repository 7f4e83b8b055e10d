// Stand-in for the FieldTalk Modbus master library's MbusRtuMasterProtocol, which no package
// registry serves. It holds only the members that SolroVik's ModbusConnection calls, and does the
// real work: Modbus RTU over a serial port with functions 03, 04, 06 and 16 and CRC-16 framing.
// Register references are 1-based (reference 1 is protocol address 0), and every 32-bit value
// takes two registers, high word first. Each call returns 0 on success and a non-zero code on
// failure.
using System;
using System.IO;
using System.IO.Ports;

namespace FieldTalk
{
    public class MbusRtuMasterProtocol
    {
        private const int IllegalArgument = 1;
        private const int PortNotOpen = 2;
        private const int OpenFailed = 3;
        private const int ReplyTimeout = 4;
        private const int ChecksumError = 5;
        private const int InvalidReply = 6;
        /// <summary>
        /// An exception reply from the slave gives this plus its exception code.
        /// </summary>
        private const int ExceptionReply = 0x100;

        private const int ReplyTimeoutMilliseconds = 1000;

        private SerialPort port;

        public int openProtocol(string portName, int baudRate, int dataBits, int stopBits, int parity)
        {
            closeProtocol();
            // "\\.\COM12" is the Win32 device path of COM12; the serial port class takes the name.
            if (portName.StartsWith(@"\\.\"))
                portName = portName.Substring(4);
            try {
                port = new SerialPort(portName, baudRate, (Parity)parity, dataBits, (StopBits)stopBits);
                port.ReadTimeout = ReplyTimeoutMilliseconds;
                port.WriteTimeout = ReplyTimeoutMilliseconds;
                port.Open();
            } catch (Exception) {
                port = null;
                return OpenFailed;
            }
            return 0;
        }

        public bool isOpen()
        {
            return port != null && port.IsOpen;
        }

        public void closeProtocol()
        {
            if (port != null) {
                port.Close();
                port = null;
            }
        }

        public int readMultipleRegisters(int slaveAddr, int startRef, short[] regArr)
        {
            return ReadShorts(0x03, slaveAddr, startRef, regArr);
        }

        public int readInputRegisters(int slaveAddr, int startRef, short[] regArr)
        {
            return ReadShorts(0x04, slaveAddr, startRef, regArr);
        }

        public int readInputRegisters(int slaveAddr, int startRef, int[] int32Arr)
        {
            return ReadInts(0x04, slaveAddr, startRef, int32Arr);
        }

        public int readMultipleLongInts(int slaveAddr, int startRef, int[] int32Arr)
        {
            return ReadInts(0x03, slaveAddr, startRef, int32Arr);
        }

        public int writeSingleRegister(int slaveAddr, int regAddr, short regVal)
        {
            if (!InRange(regAddr, 1))
                return IllegalArgument;
            byte[] request = { 0x06, Hi(regAddr - 1), Lo(regAddr - 1), Hi(regVal), Lo(regVal) };
            byte[] reply;
            int error = Transact(slaveAddr, request, request.Length, out reply);
            // The slave answers by echoing the request.
            for (int i = 0; error == 0 && i < request.Length; i++) {
                if (reply[i] != request[i])
                    error = InvalidReply;
            }
            return error;
        }

        public int writeMultipleLongInts(int slaveAddr, int startRef, int[] int32Arr)
        {
            int count = int32Arr.Length * 2;
            if (count < 1 || count > 123 || !InRange(startRef, count))
                return IllegalArgument;
            byte[] request = new byte[6 + count * 2];
            request[0] = 0x10;
            request[1] = Hi(startRef - 1);
            request[2] = Lo(startRef - 1);
            request[3] = Hi(count);
            request[4] = Lo(count);
            request[5] = (byte)(count * 2);
            for (int i = 0; i < int32Arr.Length; i++) {
                request[6 + i * 4] = (byte)(int32Arr[i] >> 24);
                request[7 + i * 4] = (byte)(int32Arr[i] >> 16);
                request[8 + i * 4] = (byte)(int32Arr[i] >> 8);
                request[9 + i * 4] = (byte)int32Arr[i];
            }
            byte[] reply;
            int error = Transact(slaveAddr, request, 5, out reply);
            // The reply repeats the starting address and the register count.
            for (int i = 1; error == 0 && i < 5; i++) {
                if (reply[i] != request[i])
                    error = InvalidReply;
            }
            return error;
        }

        private int ReadShorts(byte function, int slaveAddr, int startRef, short[] regArr)
        {
            byte[] data;
            int error = ReadRegisters(function, slaveAddr, startRef, regArr.Length, out data);
            if (error == 0) {
                for (int i = 0; i < regArr.Length; i++)
                    regArr[i] = (short)((data[i * 2] << 8) | data[i * 2 + 1]);
            }
            return error;
        }

        private int ReadInts(byte function, int slaveAddr, int startRef, int[] int32Arr)
        {
            byte[] data;
            int error = ReadRegisters(function, slaveAddr, startRef, int32Arr.Length * 2, out data);
            if (error == 0) {
                for (int i = 0; i < int32Arr.Length; i++)
                    int32Arr[i] = (data[i * 4] << 24) | (data[i * 4 + 1] << 16) | (data[i * 4 + 2] << 8) | data[i * 4 + 3];
            }
            return error;
        }

        /// <summary>
        /// Reads count registers with function 03 or 04 and hands back their bytes.
        /// </summary>
        private int ReadRegisters(byte function, int slaveAddr, int startRef, int count, out byte[] data)
        {
            data = null;
            if (count < 1 || count > 125 || !InRange(startRef, count))
                return IllegalArgument;
            byte[] request = { function, Hi(startRef - 1), Lo(startRef - 1), Hi(count), Lo(count) };
            byte[] reply;
            int error = Transact(slaveAddr, request, 2 + count * 2, out reply);
            if (error != 0)
                return error;
            if (reply[1] != count * 2)
                return InvalidReply;
            data = new byte[count * 2];
            Array.Copy(reply, 2, data, 0, data.Length);
            return 0;
        }

        /// <summary>
        /// Sends one request and reads its reply, whose protocol data unit (function code and data)
        /// is replyLength bytes long when the slave does not answer with an exception.
        /// </summary>
        private int Transact(int slaveAddr, byte[] request, int replyLength, out byte[] reply)
        {
            reply = null;
            if (!isOpen())
                return PortNotOpen;
            byte[] frame = new byte[request.Length + 3];
            frame[0] = (byte)slaveAddr;
            Array.Copy(request, 0, frame, 1, request.Length);
            AppendCrc(frame);
            try {
                port.DiscardInBuffer();
                port.Write(frame, 0, frame.Length);

                byte[] head = ReadBytes(2);
                if (head[0] != frame[0])
                    return InvalidReply;
                if (head[1] == (request[0] | 0x80)) {
                    byte[] exception = Concat(head, ReadBytes(3));
                    if (!CrcMatches(exception))
                        return ChecksumError;
                    return ExceptionReply + exception[2];
                }
                if (head[1] != request[0])
                    return InvalidReply;
                byte[] answer = Concat(head, ReadBytes(replyLength + 1));
                if (!CrcMatches(answer))
                    return ChecksumError;
                reply = new byte[replyLength];
                Array.Copy(answer, 1, reply, 0, replyLength);
                return 0;
            } catch (TimeoutException) {
                return ReplyTimeout;
            } catch (IOException) {
                return PortNotOpen;
            }
        }

        private byte[] ReadBytes(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count; )
                read += port.Read(buffer, read, count - read);
            return buffer;
        }

        private static bool InRange(int startRef, int count)
        {
            return startRef >= 1 && startRef - 1 + count <= 0x10000;
        }

        private static byte Hi(int value) { return (byte)(value >> 8); }

        private static byte Lo(int value) { return (byte)value; }

        private static byte[] Concat(byte[] first, byte[] second)
        {
            byte[] all = new byte[first.Length + second.Length];
            first.CopyTo(all, 0);
            second.CopyTo(all, first.Length);
            return all;
        }

        /// <summary>
        /// Modbus CRC-16 (polynomial 0xA001, start 0xFFFF) of all but the last two bytes.
        /// </summary>
        private static ushort Crc(byte[] frame)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < frame.Length - 2; i++) {
                crc ^= frame[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }

        /// <summary>
        /// The CRC goes in the frame's last two bytes, low byte first.
        /// </summary>
        private static void AppendCrc(byte[] frame)
        {
            ushort crc = Crc(frame);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
        }

        private static bool CrcMatches(byte[] frame)
        {
            ushort crc = Crc(frame);
            return frame[frame.Length - 2] == (byte)crc && frame[frame.Length - 1] == (byte)(crc >> 8);
        }
    }
}
