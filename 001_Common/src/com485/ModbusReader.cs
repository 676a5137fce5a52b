using Modbus.Device;
using Modbus.IO;
using Newtonsoft.Json;
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Collections;
using Common.model;
using System.Threading;


namespace Common.com485
{
    public class ModbusReader : Reader
    {
        private ModbusInterface m_modbusImp;
        private readonly string m_com; 
        protected SensorModel m_model; 
        protected SerialPort m_port;
        protected Int32 m_baudRate;
        protected UInt16 m_addr;
        protected Hashtable m_fieldMap;
        protected Hashtable m_logicalMap;

        private Hashtable m_pingFieldMap;
        private Hashtable m_monitorFieldMap;

        public const Int32 c_mapAddr = 0xf000;
        public const UInt16 c_offsetAddress = 0x0100;
        public const Int32 c_bufferAddress = 0x0200;

        private bool m_readProtected = true;
        private bool fieldsFromModelPopulated = false;

        private bool isInitialized = false;

        public enum enumLogHeaderFields
        {
            TIME = 0,
            FLASH_OFFSET,
            METAFIELD,
            EVENT_NUM,
            RECORD_SIZE,
            STATUS,
            ERROR_BITS,
            TEMP_CPU,
            TEMP_SENSORS,
            REGISTER_STORAGE,
            BLOCK_SIZE,
            HEADER_SIZE,
            DATA_SIZE,
            SAMPLE_SIZE,
            EVENT_TYPE,
            DATA_TYPE,
            TIME2,
            HEADER_CHECKSUM,
            DATA_CHECKSUM,
            TEMP_CPU2,
            TEMP_SENSORS2
        };

        public class VersionDetail
        {
            public string model { get; set; }
            public int version { get; set; }

            public VersionDetail() { }
        }

        /// <summary>
        /// reader for modbus protocol using RTU over serial port.
        /// </summary>
        /// <param name="com"> serial communications port string name </param>
        /// <param name="baudRate">  baud rate to use to connect with sensor  </param>
        /// <param name="model"> Sensor data model, defines all known settings and states for the sensor </param>
        /// <param name="addr">The address used to identify the sensor on the RS485 bus.</param> 
        /// <param name="fieldMap">map to data on sensor for this model of sensor.  keys are the logical field ids,
        /// values are the relevent metafields, including register address in sensor memory. </param>
        /// <param name="logicalMap"></param>
        public ModbusReader(String com, Int32 baudRate, SensorModel model, UInt16 addr,
            Hashtable fieldMap,
            Hashtable logicalMap)
        {
            m_com = com;
            m_baudRate = baudRate;
            m_addr = addr;
            m_fieldMap = fieldMap;
            m_logicalMap = logicalMap;
            m_pingFieldMap = new Hashtable();
            m_monitorFieldMap = new Hashtable();
            model.Written += modelChanged;
            this.m_model = model;
        }

        public ModbusReader(ModbusInterface m, SensorModel sm)
        {
            m_modbusImp = m;
            m_model = sm;
        }

        /// <summary>
        /// Closes and disposes the serial port if there is one and stops listening for model changes.
        /// </summary>
        public override void close()
        {
            if (m_port != null)
            {
                m_readProtected = true;
                // The event handler is removed even when no port was ever opened. This happens,
                // for example, with the constructor that takes an interface.
                m_port.Close();
                m_port.Dispose();
            }
            m_model.Written -= modelChanged;
        }

        /// <summary>
        /// Blocking port connect.  Opens a modbus master on serial port, reads the model of the sensor,
        /// loads register info in for that model of sensor and reads all registers.  Blocks until the port is closed.
        /// </summary>
        public override void connect()
        {
            try
            {
                // The frame is fixed to 8 data bits, no parity and one stop bit. Only the port
                // name and baud rate are configurable.
                m_port = new SerialPort(m_com, m_baudRate, Parity.None, 8, StopBits.One);
                // Every new connection starts with protected registers locked again.
                m_readProtected = true;
                // close() stops listening for model changes, so a reader connected again listens
                // once more, without a second subscription.
                m_model.Written -= modelChanged;
                m_model.Written += modelChanged;
                m_model.tryingSerialConnection();
                m_port.Open();
                m_modbusImp = new ModbusImpl(ModbusSerialMaster.CreateRtu(m_port), m_addr);

                init();

                // connect blocks its thread while the port stays open. close() on another thread
                // ends the wait.
                while (m_port.IsOpen)
                {
                    Thread.Sleep(100);
                }

                m_port.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                // A port that does not open, or fails while open, marks the model as not modbus,
                // as a failed init does.
                m_model.setNotModBus();
            }
        }

        /// <summary>
        /// allows us to change the address setting on our port - after a connect, if it wasn't set initially.
        /// will wait until the connect function has been called though before it is able to be sent anything.
        /// </summary>
        /// <param name="addr">The address setting on the port</param>
        public override void setAddress(ushort addr)
        {
            m_addr = addr;
            // A new master is built on the existing port. This needs connect to have opened m_port
            // first, and then init runs again for the new address.
            m_modbusImp = new ModbusImpl(ModbusSerialMaster.CreateRtu(m_port), m_addr);
            m_readProtected = true;
            init();
        }

