// Stand-in for the NModbus4 serial master, which NuGet does not serve here. Written from the
// calls that Common.com485.ModbusReader makes: a real Modbus RTU master on a SerialPort
// (request frames with CRC-16, the reply read within ReadTimeout and checked for CRC, slave
// and function; an exception reply or a timeout throws).
using System;
using System.IO;
using System.IO.Ports;
using Modbus.IO;

namespace Modbus.IO
{
    public class ModbusTransport
    {
        private readonly SerialPort m_port;

        public ModbusTransport(SerialPort port)
        {
            m_port = port;
        }

        /// <summary>Milliseconds to wait for a reply.</summary>
        public int ReadTimeout
        {
            get { return m_port.ReadTimeout; }
            set { m_port.ReadTimeout = value; }
        }

        /// <summary>
        /// Sends one request (slave, function, data, CRC) and returns the reply's data, after its
        /// slave, function and CRC are checked.
        /// </summary>
        public byte[] Request(byte slave, byte function, byte[] data)
        {
            // The request is sent once. NModbus4 retries a failed request up to Transport.Retries
            // times, 3 by default, and this stub has no Retries.
            byte[] frame = new byte[data.Length + 4];
            frame[0] = slave;
            frame[1] = function;
            Buffer.BlockCopy(data, 0, frame, 2, data.Length);
            AppendCrc(frame);
            m_port.DiscardInBuffer();
            m_port.Write(frame, 0, frame.Length);

            byte[] head = ReadExactly(3);
            int rest;
            if ((head[1] & 0x80) != 0)
            {
                rest = 2;
            }
            else if (function == 3 || function == 4)
            {
                rest = head[2] + 2;
            }
            else
            {
                rest = 5;
            }
            byte[] reply = new byte[3 + rest];
            Buffer.BlockCopy(head, 0, reply, 0, 3);
            Buffer.BlockCopy(ReadExactly(rest), 0, reply, 3, rest);

            ushort crc = Crc(reply, reply.Length - 2);
            if (reply[reply.Length - 2] != (byte)crc || reply[reply.Length - 1] != (byte)(crc >> 8))
            {
                throw new IOException("Modbus reply has a wrong CRC");
            }
            if (reply[0] != slave || (reply[1] & 0x7f) != function)
            {
                throw new IOException("Modbus reply from slave " + reply[0] + " function " + reply[1] +
                    " does not answer slave " + slave + " function " + function);
            }
            if ((reply[1] & 0x80) != 0)
            {
                // An exception reply throws IOException here; NModbus4 throws SlaveException for
                // it.
                throw new IOException("Modbus slave " + slave + " answered exception code " + reply[2]);
            }
            byte[] result = new byte[reply.Length - 4];
            Buffer.BlockCopy(reply, 2, result, 0, result.Length);
            return result;
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                // Throws TimeoutException when nothing comes within ReadTimeout.
                read += m_port.Read(buffer, read, count - read);
            }
            return buffer;
        }

        private static void AppendCrc(byte[] frame)
        {
            ushort crc = Crc(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
        }

        /// <summary>Modbus CRC-16 (polynomial 0xA001 reflected, start 0xFFFF), low byte sent first.</summary>
        public static ushort Crc(byte[] data, int length)
        {
            ushort crc = 0xffff;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xa001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }
    }
}

namespace Modbus.Device
{
    public interface IModbusSerialMaster
    {
        ModbusTransport Transport { get; }
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
    }

    public class ModbusSerialMaster : IModbusSerialMaster
    {
        public ModbusTransport Transport { get; private set; }

        private ModbusSerialMaster(SerialPort port)
        {
            Transport = new ModbusTransport(port);
        }

        public static ModbusSerialMaster CreateRtu(SerialPort serialPort)
        {
            return new ModbusSerialMaster(serialPort);
        }

        /// <summary>
        /// There is no limit on numberOfPoints here. NModbus4 throws ArgumentException when more
        /// than 125 registers are asked for.
        /// </summary>
        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadRegisters(3, slaveAddress, startAddress, numberOfPoints);
        }

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadRegisters(4, slaveAddress, startAddress, numberOfPoints);
        }

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            Transport.Request(slaveAddress, 6, Words(registerAddress, value));
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            byte[] request = new byte[5 + data.Length * 2];
            Buffer.BlockCopy(Words(startAddress, (ushort)data.Length), 0, request, 0, 4);
            request[4] = (byte)(data.Length * 2);
            Buffer.BlockCopy(Words(data), 0, request, 5, data.Length * 2);
            Transport.Request(slaveAddress, 16, request);
        }

        private ushort[] ReadRegisters(byte function, byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] data = Transport.Request(slaveAddress, function, Words(startAddress, numberOfPoints));
            if (data[0] != numberOfPoints * 2)
            {
                throw new IOException("Modbus reply holds " + data[0] + " bytes for " + numberOfPoints + " registers");
            }
            ushort[] registers = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
            {
                registers[i] = (ushort)((data[1 + i * 2] << 8) | data[2 + i * 2]);
            }
            return registers;
        }

        /// <summary>Registers go on the line high byte first.</summary>
        private static byte[] Words(params ushort[] words)
        {
            byte[] bytes = new byte[words.Length * 2];
            for (int i = 0; i < words.Length; i++)
            {
                bytes[i * 2] = (byte)(words[i] >> 8);
                bytes[i * 2 + 1] = (byte)words[i];
            }
            return bytes;
        }
    }
}
