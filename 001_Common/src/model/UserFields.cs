using System.Collections;
using System.Collections.Generic;

namespace Common.model
{
    /// <summary>
    /// The register schema: every field the detectors know, where each model and firmware version
    /// keeps it, and what each model offers.
    /// </summary>
    public static class UserFields
    {
        /// <summary>
        /// Logical id of each field.
        /// </summary>
        public enum logicalFieldsEnum
        {
            MODEL = 1,
            SERIAL_NUMBER = 2,
            CAMERA_IP = 3,
            CLOCK = 4,
            ALARM_DELAY = 5,
            GAIN = 6,
            OUTPUT_MODE = 7,
            SENSITIVITY = 8,
            ALARM_COUNT_LIMIT = 9,
            RESET_ALARM = 10,
            UNLOCK = 11,
            CALIBRATION = 12,
            ALARM_STATUS = 1280
        };

        public enum modelMetadataEnum { HAS_VIDEO, IS_UV };

        /// <summary>
        /// These are the fallback when the model string cannot be parsed into a model and a
        /// version.
        /// </summary>
        public const string defaultModel = "DT100";
        public const int defaultVersion = 1;

        /// <summary>
        /// Logical id → MetaField.
        /// </summary>
        public static Hashtable modbusMap = new Hashtable();

        /// <summary>
        /// Model name → firmware version → (logical id → register address). A version holds only
        /// what changes from the one before it; -1 removes a field.
        /// </summary>
        public static Hashtable logicalMap = new Hashtable();

        /// <summary>
        /// Model name → metadata keyed by modelMetadataEnum.
        /// </summary>
        public static Hashtable modelMap = new Hashtable();

