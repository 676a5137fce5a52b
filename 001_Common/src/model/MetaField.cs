using System.Collections;

namespace Common.model
{
    /// <summary>
    /// One field's definition, keyed by the enums below; an unset key reads as null.
    /// </summary>
    public class MetaField : Hashtable
    {
        /// <summary>
        /// Flag keys such as IS_PING hold 1 when set and are absent otherwise, so a lookup of an
        /// unset flag gives null.
        /// </summary>
        public enum modbusFields
        {
            IS_PING,
            IS_MONITOR,
            LOGICAL_ADDRESS,
            MODBUS_ADDRESS,
            MODBUS_REGISTER_TYPE,
            LENGTH,
            LOGICAL_ID,
            PROTECTED,
            IS_READ_ONLY,
            ROW_NUMBER,
            NAME,
            TYPE,
            OPTIONS,
            OPTION_MAPPINGS,
            WARNING,
            WARNING_DEPENDENCY
        };

        /// <summary>
        /// INT and UINT take one register; FLOAT, INT32, UINT32 and IPV4 take two. ASCII and
        /// BYTEARR take LENGTH bytes, two per register.
        /// </summary>
        public enum registerType { FLOAT, INT32, IPV4, UINT32, INT, UINT, ASCII, BYTEARR };

        public enum fieldType
        {
            OPTION,
            TIME,
            BUTTON,
            NUMERIC_INT,
            NUMERIC_FLOAT,
            STRING,
            IPV4_ADDR,
            HEX,
            NUMERIC_UINT,
            NUMERIC_UINT32
        };

        public enum logFields { TYPE };
    }
}