        public override void test_connect()
        {
            // intentionally left blank
        }

        /// <summary>
        /// Reads the model of the sensor, applies the field map for its version and reads all registers.
        /// On failure closes the reader and marks the model as not modbus.
        /// </summary>
        protected void init()
        {
            try
            {
                // Only the model field is read first, because the register layout depends on the
                // model and version it holds.
                Hashtable modelHash = readModel(m_addr, m_fieldMap);

                // This returns null when the model field was not read, and applyLogicalMap then
                // throws. That exception is handled by the catch below.
                VersionDetail vd = getFieldMapByVersion(modelHash);
                // This replaces m_fieldMap with only the fields that have an address for this
                // version. Calling init again therefore starts from the reduced map.
                m_fieldMap = applyLogicalMap(m_fieldMap, vd);
                setModelMapInModel(vd);
                setSpecialFieldMaps();
                // getFieldMap returns the map only after this flag is set, which happens even if
                // the read below then fails.
                fieldsFromModelPopulated = true;
                readRegisters(m_addr, m_fieldMap);                
                isInitialized = true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                // Any failure in detection or in the first read leaves the reader closed and the
                // model marked as not modbus.
                close();
                m_model.setNotModBus();
            }
        }

        /// <summary>
        /// Builds the ping and monitor field maps from the field map.
        /// </summary>
        private void setSpecialFieldMaps()
        {
            m_pingFieldMap = getSpecialFields(m_fieldMap, MetaField.modbusFields.IS_PING);
            m_monitorFieldMap = getSpecialFields(m_fieldMap, MetaField.modbusFields.IS_MONITOR);
        }

        /// <summary>
        /// Returns any field that has some designation set on the attr field
        /// </summary>
        /// <param name="map"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        public Hashtable getSpecialFields(Hashtable map, MetaField.modbusFields field)
        {
            Hashtable ret = new Hashtable();
            foreach (Object key in map.Keys)
            {
                MetaField mf = (MetaField)map[key];
                // Only the value 1 counts as set. A missing value or any other value leaves the
                // field out.
                if ( mf[field] != null && (int)mf[field] == 1)
                {
                    ret[key] = mf;
                }
            }
            return ret;
        }

        /// <summary>
        /// Splits the model field read from the sensor into model name and firmware version.
        /// </summary>
        /// <param name="modelHash">the model hash from the sensor, read in read model function.</param>
        /// <returns></returns>
        public VersionDetail getFieldMapByVersion(Hashtable modelHash)
        {
            string modelVersion = (string)modelHash[(int)UserFields.logicalFieldsEnum.MODEL];
            if (modelVersion == null)
            {
                return null;
            }

            // The model string is expected to look like "<model>.<version...>". For example,
            // "X.123" gives model "X" and version 12, because only the first two version
            // characters are used.
            string[] arr = modelVersion.Split('.');
            VersionDetail vd = new VersionDetail();
            try
            {
                string versionTag = arr[1];
                if (versionTag.Length > 2) 
				{
					versionTag = versionTag.Substring(0, 2);
				}
                vd.model = arr[0];
                vd.version = Int32.Parse(versionTag);
                return vd;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                vd.model = UserFields.defaultModel;
                vd.version = UserFields.defaultVersion;
                return vd;
            }
        }

        /// <summary>
        /// Apply the logical map for the model and version. First applies patch updates starting with firmware v 1, 2,... until
        /// the version requested, and then creates a map that points to the memory locations on the sensor for each logical field.
        /// </summary>
        /// <param name="fieldMap"></param>
        /// <param name="vd"></param>
        /// <returns></returns>
        public Hashtable applyLogicalMap(Hashtable fieldMap, VersionDetail vd)
        {
            string model = vd.model;
            int version = vd.version;

            SortedDictionary<int, Hashtable> logMap;
            logMap = (SortedDictionary<int, Hashtable>)m_logicalMap[model];



            Hashtable init = new Hashtable();
            Hashtable patch;
            if (logMap != null)
            {
                // The sorted keys apply patches in ascending version order up to and including the
                // requested version. Later patches override earlier ones.
                foreach (int patchV in logMap.Keys)
                {
                    if (patchV > version)
                    {
                        break;
                    }
                    patch = logMap[patchV];
                    if (patch != null)
                    {
                        foreach (int key in patch.Keys)
                        {
                            // A value of -1 means this version removes the field. Null values are
                            // ignored.
                            if (patch[key] != null && (int)patch[key] != -1)
                            {
                                init[key] = patch[key];
                            }
                            else
                            {
                                if (patch[key] != null)
                                {
                                    init.Remove(key);
                                }
                            }
                        }
                    }
                }
            }

            Hashtable newFieldMap = new Hashtable();
            foreach (int key in init.Keys)
            {
                MetaField f = (MetaField)fieldMap[key];
                // Logical ids with no MetaField in the field map are dropped.
                if (f != null)
                {
                    // This writes the address into the shared MetaField objects of the original
                    // map, so both maps see the new address.
                    f[MetaField.modbusFields.MODBUS_ADDRESS] = init[key];
                    newFieldMap[key] = f;
                }
            }

            return newFieldMap;
        }

