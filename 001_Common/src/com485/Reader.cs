using System.Collections;

namespace Common.com485
{
    /// <summary>
    /// A connection to a sensor: opens it, keeps it in sync and reads its fields.
    /// </summary>
    public abstract class Reader
    {
        public abstract void close();

        public abstract void connect();

        public abstract void setAddress(ushort addr);

        public abstract void test_connect();

        public abstract Hashtable getFieldMap();

        public abstract bool isConnected();

        public abstract bool isInSync();

        public abstract Hashtable monitor(ushort addr, Hashtable monitorFields);
    }
}