        static UserFields()
        {
            // MODEL also gets an address on the field itself, not only through logicalMap. Its
            // string decides which model and version map applies, so it has to be readable before
            // any map is chosen.
            MetaField model = add(logicalFieldsEnum.MODEL, "Model", MetaField.fieldType.STRING, MetaField.registerType.ASCII, 16);
            model[MetaField.modbusFields.MODBUS_ADDRESS] = 0;
            add(logicalFieldsEnum.SERIAL_NUMBER, "Serial Number", MetaField.fieldType.HEX, MetaField.registerType.BYTEARR, 8);
            add(logicalFieldsEnum.CAMERA_IP, "Camera IP Address", MetaField.fieldType.IPV4_ADDR, MetaField.registerType.IPV4, 0);
            MetaField status = add(logicalFieldsEnum.ALARM_STATUS, "Alarm Status", MetaField.fieldType.NUMERIC_INT, MetaField.registerType.INT, 0);
            status[MetaField.modbusFields.IS_PING] = 1;
            status[MetaField.modbusFields.IS_MONITOR] = 1;
            // Only the fields added so far become read-only: MODEL, SERIAL_NUMBER, CAMERA_IP and
            // ALARM_STATUS. Moving an add above this loop makes that field read-only, and
            // read-only fields are read as input registers.
            foreach (MetaField readOnly in modbusMap.Values)
            {
                readOnly[MetaField.modbusFields.IS_READ_ONLY] = 1;
            }

            MetaField clock = add(logicalFieldsEnum.CLOCK, "Detector Clock", MetaField.fieldType.TIME, MetaField.registerType.BYTEARR, 6);
            clock[MetaField.modbusFields.IS_PING] = 1;
            add(logicalFieldsEnum.ALARM_DELAY, "Alarm Delay (s)", MetaField.fieldType.NUMERIC_INT, MetaField.registerType.INT, 0);
            add(logicalFieldsEnum.GAIN, "Gain", MetaField.fieldType.NUMERIC_FLOAT, MetaField.registerType.FLOAT, 0);
            MetaField output = add(logicalFieldsEnum.OUTPUT_MODE, "Output Mode", MetaField.fieldType.OPTION, MetaField.registerType.INT, 0);
            output[MetaField.modbusFields.OPTIONS] = new string[] { "Relay", "4-20 mA", "Relay and 4-20 mA" };
            // The register value for an option sits at the same index in OPTION_MAPPINGS: "4-20
            // mA" writes 1. Both arrays must keep the same length.
            output[MetaField.modbusFields.OPTION_MAPPINGS] = new int[] { 0, 1, 2 };
            add(logicalFieldsEnum.SENSITIVITY, "Sensitivity", MetaField.fieldType.NUMERIC_UINT, MetaField.registerType.UINT, 0);
            add(logicalFieldsEnum.ALARM_COUNT_LIMIT, "Alarm Count Limit", MetaField.fieldType.NUMERIC_UINT32, MetaField.registerType.UINT32, 0);

            MetaField reset = add(logicalFieldsEnum.RESET_ALARM, "Alarm Reset", MetaField.fieldType.BUTTON, MetaField.registerType.INT, 0);
            reset[MetaField.modbusFields.OPTIONS] = new int[] { (int)logicalFieldsEnum.RESET_ALARM };
            reset[MetaField.modbusFields.OPTION_MAPPINGS] = new short[] { 1 };
            reset[MetaField.modbusFields.WARNING] = new string[] { "The detector is in alarm. Reset the alarm?", "Alarm Reset" };
            // The value is a short because INT registers decode to boxed shorts. A boxed int 1
            // would not equal a boxed short 1.
            reset[MetaField.modbusFields.WARNING_DEPENDENCY] = new object[] { (int)logicalFieldsEnum.ALARM_STATUS, (short)1 };
            MetaField unlock = add(logicalFieldsEnum.UNLOCK, "Unlock Protected Settings", MetaField.fieldType.BUTTON, MetaField.registerType.INT, 0);
            unlock[MetaField.modbusFields.OPTIONS] = new int[] { -2 };
            unlock[MetaField.modbusFields.OPTION_MAPPINGS] = new short[] { 1 };
            MetaField calibration = add(logicalFieldsEnum.CALIBRATION, "Calibration", MetaField.fieldType.NUMERIC_INT, MetaField.registerType.INT, 0);
            calibration[MetaField.modbusFields.PROTECTED] = 1;

            // Each address must leave room for the field's width. MODEL's 16 bytes fill 0–7 and
            // SERIAL_NUMBER's 8 bytes fill 8–11. CLOCK's 6 bytes fill 100–102 and GAIN's float
            // fills 104–105.
            Hashtable addresses = new Hashtable();
            addresses[(int)logicalFieldsEnum.MODEL] = 0;
            addresses[(int)logicalFieldsEnum.SERIAL_NUMBER] = 8;
            addresses[(int)logicalFieldsEnum.CAMERA_IP] = 12;
            addresses[(int)logicalFieldsEnum.ALARM_STATUS] = 14;
            addresses[(int)logicalFieldsEnum.CLOCK] = 100;
            addresses[(int)logicalFieldsEnum.ALARM_DELAY] = 103;
            addresses[(int)logicalFieldsEnum.GAIN] = 104;
            addresses[(int)logicalFieldsEnum.OUTPUT_MODE] = 106;
            addresses[(int)logicalFieldsEnum.SENSITIVITY] = 107;
            addresses[(int)logicalFieldsEnum.ALARM_COUNT_LIMIT] = 108;
            addresses[(int)logicalFieldsEnum.RESET_ALARM] = 110;
            addresses[(int)logicalFieldsEnum.UNLOCK] = 111;
            addresses[(int)logicalFieldsEnum.CALIBRATION] = 112;
            // Sorted so that patches apply in ascending version order. Version 1 must be the full
            // table, because later versions only change entries.
            SortedDictionary<int, Hashtable> versions = new SortedDictionary<int, Hashtable>();
            versions[1] = addresses;

            Hashtable plain = new Hashtable();
            plain[modelMetadataEnum.HAS_VIDEO] = false;
            plain[modelMetadataEnum.IS_UV] = false;
            Hashtable video = new Hashtable();
            video[modelMetadataEnum.HAS_VIDEO] = true;
            video[modelMetadataEnum.IS_UV] = true;
            modelMap[defaultModel] = plain;
            modelMap["DT200"] = video;
            logicalMap[defaultModel] = versions;
            // Both models share one versions object, so a patch added for one model changes the
            // other as well.
            logicalMap["DT200"] = versions;
        }

        /// <summary>
        /// Adds a field with the next row number; length is in bytes and only set when not 0.
        /// </summary>
        private static MetaField add(logicalFieldsEnum id, string name, MetaField.fieldType type,
            MetaField.registerType registerType, int length)
        {
            MetaField field = new MetaField();
            field[MetaField.modbusFields.LOGICAL_ID] = (int)id;
            field[MetaField.modbusFields.NAME] = name;
            field[MetaField.modbusFields.TYPE] = type;
            field[MetaField.modbusFields.MODBUS_REGISTER_TYPE] = registerType;
            // Row numbers follow the order of add, starting at 0. Because the number is the map's
            // count, each id must be added only once; a repeated id replaces its entry without
            // raising the count.
            field[MetaField.modbusFields.ROW_NUMBER] = modbusMap.Count;
            if (length != 0)
            {
                field[MetaField.modbusFields.LENGTH] = length;
            }
            modbusMap[(int)id] = field;
            return field;
        }

        /// <summary>
        /// Whether the model's detector is ultraviolet; false when the model is not known.
        /// </summary>
        public static bool isUV(Hashtable modelMetadata)
        {
            // An unknown model gives null metadata, and casting a missing entry to bool would
            // throw, so both cases are checked first.
            return modelMetadata != null && modelMetadata[modelMetadataEnum.IS_UV] != null &&
                (bool)modelMetadata[modelMetadataEnum.IS_UV];
        }
    }
}