        /// <summary>
        /// Sets the metadata for the model in the sensor model, with model number and version.
        /// </summary>
        private void setModelMapInModel(VersionDetail vd)
        {
            // This throws if the model has no metadata entry, which happens for example with the
            // default model when it is not listed.
            m_model.modelMetadata = (Hashtable)UserFields.modelMap[vd.model];
            m_model.modelMetadata["MODEL_NUM"] = vd.model;
            m_model.modelMetadata["MODEL_VER"] = vd.version;
        }

        /// <summary>
        /// Return the fieldmap for the server once it has been built from the model, otherwise null.
        /// </summary>
        /// <returns></returns>
        public override Hashtable getFieldMap()
        {
            if (fieldsFromModelPopulated == false)
            {
                return null;
            }

            return m_fieldMap;
        }

        /// <summary>
        /// Reads fields that define a model before filling the rest of the keys in the hashtable from the 
        /// logicalFieldsEnum.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="fieldMap"></param>
        /// <returns></returns>
        public Hashtable readModel(UInt16 address, Hashtable fieldMap)
        {
            Hashtable modelHash = new Hashtable();
            Hashtable m = null;

            // Read model uses a hack to read only the model fields.
            modelHash[UserFields.logicalFieldsEnum.MODEL] = fieldMap[(int)UserFields.logicalFieldsEnum.MODEL];
            if (modelHash[UserFields.logicalFieldsEnum.MODEL] != null)
            {
                m = readRegisters(address, modelHash);
            }

            return m;
        }

        /// <summary>
        /// Reads the registers by type in a few coherent lumps for efficient reads in a contiguous sensor memory scheme when possible.
        /// Fields are sorted by their register address and read-only fields are read as input registers, all others
        /// as holding registers.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="fieldMap"></param>
        /// <returns></returns>
        public Hashtable readRegisters(UInt16 address, Hashtable fieldMap)
        {
            Hashtable hash = new Hashtable();
            List<MetaField> holdingRegisterFields = new List<MetaField>();
            List<MetaField> inputRegisterFields = new List<MetaField>();
            MetaField mf;
            foreach (DictionaryEntry kvp in fieldMap)
            {
                mf = (MetaField)kvp.Value;
                // Read-only fields are read with function 04 (input registers), and all others
                // with 03 (holding registers).
                if (mf[MetaField.modbusFields.IS_READ_ONLY] != null && (int)mf[MetaField.modbusFields.IS_READ_ONLY] == 1)
                {
                    inputRegisterFields.Add(mf);
                }
                else
                {
                    holdingRegisterFields.Add(mf);
                }
            }
            if (holdingRegisterFields.Count > 0)
            {
                holdingRegisterFields.Sort(delegate (MetaField x, MetaField y)
                {
                    int first = (int)x[MetaField.modbusFields.MODBUS_ADDRESS], second = (int)y[MetaField.modbusFields.MODBUS_ADDRESS];
                    if (first > second) return 1;
                    else if (first == second) return 0;
                    else return -1;
                });
                readRegisterMap(hash, holdingRegisterFields, ReadHoldingRegisters, address);
            }

            if (inputRegisterFields.Count > 0)
            {
                inputRegisterFields.Sort(delegate (MetaField x, MetaField y)
                {
                    int first = (int)x[MetaField.modbusFields.MODBUS_ADDRESS], second = (int)y[MetaField.modbusFields.MODBUS_ADDRESS];
                    if (first > second) return 1;
                    else if (first == second) return 0;
                    else return -1;
                });
                readRegisterMap(hash, inputRegisterFields, ReadInputRegisters, address);
              
            }
            return hash;
        }



