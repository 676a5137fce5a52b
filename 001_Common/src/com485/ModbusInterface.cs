using System;

namespace Common.com485
{
    /// <summary>
    /// The Modbus requests a reader sends to the sensor.
    /// </summary>
    public interface ModbusInterface
    {
        void WriteSingleRegister(UInt16 modbusAddr, UInt16 value);

        void WriteSingleRegister(UInt16 addr, UInt16 modbusAddr, UInt16 value);

        void WriteMultipleRegisters(UInt16 modbusAddr, UInt16[] arr);

        void WriteMultipleRegisters(UInt16 addr, UInt16 modbusAddr, UInt16[] arr);

        /// <summary>
        /// Function 3 in Modbus. Holding registers are the ones the write calls change.
        /// </summary>
        UInt16[] ReadHoldingRegisters(UInt16 addr, UInt16 modbusAddr, UInt16 len);

        /// <summary>
        /// Function 4. Input registers are read-only in Modbus.
        /// </summary>
        UInt16[] ReadInputRegisters(UInt16 addr, UInt16 modbusAddr, UInt16 len);
    }
}
