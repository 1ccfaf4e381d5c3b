/*
 * Fixes the StreamString frame as a two-byte big-endian length followed by that many UTF-16
 * little-endian bytes, and checks that a frame is still read correctly when it arrives in pieces.
 */
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class StreamStringTests
{
    [Fact]
    public void FramesAreALengthAndUtf16Bytes()
    {
        var ms = new MemoryStream();
        Assert.Equal(6, new StreamString(ms).WriteString("hi"));
        Assert.Equal(new byte[] { 0, 4, (byte)'h', 0, (byte)'i', 0 }, ms.ToArray());
        ms.Position = 0;
        Assert.Equal("hi", new StreamString(ms).ReadString());
        // Reading again at the end of the stream gives an empty string.
        Assert.Equal("", new StreamString(ms).ReadString());

        var body = Enumerable.Repeat((byte)'a', 258).ToArray();
        // The length bytes 1,2 give 1*256+2 = 258, so the 258 bytes of 'a' decode as 129
        // characters of U+6161.
        ms = new MemoryStream(new byte[] { 1, 2 }.Concat(body).ToArray());
        Assert.Equal(new string('\u6161', 129), new StreamString(ms).ReadString());

        ms = new MemoryStream();
        // 40000 characters would need 80000 bytes, but the written length is capped at 65534
        // (bytes 255,254), so the stream holds 65536 bytes.
        new StreamString(ms).WriteString(new string('x', 40000));
        Assert.Equal(2 + 65534, ms.Length);
        Assert.Equal(new byte[] { 255, 254 }, ms.ToArray().Take(2));
    }

    [Fact]
    public void AFrameMayArriveInChunks()
    {
        using (var reader = new AnonymousPipeServerStream(PipeDirection.In))
        using (var writer = new AnonymousPipeClientStream(PipeDirection.Out, reader.ClientSafePipeHandle))
        {
            Task.Run(() =>
            {
                writer.Write(new byte[] { 0, 4, (byte)'h', 0 }, 0, 4);
                Thread.Sleep(100);
                writer.Write(new byte[] { (byte)'i', 0 }, 0, 2);
            });
            Assert.Equal("hi", new StreamString(reader).ReadString());
        }
    }
}