        /// <summary>
        /// Reads the sorted fields in blocks of nearby registers.  A block is read when it grows beyond 120 registers
        /// or when the next field is more than 15 registers away.
        /// 
        /// Special Logic:
        /// Protected registers are skipped until they are unlocked.
        /// </summary>
        /// <param name="registerResultMap"></param>
        /// <param name="sortedFieldMap"></param>
        /// <param name="modbusReaderFunc"></param>
        /// <param name="address"></param>
        private void readRegisterMap(Hashtable registerResultMap, List<MetaField> sortedFieldMap, Func<UInt16, UInt16, UInt16, UInt16[]> modbusReaderFunc, UInt16 address)
        {
            int startAdd = 0xffff;
            int currentAdd = 0;

            HashSet<MetaField> fieldSet = new HashSet<MetaField>();
            UInt16[] registerBlock = null;

            foreach (MetaField f in sortedFieldMap)
            {
                // Skip the protected registers until they are unlocked.
                if (m_readProtected &&
                    f[MetaField.modbusFields.PROTECTED] != null &&
                    (int)f[MetaField.modbusFields.PROTECTED] == 1)
                {
                    continue;
                }
                int thisRegAdd = (int)(f[MetaField.modbusFields.MODBUS_ADDRESS]);

                // A block is flushed once it already spans more than 120 registers, or when this
                // field starts more than 15 registers past the end of the block. Gaps of up to 15
                // registers are read along with the block rather than costing a new request. The
                // 0xffff start value marks an empty block.
                if (startAdd!=0xffff && ((currentAdd - startAdd > 120) ||
                    thisRegAdd > currentAdd + 15))
                {
                    // currentAdd is one past the last register of the block, so currentAdd -
                    // startAdd is the register count. For example, a block starting at 100 whose
                    // last field is a FLOAT at 110 reads 12 registers.
                    registerBlock = modbusReaderFunc(address, (UInt16)startAdd, (UInt16) (currentAdd - startAdd));
                    processRegisterBlock(registerResultMap, startAdd, fieldSet, registerBlock);
                    fieldSet.Clear();
                    // Both values go back to the empty marker so that the check below starts a new
                    // block at this field's address.
                    currentAdd = startAdd = 0xffff;
                }

                // Only true for the first field of a block, because the list is sorted by address.
                if ((int)f[MetaField.modbusFields.MODBUS_ADDRESS] < startAdd)
                {
                    startAdd = (int)f[MetaField.modbusFields.MODBUS_ADDRESS];
                    currentAdd = startAdd;
                }
                fieldSet.Add(f);
                // This jumps to the field's own address before adding its width. A field that
                // begins before the end of the previous one can therefore shrink currentAdd.
                currentAdd = thisRegAdd;
                switch ((MetaField.registerType)f[MetaField.modbusFields.MODBUS_REGISTER_TYPE])
                {
                    case MetaField.registerType.FLOAT:
                    case MetaField.registerType.INT32:
                    case MetaField.registerType.IPV4:
                    case MetaField.registerType.UINT32:
                        currentAdd += 2;
                        break;
                    case MetaField.registerType.INT:
                    case MetaField.registerType.UINT:
                        currentAdd += 1;
                        break;
                    case MetaField.registerType.ASCII:
                        // LENGTH counts bytes, two to a register. An odd length rounds down, so
                        // the last byte is not counted in the block span.
                        currentAdd += (int)f[MetaField.modbusFields.LENGTH] / 2;    
                        break;
                    case MetaField.registerType.BYTEARR:
                        currentAdd += (int)f[MetaField.modbusFields.LENGTH] / 2;
                        break;
                }
            }
            // The final block is read only when it holds a field; when every remaining field was
            // skipped as protected, startAdd is still the 0xffff empty marker.
            if (fieldSet.Count > 0)
            {
                registerBlock = modbusReaderFunc(address, (UInt16)startAdd, (UInt16)(currentAdd - startAdd));
                processRegisterBlock(registerResultMap, startAdd, fieldSet, registerBlock);
            }
           
            // The model is updated only when at least one value was decoded, so an empty read
            // never clears it.
            if (registerResultMap.Count > 0)
            {
                m_model.setModbusRegisters(registerResultMap);
            }
        }


