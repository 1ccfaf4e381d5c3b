using System;
using System.IO;
using System.Text;


/// <summary>
/// Each frame is a two-byte big-endian length followed by that many UTF-16 little-endian bytes.
/// </summary>
public class StreamString
{
    private Stream ioStream;
    private UnicodeEncoding streamEncoding;

    public StreamString(Stream ioStream)
    {
        this.ioStream = ioStream;
        streamEncoding = new UnicodeEncoding();
    }

    public string ReadString()
    {
        try
        {
            int len = 0;

            // Bytes 0x01 0x02 give a length of 258. At end of stream ReadByte returns -1, which
            // makes the length negative. ReadBytes then throws, and the method returns
            // an empty string.
            len = ioStream.ReadByte() * 256;
            len += ioStream.ReadByte();
            var inBuffer = new BinaryReader(ioStream).ReadBytes(len);

            return streamEncoding.GetString(inBuffer);
        }
        catch (Exception ex)
        {
            return "";
        }
    }

    public int WriteString(string outString)
    {
        try
        {

            byte[] outBuffer = streamEncoding.GetBytes(outString);
            int len = outBuffer.Length;
            // The length is capped at 65534, the largest even value two bytes can hold, so no
            // UTF-16 code unit is split.
            if (len > UInt16.MaxValue - 1)
            {
                len = UInt16.MaxValue - 1;
            }
            ioStream.WriteByte((byte)(len / 256));
            ioStream.WriteByte((byte)(len & 255));
            ioStream.Write(outBuffer, 0, len);
            ioStream.Flush();

            // The count includes the two header bytes, so "hi" gives 4 + 2 = 6.
            return len + 2;
        }
        catch (Exception ex)
        {
            return 0;
        }
    }
}
