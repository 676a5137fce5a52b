namespace Common.com485
{
    /// <summary>
    /// A value that is written to the sensor as raw bytes.
    /// </summary>
    public interface ByteArrayRetreive
    {
        byte[] getByteArray();
    }
}
