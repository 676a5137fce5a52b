using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Common.com485;
using Common.model;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A sensor's registers in memory, handed to ModbusReader as its library callers do.
    /// </summary>
    class FakeModbus : ModbusInterface
    {
        /// <summary>
        /// 1000 registers. A read past index 999 throws from Array.Copy.
        /// </summary>
        public ushort[] registers = new ushort[1000];
        public List<string> requests = new List<string>();

        public void WriteSingleRegister(ushort modbusAddr, ushort value) { WriteSingleRegister(0, modbusAddr, value); }
        public void WriteSingleRegister(ushort addr, ushort modbusAddr, ushort value)
        {
            // Requests are logged as function:address:value(s), using the Modbus function numbers
            // 6, 16, 3 and 4, so tests can compare order.
            requests.Add("6:" + modbusAddr + ":" + value);
            registers[modbusAddr] = value;
        }
        public void WriteMultipleRegisters(ushort modbusAddr, ushort[] arr) { WriteMultipleRegisters(0, modbusAddr, arr); }
        public void WriteMultipleRegisters(ushort addr, ushort modbusAddr, ushort[] arr)
        {
            requests.Add("16:" + modbusAddr + ":" + string.Join(",", arr));
            arr.CopyTo(registers, modbusAddr);
        }
        public ushort[] ReadHoldingRegisters(ushort addr, ushort modbusAddr, ushort len) { return Read("3", modbusAddr, len); }
        public ushort[] ReadInputRegisters(ushort addr, ushort modbusAddr, ushort len) { return Read("4", modbusAddr, len); }
        ushort[] Read(string function, ushort modbusAddr, ushort len)
        {
            requests.Add(function + ":" + modbusAddr + ":" + len);
            ushort[] result = new ushort[len];
            Array.Copy(registers, modbusAddr, result, 0, len);
            return result;
        }
    }

    public class ModbusReaderTests
    {
        FakeModbus sensor = new FakeModbus();
        SensorModel model = new SensorModel();
        ModbusReader reader;

        public ModbusReaderTests()
        {
            reader = new ModbusReader(sensor, model);
        }

        static MetaField Field(int id, int address, MetaField.registerType type, int length = 0, bool readOnly = false)
        {
            MetaField f = new MetaField();
            f[MetaField.modbusFields.LOGICAL_ID] = id;
            f[MetaField.modbusFields.MODBUS_ADDRESS] = address;
            f[MetaField.modbusFields.MODBUS_REGISTER_TYPE] = type;
            if (length > 0) f[MetaField.modbusFields.LENGTH] = length;
            if (readOnly) f[MetaField.modbusFields.IS_READ_ONLY] = 1;
            return f;
        }

        static Hashtable Map(params MetaField[] fields)
        {
            Hashtable map = new Hashtable();
            foreach (MetaField f in fields) map[(int)f[MetaField.modbusFields.LOGICAL_ID]] = f;
            return map;
        }

        [Fact]
        public void ReadRegistersDecodesEveryRegisterTypeIntoTheModel()
        {
            // Multi-register values put the low word first: 0x0000, 0x3F80 is 0x3F800000, which is
            // 1.0f. Bytes come low byte first within each word: 0x007F, 0x0100 gives 127, 0, 0, 1,
            // and 0x2301 gives 0x01, 0x23.
            ushort[] image = { 0x0000, 0x3F80, 0xFFFF, 7, 0xFFFE, 0xFFFF, 0x0000, 0x8000, 0x007F, 0x0100, 0x5444, 0x3032, 0x2301 };
            image.CopyTo(sensor.registers, 10);
            Hashtable values = reader.readRegisters(1, Map(
                Field(1, 10, MetaField.registerType.FLOAT), Field(2, 12, MetaField.registerType.INT),
                Field(3, 13, MetaField.registerType.UINT), Field(4, 14, MetaField.registerType.INT32),
                Field(5, 16, MetaField.registerType.UINT32), Field(6, 18, MetaField.registerType.IPV4, 0, true),
                Field(7, 20, MetaField.registerType.ASCII, 4, true), Field(8, 22, MetaField.registerType.BYTEARR, 2, true)));

            Assert.Equal(1.0f, values[1]);
            Assert.Equal((short)-1, values[2]);
            Assert.Equal((ushort)7, values[3]);
            Assert.Equal(-2, values[4]);
            Assert.Equal(0x80000000u, values[5]);
            Assert.Equal(new byte[] { 127, 0, 0, 1 }, values[6]);
            Assert.Equal("DT20", values[7]);
            Assert.Equal(new byte[] { 0x01, 0x23 }, values[8]);
            // Writable fields at 10–17 come in one holding read of 8 registers. Read-only fields
            // at 18–22 come in one input read of 5.
            Assert.Equal(new[] { "3:10:8", "4:18:5" }, sensor.requests);
            Assert.Equal((short)-1, model.getModbusParameter(2));
        }

        [Fact]
        public void FailedPortIsReportedAndTheReaderWritesChangesOnceConnectedAgain()
        {
            bool failed = false;
            // The model raises Changed with a null e when the port cannot be opened.
            model.Changed += (s, e) => failed |= e == null;
            // The line does not exist yet, so this connect fails.
            ModbusReader serial = new ModbusReader(Sensor.Port, 9600, model, 1, UserFields.modbusMap, UserFields.logicalMap);
            serial.connect();
            Assert.True(failed);
            using (Sensor line = new Sensor("DT100.txt"))
            {
                serial.close();
                // The test never joins this thread; IsBackground lets the test process exit while
                // it still runs.
                new Thread(serial.connect) { IsBackground = true }.Start();
                // ALARM_DELAY reads as "" until the first read from the sensor.
                Assert.True(Ui.WaitFor(() => !"".Equals(model.getModbusParameter((int)UserFields.logicalFieldsEnum.ALARM_DELAY)), 5));
                model.writeModifiedRegisters(new Hashtable { { (int)UserFields.logicalFieldsEnum.ALARM_DELAY, 45 } });
                // 103 is ALARM_DELAY's address in UserFields.
                Assert.True(Ui.WaitFor(() => line.Wrote("wrote 103: [45]"), 5));
                serial.close();
            }
        }

        [Fact]
        public void BlocksSplitPastGapsOf15AndSpansOver120()
        {
            // Fields at 0 and 16 leave 15 unused registers between them and share one read of 17.
            // The gap from 16 to 33 holds 16 unused registers and splits; 160 and 175 leave 14 and
            // share a read of 16.
            reader.readRegisters(1, Map(Field(1, 0, MetaField.registerType.INT), Field(2, 16, MetaField.registerType.INT),
                Field(3, 33, MetaField.registerType.INT), Field(4, 40, MetaField.registerType.INT),
                Field(5, 160, MetaField.registerType.INT), Field(6, 175, MetaField.registerType.INT),
                Field(7, 298, MetaField.registerType.INT)));
            Assert.Equal(new[] { "3:0:17", "3:33:8", "3:160:16", "3:298:1" }, sensor.requests);
        }

        [Fact]
        public void ProtectedFieldsAreSkippedWhileLocked()
        {
            MetaField locked = Field(2, 5, MetaField.registerType.INT);
            locked[MetaField.modbusFields.PROTECTED] = 1;
            // The read-only protected field would need an input read, and none is made.
            MetaField lockedInput = Field(3, 7, MetaField.registerType.INT, 0, true);
            lockedInput[MetaField.modbusFields.PROTECTED] = 1;
            Hashtable values = reader.readRegisters(1, Map(Field(1, 0, MetaField.registerType.INT), locked, lockedInput));
            // A fresh model counts as locked.
            Assert.False(values.ContainsKey(2));
            Assert.Equal(new[] { "3:0:1" }, sensor.requests);
        }

        [Fact]
        public void LargeReadsGoInPiecesOf125Registers()
        {
            // Register 299 holds characters 598 and 599, low byte first, hence "BA".
            sensor.registers[299] = 0x4142;
            Hashtable values = reader.readRegisters(1, Map(Field(1, 0, MetaField.registerType.ASCII, 600)));
            // 600 bytes are 300 registers, read as 125 + 125 + 50.
            Assert.Equal(new[] { "3:0:125", "3:125:125", "3:250:50" }, sensor.requests);
            Assert.Equal("BA", ((string)values[1]).Substring(598));
        }

        [Fact]
        public void LogicalMapAppliesPatchesUpToTheVersionAndRemovesFields()
        {
            Hashtable logical = new Hashtable();
            SortedDictionary<int, Hashtable> versions = new SortedDictionary<int, Hashtable>();
            versions[1] = new Hashtable { { 1, 10 }, { 2, 20 }, { 3, 30 } };
            // Version 5 moves field 2 and removes field 3 with -1.
            versions[5] = new Hashtable { { 2, 25 }, { 3, -1 } };
            versions[9] = new Hashtable { { 1, 99 } };
            logical["M"] = versions;
            ModbusReader mapped = new ModbusReader("none", 9600, model, 1, null, logical);
            Hashtable fields = Map(Field(1, 0, MetaField.registerType.INT), Field(2, 0, MetaField.registerType.INT),
                Field(3, 0, MetaField.registerType.INT), Field(4, 0, MetaField.registerType.INT));

            // Version 7 applies patches 1 and 5 but not 9, so field 1 keeps 10. Field 4 is absent
            // from every version and is dropped.
            Hashtable result = mapped.applyLogicalMap(fields, new ModbusReader.VersionDetail { model = "M", version = 7 });

            Assert.Equal(new[] { 1, 2 }, new List<int>(new SortedSet<int>(Keys(result))));
            Assert.Equal(10, ((MetaField)result[1])[MetaField.modbusFields.MODBUS_ADDRESS]);
            Assert.Equal(25, ((MetaField)result[2])[MetaField.modbusFields.MODBUS_ADDRESS]);
            Assert.Empty(mapped.applyLogicalMap(fields, new ModbusReader.VersionDetail { model = "unknown", version = 7 }));
        }

        static IEnumerable<int> Keys(Hashtable h)
        {
            foreach (int k in h.Keys) yield return k;
        }

        [Fact]
        public void ModelStringGivesModelAndTwoDigitVersionOrTheDefault()
        {
            Hashtable modelHash = new Hashtable { { (int)UserFields.logicalFieldsEnum.MODEL, "DT200.123" } };
            ModbusReader.VersionDetail vd = reader.getFieldMapByVersion(modelHash);
            Assert.Equal("DT200", vd.model);
            // "DT200.123": the model is the part before the dot, and the version is the first two
            // digits, 12.
            Assert.Equal(12, vd.version);

            modelHash[(int)UserFields.logicalFieldsEnum.MODEL] = "garbled";
            vd = reader.getFieldMapByVersion(modelHash);
            Assert.Equal(UserFields.defaultModel, vd.model);
            Assert.Equal(UserFields.defaultVersion, vd.version);
            // With no MODEL entry there is no version detail at all.
            Assert.Null(reader.getFieldMapByVersion(new Hashtable()));
        }

        [Fact]
        public void WriteRegisterEncodesEachType()
        {
            reader.writeRegister(Field(1, 1, MetaField.registerType.INT), -1);
            reader.writeRegister(Field(2, 2, MetaField.registerType.UINT), (ushort)65535);
            reader.writeRegister(Field(3, 3, MetaField.registerType.FLOAT), 1.0f);
            reader.writeRegister(Field(4, 5, MetaField.registerType.INT32), -2);
            reader.writeRegister(Field(5, 7, MetaField.registerType.UINT32), 0x30D40u);
            Common.view.TimeSetter clock = new Common.view.TimeSetter();
            reader.writeRegister(Field(6, 9, MetaField.registerType.BYTEARR, 6), clock);

            // INT and UINT use one write (function 6); -1 goes out as 65535. The others use
            // function 16 with the low word first. 1.0f is 0, 16256 (0x3F80), and 0x30D40 (200000)
            // is 3392 (0x0D40), 3.
            Assert.Equal(new[] { "6:1:65535", "6:2:65535", "16:3:0,16256", "16:5:65534,65535", "16:7:3392,3" },
                sensor.requests.GetRange(0, 5));
            Assert.StartsWith("16:9:", sensor.requests[5]);
            Hashtable back = reader.readRegisters(1, Map(Field(6, 9, MetaField.registerType.BYTEARR, 6)));
            string shown = clock.getDisplay((byte[])back[6]);
            // The clock written with the TimeSetter must read back within 2 s of now.
            Assert.True(Math.Abs((clock.getLastTime() - DateTime.Now).TotalSeconds) < 2, shown);
            // 40000 is above short.MaxValue (32767), so an INT field rejects it.
            Assert.Throws<OverflowException>(() => reader.writeRegister(Field(1, 1, MetaField.registerType.INT), 40000));
        }

        [Fact]
        public void DecodingHelpersAndMonitor()
        {
            ushort[] words = { 0x0000, 0x3F80, 0xFFFE, 0xFFFF };
            Assert.Equal(1.0f, reader.readFloat(words, 0));
            Assert.Equal(-2, reader.readInt32(words, 2));
            Assert.Equal(0xFFFFFFFEu, reader.readUInt32(words, 2));
            Assert.Equal((ushort)0x3F80, reader.readUInt16(words, 1));
            Assert.Equal((short)-2, reader.readInt16(words, 2));
            Assert.Equal(new ushort[] { 0xFFFE, 0xFFFF }, reader.int32ToUshortArray(-2));
            // Low byte first: 0x3F80 gives 0x80, 0x3F.
            Assert.Equal(new[] { 0x80, 0x3F }, reader.readShortToBytes(0x3F80));

            sensor.registers[14] = 1;
            Hashtable monitored = reader.monitor(3, Map(Field(1280, 14, MetaField.registerType.INT, 0, true)));
            // 1280 is ALARM_STATUS; a value of 1 puts the model in alarm.
            Assert.Equal((short)1, monitored[1280]);
            Assert.True(model.isAlarm());
            // A FLOAT at 999 needs registers 999 and 1000, past the fake's end. The read throws
            // and monitor gives null.
            Assert.Null(reader.monitor(3, Map(Field(1, 999, MetaField.registerType.FLOAT))));
        }
    }

    public class SensorModelTests
    {
        SensorModel model = new SensorModel();

        [Fact]
        public void RawBuffersTrimToBufferSizeAndRefillAfterClearing()
        {
            model.bufferSize = 3;
            // With bufferSize 3, only the last three of five samples stay.
            for (int i = 1; i <= 5; i++) model.EnqeueRawSensors(i, i * 10, i * 100, i);
            Assert.Equal(new ArrayList { 3, 4, 5 }, model.getSensorArray(1));
            Assert.Equal(new ArrayList { 300, 400, 500 }, model.getSensorArray(3));
            Assert.Equal(3, model.getSensorTimeArray().Count);
            // Only 1 to 3 are valid sensor numbers here; 4 gives null.
            Assert.Null(model.getSensorArray(4));

            model.clearAllArrays();
            model.EnqeueRawSensors(6, 60, 600, 0);
            // A sample in another SensorModel must not show up here: m_alarmSens holds only the
            // one entry added after clearing.
            new SensorModel().EnqeueRawSensors(7, 70, 700, 0);
            Assert.Equal(new ArrayList { 6 }, model.getSensorArray(1));
            Assert.Single(model.m_alarmSens);
        }

        [Fact]
        public void ConsumersRegisterWhileSamplesArrive()
        {
            Exception failure = null;
            bool done = false;
            // Consumers registering while another thread enqueues must not throw, for example from
            // a collection changed during enumeration.
            Thread enqueuer = new Thread(() =>
            {
                try { while (!done) model.EnqeueRawSensors(1, 2, 3, 4); }
                catch (Exception e) { failure = e; }
            });
            enqueuer.Start();
            for (int id = 0; id < 2000 && failure == null; id++)
            {
                model.getAllSensorIncrArray(id);
                model.getSensorIncrArray(-id - 1, 0);
            }
            done = true;
            enqueuer.Join();
            Assert.Null(failure);
        }

        [Fact]
        public void CalculatedValuesKeepEnumOrderAndTrim()
        {
            model.bufferSize = 2;
            for (int i = 0; i < 3; i++)
            {
                float[] calculated = new float[15];
                // Values are i*100+j, so 101 and 201 come from index 1 and 114 and 214 from index
                // 14 of the last two samples. ALARM holds the alarm argument i.
                for (int j = 0; j < 15; j++) calculated[j] = i * 100 + j;
                model.EnqeueCalcuatedValues(DateTime.Now, i, calculated);
            }
            Assert.Equal(new ArrayList { 1f, 2f }, model.getCalculatedArray(SensorModel.CalculatedType.ALARM, 1));
            Assert.Equal(new ArrayList { 101f, 201f }, model.getCalculatedArray(SensorModel.CalculatedType.AVERAGE_SAMPLE, 2));
            Assert.Equal(new ArrayList { 114f, 214f }, model.getCalculatedArray(SensorModel.CalculatedType.CORRELATIONS, 3));
            Assert.Equal(2, model.getCalculatedTimeArray().Count);
        }

        [Fact]
        public void IncrementalReadsHandEachSampleToEachConsumerOnce()
        {
            // The first call only registers consumer 1, so it gives null; only later samples are
            // handed out.
            Assert.Null(model.getAllSensorIncrArray(1));
            Assert.Empty(model.getCalculatedIncrArray(SensorModel.CalculatedType.INTENSITY, 1, 0));
            model.EnqeueRawSensors(1, 2, 3, 4);
            model.EnqeueCalcuatedValues(DateTime.Now, 0, new float[15]);
            ArrayList[] all = model.getAllSensorIncrArray(1);
            Assert.Equal(new ArrayList { 1 }, all[0]);
            Assert.Equal(new ArrayList { 3 }, all[2]);
            Assert.Equal(2, all[3].Count);
            Assert.Equal(new ArrayList { 4 }, all[4]);
            // Once handed out, samples are not given to the same consumer again.
            Assert.Null(model.getAllSensorIncrArray(1));
            Assert.Equal(new ArrayList { 0f }, model.getCalculatedIncrArray(SensorModel.CalculatedType.INTENSITY, 1, 0));
            Assert.Empty(model.getCalculatedIncrArray(SensorModel.CalculatedType.INTENSITY, 1, 0));
            // Consumer 2 registers now, so it does not see the samples that came earlier.
            Assert.Empty(model.getSensorIncrArray(2, 0));
        }

        [Fact]
        public void LogEntriesAreFoundByType()
        {
            MetaField alarm = new MetaField();
            alarm[MetaField.logFields.TYPE] = "alarm";
            model.setLogEntry(7, new Hashtable { { ModbusReader.enumLogHeaderFields.METAFIELD, alarm } });
            model.setLogEntry(3, new Hashtable { { ModbusReader.enumLogHeaderFields.METAFIELD, alarm } });
            // Keys come back in ascending order, 3 then 7, whatever the order they were set in.
            Assert.Equal(new List<uint> { 3, 7 }, new List<uint>(model.getLogEntriesForType("alarm").Keys));
            Assert.Empty(model.getLogEntriesForType("fault"));
            model.clearRegisters();
            Assert.Empty(model.getLogEntriesForType("alarm"));
        }

        [Fact]
        public void AnalogValuesAverageTheLastFiveAndOvenValuesAreKeptByAddress()
        {
            // Only the last five samples count. The first argument over i = 2..6 averages 4, and
            // i*2 over 4..12 averages 8.
            for (int i = 1; i <= 6; i++) model.enqueArduinoValues(i, 0, 1, i * 2);
            Assert.Equal(4f, model.getAnalogValue(SensorModel.AnalogParameterNames.TOTAL_CURRENT));
            Assert.Equal(8f, model.getAnalogValue(SensorModel.AnalogParameterNames.FOUR_TWENTY_CURRENT));
            Assert.Equal(1f, model.getAnalogValue(SensorModel.AnalogParameterNames.ALARM_RELAY));

            // Rows go to addresses 10–13, so address 11 is row 1 and 13 is row 3. Address 14 has
            // no row and gives -1, or null for the whole entry.
            model.setEdiOvenValues(10, new int[,] { { 1, 2, 3 }, { 4, 5, 6 }, { 7, 8, 9 }, { 10, 11, 12 } });
            Assert.Equal(5, model.getEdiOvenValue(11, SensorModel.EdiOvenDataTypes.FAULTRELAY));
            Assert.Equal(12, model.getEdiOvenValue(13)[SensorModel.EdiOvenDataTypes.ALARMRELAY]);
            Assert.Equal(-1, model.getEdiOvenValue(14, SensorModel.EdiOvenDataTypes.FOURTWENTY));
            Assert.Null(model.getEdiOvenValue(14));
        }

        [Fact]
        public void AlarmStateComesFromTheAlarmBitOrTheStatusRegister()
        {
            // One sample with 36 does not yet raise the alarm; a second does, and a sample with 4
            // clears it.
            model.EnqeueCalcuatedValues(DateTime.Now, 36, new float[15]);
            Assert.False(model.isAlarm());
            model.EnqeueCalcuatedValues(DateTime.Now, 36, new float[15]);
            Assert.True(model.isAlarm());
            model.EnqeueCalcuatedValues(DateTime.Now, 4, new float[15]);
            Assert.False(model.isAlarm());

            // A zero in the status register 1280 also reads as no alarm.
            model.setModbusRegisters(new Hashtable { { 1280, (short)0 } });
            Assert.False(model.isAlarm());
            Assert.True(UserFields.isUV((Hashtable)UserFields.modelMap["DT200"]));
            Assert.False(UserFields.isUV(null));
        }
    }
}