        /// <summary>
        /// Converts the registers of a block read into values for each field of the set, keyed by logical id.
        /// </summary>
        /// <param name="h"></param>
        /// <param name="firstRegisterAddr"></param>
        /// <param name="ms"></param>
        /// <param name="registerBlock"></param>
        private void processRegisterBlock(Hashtable h, int firstRegisterAddr, HashSet<MetaField> ms, UInt16[] registerBlock)
        {
            foreach (MetaField currentMetafield in ms)
            {
                int address = (int)(currentMetafield[MetaField.modbusFields.MODBUS_ADDRESS] );
                int key = (int)currentMetafield[MetaField.modbusFields.LOGICAL_ID];
                // This is the index of the field inside the block. It relies on startAdd being the
                // lowest address of the fields in the set.
                int currentAdd = address - firstRegisterAddr;
                switch ((MetaField.registerType)currentMetafield[MetaField.modbusFields.MODBUS_REGISTER_TYPE])
                {
                    case MetaField.registerType.FLOAT:
                        // The register at the lower address supplies the low-order two bytes, and
                        // each word goes in host byte order. For example, registers {0x0000,
                        // 0x3F80} decode to 1.0f on a little-endian host.
                        byte[] floatbytes = new byte[4];
                        Buffer.BlockCopy(BitConverter.GetBytes(registerBlock[currentAdd]), 0,
                            floatbytes, 0, 2);
                        Buffer.BlockCopy(BitConverter.GetBytes(registerBlock[currentAdd + 1]), 0,
                            floatbytes, 2, 2);
                        // The same word order is used for INT32, UINT32 and IPV4 below, and it
                        // matches how writeRegister splits values.
                        h[key] = BitConverter.ToSingle(floatbytes, 0);
                        break;

                    case MetaField.registerType.INT:
                        // This reinterprets the 16 bits as signed, so 0xFFFF becomes -1.
                        h[key] = (short)registerBlock[currentAdd];
                        break;

                    case MetaField.registerType.UINT:
                        h[key] = registerBlock[currentAdd];
                        break;

                    case MetaField.registerType.INT32:
                        byte[] i32bytes = new byte[4];
                        Buffer.BlockCopy(BitConverter.GetBytes(registerBlock[currentAdd]), 0,
                                        i32bytes, 0, 2);
                        Buffer.BlockCopy(BitConverter.GetBytes(registerBlock[currentAdd + 1]), 0,
                            i32bytes, 2, 2);
                        h[key] = BitConverter.ToInt32(i32bytes, 0);
                        break;

                    case MetaField.registerType.UINT32:
                        byte[] ui32bytes = new byte[4];
                        Buffer.BlockCopy(BitConverter.GetBytes(registerBlock[currentAdd]), 0,
                                        ui32bytes, 0, 2);
                        Buffer.BlockCopy(BitConverter.GetBytes(registerBlock[currentAdd + 1]), 0,
                            ui32bytes, 2, 2);
                        h[key] = BitConverter.ToUInt32(ui32bytes, 0);
                        break;

                    case MetaField.registerType.IPV4:
                        byte[] ipbytes = new byte[4];
                        Buffer.BlockCopy(BitConverter.GetBytes(registerBlock[currentAdd]), 0,
                            ipbytes, 0, 2);
                        Buffer.BlockCopy(BitConverter.GetBytes(registerBlock[currentAdd + 1]), 0,
                                        ipbytes, 2, 2);
                        // The IP address is kept as its four raw bytes and is not converted to a
                        // string.
                        h[key] = ipbytes;
                        break;

                    case MetaField.registerType.ASCII:
                        h[key] = System.Text.Encoding.ASCII.GetString( 
                            getBytesFromShortArr(registerBlock, currentAdd, (int)currentMetafield[MetaField.modbusFields.LENGTH]) );
                        break;

                    case MetaField.registerType.BYTEARR:
                        h[key] = getBytesFromShortArr(registerBlock, currentAdd, (int)currentMetafield[MetaField.modbusFields.LENGTH]);
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Helper function to return a byte array from a set of shorts.  (Realignment)
        /// </summary>
        /// <param name="registerBlock"></param>
        /// <param name="currentAdd"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        private byte[] getBytesFromShortArr(UInt16[] registerBlock, int currentAdd, int length)
        {
            byte[] ascBytes = new byte[length];
            int count = 0;
            // Copies length/2 registers, two bytes each. Registers past the end of the block are
            // left as zero bytes, and a final odd byte stays zero.
            for (int i = currentAdd; i < currentAdd + length / 2; ++i)
            {    
                // This guards against a block shorter than the field and against writing two bytes
                // into a one-byte tail.
                if (i < registerBlock.Length && count + 1 < ascBytes.Length)
                {
                    Buffer.BlockCopy(BitConverter.GetBytes(registerBlock[i]), 0,
                        ascBytes, count, 2);
                }
                count += 2;
            }
            return ascBytes;
        }

        public float readFloat(ushort[] u, int offset)
        {
            byte[] floatBytes = new byte[4];
            Buffer.BlockCopy(BitConverter.GetBytes(u[offset]), 0, floatBytes, 0, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(u[offset + 1]), 0, floatBytes, 2, 2);
            return BitConverter.ToSingle(floatBytes, 0);
        }

        public int readInt32(ushort[] u, int offset)
        {
            byte[] int32Bytes = new byte[4];
            Buffer.BlockCopy(BitConverter.GetBytes(u[offset]), 0, int32Bytes, 0, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(u[offset + 1]), 0, int32Bytes, 2, 2);
            return BitConverter.ToInt32(int32Bytes, 0);
        }

        public uint readUInt32(ushort[] u, int offset)
        {
            byte[] u32bytes = new byte[4];
            Buffer.BlockCopy(BitConverter.GetBytes(u[offset]), 0, u32bytes, 0, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(u[offset + 1]), 0, u32bytes, 2, 2);
            return BitConverter.ToUInt32(u32bytes, 0);
        }

        public UInt16 readUInt16(ushort[] u, int offset)
        {
            byte[] u16bytes = new byte[2];
            Buffer.BlockCopy(BitConverter.GetBytes(u[offset]), 0, u16bytes, 0, 2);
            return BitConverter.ToUInt16(u16bytes, 0);
        }

        public Int16 readInt16(ushort[] u, int offset)
        {
            byte[] i16bytes = new byte[2];
            Buffer.BlockCopy(BitConverter.GetBytes(u[offset]), 0, i16bytes, 0, 2);
            return BitConverter.ToInt16(i16bytes, 0);
        }

        public ushort[] int32ToUshortArray(Int32 val)
        {
            ushort[] arr = new ushort[2];
            byte[] by = BitConverter.GetBytes(val);
            arr[0] = BitConverter.ToUInt16(by, 0);
            arr[1] = BitConverter.ToUInt16(by, 2);
            return arr;
        }

        public int[] readShortToBytes(ushort val)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            int[] result = new int[2];
            result[0] = bytes[0];
            result[1] = bytes[1];
            return result;
        }

        public override bool isConnected()
        {
            return m_port.IsOpen;
        }

        /// <summary>
        /// Reads the ping fields from the sensor.  On failure closes the reader and marks the model as not modbus.
        /// </summary>
        /// <returns></returns>
        public override bool isInSync()
        {
            try
            {
                // The ping read is used as a liveness check. Any exception counts as lost sync and
                // shuts the reader down.
                readRegisters(m_addr, m_pingFieldMap);
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                close();
                m_model.setNotModBus();
                return false;
            }
        }

        /// <summary>
        /// Reads the given monitor fields from the sensor at the given address.  Returns null if the read fails.
        /// </summary>
        public override Hashtable monitor(ushort addr, Hashtable monitorFields)
        {
            try
            {
                return readRegisters(addr, monitorFields);
            }
            catch (Exception)
            {
                // A failed monitor read returns null and, unlike isInSync, leaves the connection
                // open.
                return null;
            }
        }

        /// <summary>
        /// Change the model.  Writes every field with a positive key from the value Hashtable to the sensor.
        /// If you pass a -2 key value, it unlocks the protected registers.  Unless a -1 key value is passed,
        /// the table is then read back from the sensor.
        /// </summary>
        /// <param name="sender"> A sensor model object that raised this event </param>
        /// <param name="e"> holds the hash table of the changed fields </param>
        private void modelChanged(object sender, EventArgs<Hashtable> e )
        {
            Hashtable result = new Hashtable();

            // The event table is copied first so the writes do not enumerate the caller's table
            // while it might change.
            Hashtable h = new Hashtable(e.Value);
            try
            {
                // The ping read happens before any write. If it fails, isInSync closes the reader
                // and nothing is written.
                if (isInSync())
                {
                    foreach (DictionaryEntry field in h)
                    {
                        int key = (int)field.Key;
                        // Keys -1 and -2 are control flags here and are not fields on the sensor.
                        if (key > 0) // negative keys are internal only metadata.
                        {
                                
                            // A key that is missing from the field map gives a null metafield, and
                            // the write then throws into the catch below.
                            MetaField metafield = (MetaField)m_fieldMap[key];

                            // Skip null settings that sensor made in its working model.
                            if (field.Value.GetType() != typeof(float) || 
                                !float.IsNaN(Convert.ToSingle(field.Value)))
                            {
                                writeRegister(metafield, field.Value);
                            }
                        }
                    }
                    // Protected registers are unlocked only after the writes, so the read-back
                    // below already includes them.
                    if (e.Value[-2] != null)
                    {
                        m_readProtected = false;
                    }
                    // Key -1 suppresses the full read-back after writing.
                    if (e.Value[-1] == null)
                    {
                        readRegisters(m_addr, m_fieldMap);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(e.Value);
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Creates a writable size register arrays from any given generic type, and then uploads that data using multiple register
        /// writes or single register writes.
        /// </summary>
        /// <param name="field"></param>
        /// <param name="val"></param>
        public void writeRegister(MetaField field, object val)
        {
            writeRegister(m_addr, field, val);
        }

        /// <summary>
        /// Creates a writable size register arrays from any given generic type, and then uploads that data using multiple register
        /// writes or single register writes.
        /// </summary>
        /// <param name="modbusAddr"></param>
        /// <param name="field"></param>
        /// <param name="val"></param>
        public void writeRegister(ushort modbusAddr, MetaField field, object val)
        {
            MetaField.registerType regType = (MetaField.registerType)field[MetaField.modbusFields.MODBUS_REGISTER_TYPE];
            UInt16 modbusReg = Convert.ToUInt16(field[MetaField.modbusFields.MODBUS_ADDRESS]);

            switch (regType)
            {
                case MetaField.registerType.INT:

                    // Convert throws OverflowException for values outside the range -32768..32767.
                    // The bits are then reinterpreted as unsigned, so -1 is sent as 0xFFFF.
                    short shortVal = Convert.ToInt16(val);
                    // need to convert to unsigned bits to pass through modbus lib.
                    byte[] shortBytes = BitConverter.GetBytes(shortVal);
                    UInt16 registerVal = BitConverter.ToUInt16(shortBytes, 0);

                    WriteSingleRegister(modbusAddr, modbusReg, registerVal);
                    break;

                case MetaField.registerType.UINT:

                    ushort ushortVal = Convert.ToUInt16(val);
                    WriteSingleRegister(modbusAddr, modbusReg, ushortVal);
                    break;

                case MetaField.registerType.FLOAT:
                    // the low word is written first.
                    float floatVal = (float)val;
                    byte[] floatBytes = BitConverter.GetBytes(floatVal);
                    UInt16[] floatRegVal = new UInt16[2] { BitConverter.ToUInt16(floatBytes, 0), 
                        BitConverter.ToUInt16(floatBytes, 2) };
                    WriteMultipleRegisters(modbusAddr, modbusReg, floatRegVal);
                    break;

                case MetaField.registerType.INT32:
                    // This is a direct unbox, so val must be a boxed Int32.
                    Int32 i32Val = (Int32)val;
                    byte[] i32Bytes = BitConverter.GetBytes(i32Val);
                    UInt16[] i32RegVal = new UInt16[2] { BitConverter.ToUInt16(i32Bytes, 0), 
                        BitConverter.ToUInt16(i32Bytes, 2) };
                    WriteMultipleRegisters(modbusAddr, modbusReg, i32RegVal);
                    break;

                case MetaField.registerType.UINT32:
                    UInt32 ui32Val = Convert.ToUInt32(val);
                    byte[] ui32Bytes = BitConverter.GetBytes(ui32Val);
                    UInt16[] ui32RegVal = new UInt16[2] { BitConverter.ToUInt16(ui32Bytes, 0), 
                        BitConverter.ToUInt16(ui32Bytes, 2) };

                    WriteMultipleRegisters(modbusAddr, modbusReg, ui32RegVal);
                    break;

                case MetaField.registerType.BYTEARR:
                    // This type could get used for ipV4, which is actually a string, for sure.
                    // Could also change all metafields for IP to get converted to ASCII in the
                    // software API.  For speed (not that it matters), keep ipv4 as a byte array
                    // of size 4.
                    ByteArrayRetreive bar = (ByteArrayRetreive)val;
                    byte[] hostIpVal = bar.getByteArray();
                    int length = (int)field[MetaField.modbusFields.LENGTH];
                    // LENGTH is in bytes. The byte array from val must hold at least LENGTH bytes
                    // or ToUInt16 throws.
                    UInt16[] hostIpRegVal = new UInt16[(length/2)];
                    for (int i = 0; i < length; i += 2)
                    {

                        hostIpRegVal[i / 2] = BitConverter.ToUInt16(hostIpVal, i);
                    }

                    WriteMultipleRegisters(modbusAddr, modbusReg, hostIpRegVal);
                    break;
            }
        }

        /// <summary>
        /// Writes a single register on the sensor at the reader's address.
        /// </summary>
        /// <param name="modbusReg"></param>
        /// <param name="value"></param>
        protected virtual void WriteSingleRegister(UInt16 modbusReg, UInt16 value)
        {
            m_modbusImp.WriteSingleRegister(modbusReg, value);
        }

        /// <summary>
        /// Writes a single register on the sensor at the given address.
        /// </summary>
        /// <param name="modbusAddr"></param>
        /// <param name="modbusReg"></param>
        /// <param name="value"></param>
        protected virtual void WriteSingleRegister(UInt16 modbusAddr, UInt16 modbusReg, UInt16 value)
        {
            m_modbusImp.WriteSingleRegister(modbusAddr, modbusReg, value);
        }

        /// <summary>
        /// Writes multiple registers on the sensor at the reader's address.
        /// </summary>
        /// <param name="modbusReg"></param>
        /// <param name="arr"></param>
        protected virtual void WriteMultipleRegisters(UInt16 modbusReg, UInt16[] arr)
        {
            m_modbusImp.WriteMultipleRegisters(modbusReg, arr);
        }

        /// <summary>
        /// Writes multiple registers on the sensor at the given address.
        /// </summary>
        /// <param name="modbusAddr"></param>
        /// <param name="modbusReg"></param>
        /// <param name="arr"></param>
        protected virtual void WriteMultipleRegisters(UInt16 modbusAddr, UInt16 modbusReg, UInt16[] arr)
        {
            m_modbusImp.WriteMultipleRegisters(modbusAddr, modbusReg, arr);
        }

        /// <summary>
        /// Reads holding registers from the sensor at the reader's address.
        /// </summary>
        /// <param name="modbusAddr"></param>
        /// <param name="len"></param>
        protected virtual UInt16[] ReadHoldingRegisters(UInt16 modbusAddr, UInt16 len)
        {
            return ReadHoldingRegisters(m_addr, modbusAddr, len);
        }

        /// <summary>
        /// Reads holding registers from the sensor at the given address, in pieces of at most 125 registers.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="modbusAddr"></param>
        /// <param name="len"></param>
        protected virtual UInt16[] ReadHoldingRegisters(UInt16 address, UInt16 modbusAddr, UInt16 len)
        {
            try
            {
                // At most 125 registers are read at a time.
                if (len < 126)
                {
                    return m_modbusImp.ReadHoldingRegisters(address, modbusAddr, len);
                }
                else
                {
                    UInt16[] largeArr = new UInt16[len];
                    UInt16 count = 0;
                    // can also just count modbus addr instead  - single threaded context, or use a second count var
                    while (count < len)
                    {
                        UInt16[] pieceArr = null;
                        // For example, len 300 is read as pieces of 125, 125 and 50, each copied
                        // at byte offset count*2 into one array.
                        if (len - count > 125)
                        {
                            pieceArr = m_modbusImp.ReadHoldingRegisters(address, (UInt16) (modbusAddr + count), 125);
                            Buffer.BlockCopy(pieceArr, 0, largeArr, count * 2, 250);
                            count += 125;
                        }
                        else
                        {
                            pieceArr = m_modbusImp.ReadHoldingRegisters(address, (UInt16) (modbusAddr + count), (UInt16) (len - count));
                            Buffer.BlockCopy(pieceArr, 0, largeArr, count * 2, (len - count) * 2);
                            count += (UInt16) (len - count);
                        }
                    }

                    return largeArr;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error when trying to read modbus address holding registers " +
                    modbusAddr + " length " + len);
                // The exception is rethrown so that callers such as init and isInSync can close
                // the reader.
                throw e;
            }
        }



        /// <summary>
        /// Reads input registers from the sensor at the reader's address.
        /// </summary>
        /// <param name="modbusAddr"></param>
        /// <param name="len"></param>
        protected virtual UInt16[] ReadInputRegisters(UInt16 modbusAddr, UInt16 len)
        {
            return ReadInputRegisters(m_addr, modbusAddr, len);
        }

        /// <summary>
        /// Reads input registers from the sensor at the given address, in pieces of at most 125 registers.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="modbusAddr"></param>
        /// <param name="len"></param>
        protected virtual UInt16[] ReadInputRegisters(UInt16 address, UInt16 modbusAddr, UInt16 len)
        {
            try
            {
                //At most 125 registers are read at a time.
                if (len < 126)
                {
                    return m_modbusImp.ReadInputRegisters(address, modbusAddr, len);
                }
                else
                {
                    UInt16[] largeArr = new UInt16[len];
                    UInt16 count = 0;
                    while (count < len)
                    {
                        UInt16[] pieceArr = null;
                        if (len - count > 125)
                        {
                            pieceArr = m_modbusImp.ReadInputRegisters(address, (UInt16)(modbusAddr + count), 125);
                            Buffer.BlockCopy(pieceArr, 0, largeArr, count * 2, 250);
                            count += 125;
                        }
                        else
                        {
                            pieceArr = m_modbusImp.ReadInputRegisters(address, (UInt16)(modbusAddr + count), (UInt16)(len - count));
                            Buffer.BlockCopy(pieceArr, 0, largeArr, count * 2, (len - count) * 2);
                            count += (UInt16)(len - count);
                        }
                    }
                    return largeArr;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error when trying to read modbus address input registers " +
                    modbusAddr + " length " + len);
                throw e;
            }
        }

        public class ModbusAddrComparer : IComparer
        {
            public int Compare(object x, object y) // x and y are set to us to MetaField
            {
                int first = (int)((MetaField)x)[MetaField.modbusFields.MODBUS_ADDRESS];
                int second = (int)((MetaField)y)[MetaField.modbusFields.MODBUS_ADDRESS];
                if (first > second) return 1;
                else if (first == second) return 0;
                else return -1;
            }
        }

        private class ModbusImpl : ModbusInterface
        {
            private IModbusSerialMaster m_master;
            private ushort m_addr;
            public ModbusImpl(IModbusSerialMaster master, UInt16 addr)
            {
                m_master = master;
                m_addr = addr;
                // The read timeout is 200 ms for every request made through this master.
                m_master.Transport.ReadTimeout = 200;
            }
            public void WriteSingleRegister(UInt16 modbusAddr, UInt16 value)
            {
                // The lock serialises requests, because the polling reads and the writes triggered
                // by events share one serial master.
                lock (this)
                {
                    // The slave address is cast to byte, so only the low 8 bits of the address are
                    // used.
                    m_master.WriteSingleRegister((byte)m_addr, modbusAddr, value);
                }
            }
            public void WriteSingleRegister(UInt16 addr, UInt16 modbusAddr, UInt16 value)
            {
                lock (this)
                {
                    m_master.WriteSingleRegister((byte)addr, modbusAddr, value);
                }
            }
            public void WriteMultipleRegisters(UInt16 modbusAddr, UInt16[] arr)
            {
                lock (this)
                {
                    m_master.WriteMultipleRegisters((byte)m_addr, modbusAddr, arr);
                }
            }
            public void WriteMultipleRegisters(UInt16 addr, UInt16 modbusAddr, UInt16[] arr)
            {
                lock (this)
                {
                    m_master.WriteMultipleRegisters((byte)addr, modbusAddr, arr);
                }
            }
            public UInt16[] ReadHoldingRegisters(UInt16 modbusAddr, UInt16 len)
            {
                lock (this)
                {
                    return m_master.ReadHoldingRegisters((byte)m_addr, modbusAddr, len);
                }
            }
            public UInt16[] ReadHoldingRegisters(UInt16 addr,UInt16 modbusAddr, UInt16 len)
            {
                lock (this)
                {
                    return m_master.ReadHoldingRegisters((byte)addr, modbusAddr, len);
                }
            }
            public UInt16[] ReadInputRegisters(UInt16 modbusAddr, UInt16 len)
            {
                lock (this)
                {
                    return m_master.ReadInputRegisters((byte)m_addr, modbusAddr, len);
                }
            }
            public UInt16[] ReadInputRegisters(UInt16 addr,UInt16 modbusAddr, UInt16 len)
            {
                lock (this)
                {
                    return m_master.ReadInputRegisters((byte)addr, modbusAddr, len);
                }
            }
            public void setAddress(ushort addr)
            {
                m_addr = addr;
            }
        }
    }
}
