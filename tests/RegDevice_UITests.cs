/*
 * Plays the device service in-process: each test opens the named pipe server, lets RegDevice_UI
 * connect to it, and drives it with length-prefixed frames through StreamString. Each test then
 * checks what RegDevice_UI sends back and what it raises as MessageEvent and BaloonEvent. Events
 * are queued in a blocking collection and awaited with a five-second limit. Connect and Dispose
 * share the server field. ToolPipeMessages calls the private ProcessMessage by reflection instead
 * of using the pipe.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuaviNor;
using Xunit;

/// <summary>
/// The device service's pipe name is fixed, so these tests run one at a time, as one class.
/// </summary>
public class RegDevice_UITests : IDisposable
{
    NamedPipeServerStream server;
    StreamString service;
    BlockingCollection<string> events = new BlockingCollection<string>();

    RegDevice_UI Connect(string greeting)
    {
        server = new NamedPipeServerStream("iritech_SDK_Srvc_Srv", PipeDirection.InOut, 1, PipeTransmissionMode.Byte);
        // The server must be listening before the constructor runs. The greeting is written from
        // this task so that the constructor is not blocked, and ErrorPaths shows that the greeting
        // decides whether the client counts as connected.
        Task greeted = Task.Run(() =>
        {
            server.WaitForConnection();
            service = new StreamString(server);
            service.WriteString(greeting);
        });
        RegDevice_UI regDevice = new RegDevice_UI();
        // Waiting here ensures that service is set before any test reads from it or writes to it.
        greeted.Wait();
        regDevice.MessageEvent += (message, msgObj) => events.Add(message + " " + msgObj);
        regDevice.BaloonEvent += message => events.Add("Baloon " + message);
        return regDevice;
    }

    string NextEvent()
    {
        // TryTake gives false after 5000 ms with no event, so a missing event fails the test
        // instead of hanging it.
        Assert.True(events.TryTake(out string e, 5000));
        return e;
    }

    public void Dispose()
    {
        server?.Dispose();
    }

    [Fact]
    public void ReportsToTheService()
    {
        RegDevice_UI regDevice = Connect("Report to iritech Service");
        Assert.Equal("STATUS:", service.ReadString());
        Assert.True(regDevice.isConnected2Service());

        service.WriteString("ST_RESPONSE:Stat-1,Reg-0,Port-11100Level");
        // The status reply is handled asynchronously, so this polls for up to five seconds until
        // the port is filled in. Stat-1 then reads as ready and Reg-0 as not registered.
        SpinWait.SpinUntil(() => regDevice.RD_Port() != "", 5000);
        Assert.Equal("11100", regDevice.RD_Port());
        Assert.True(regDevice.isDeviceReady());
        Assert.False(regDevice.isDeviceRegistered());

        service.WriteString("MSG:hello");
        Assert.Equal("Baloon hello", NextEvent());
        // The bytes 0,10 are the length, followed by the ten UTF-16 bytes of MSG:!, making 12
        // bytes. Writing 5 and then 7 bytes with a pause between them checks that a frame split
        // mid-body still yields one message.
        byte[] frame = new byte[] { 0, 10 }.Concat(Encoding.Unicode.GetBytes("MSG:!")).ToArray();
        server.Write(frame, 0, 5);
        Thread.Sleep(100);
        server.Write(frame, 5, 7);
        Assert.Equal("Baloon !", NextEvent());
        service.WriteString("REG:done");
        Assert.Equal("Baloon done", NextEvent());
        service.WriteString("REG_PIN?");
        // REG_PIN? surfaces as a MessageEvent named GET_IPIN with no text after it.
        Assert.Equal("GET_IPIN ", NextEvent());

        regDevice.Send2Service("PIN:1234");
        Assert.Equal("PIN:1234", service.ReadString());
        regDevice.Dispose();
    }

    [Fact]
    public void ErrorPaths()
    {
        RegDevice_UI wrongPeer = Connect("Hello");
        Assert.False(wrongPeer.isConnected2Service());
        wrongPeer.Dispose();
        // The server allows one instance, so it must be disposed before Connect creates the next
        // one.
        server.Dispose();

        RegDevice_UI regDevice = Connect("Report to iritech Service");
        Assert.Equal("STATUS:", service.ReadString());
        service.WriteString("REG_PIN?");
        service.WriteString("MSG:next");
        Assert.Equal("Baloon next", NextEvent());

        // After KIll APP:: the client closes the pipe. The service's next read gives an empty
        // string, and isConnected2Service turns false.
        service.WriteString("KIll APP::");
        Assert.Equal("", service.ReadString());
        Assert.True(SpinWait.SpinUntil(() => !regDevice.isConnected2Service(), 5000));
        regDevice.Dispose();
    }

    [Fact]
    public void ToolPipeMessages()
    {
        RegDevice_UI regDevice = new RegDevice_UI();
        object image = null;
        regDevice.MessageEvent += (message, msgObj) =>
        {
            events.Add(message + " " + msgObj);
            image = msgObj;
        };
        MethodInfo processMessage = typeof(RegDevice_UI).GetMethod("ProcessMessage", BindingFlags.Instance | BindingFlags.NonPublic);

        var png = new MemoryStream();
        new Bitmap(3, 2).Save(png, ImageFormat.Png);
        processMessage.Invoke(regDevice, new object[] { "IMAGE:" + Convert.ToBase64String(png.ToArray()) });
        Assert.StartsWith("IMAGE ", NextEvent());
        Assert.Equal(new Size(3, 2), ((Bitmap)image).Size);

        // Invalid base64 raises neither an exception nor an event, so only the five mapped events
        // follow. MULTI_CAPTURE is reported as GRP_CAPTURE, and SELECT_IRIS is accepted without a
        // colon.
        processMessage.Invoke(regDevice, new object[] { "IMAGE:not base64!" });
        foreach (string message in new[] { "CAPTURE_DONE:1", "MSG:2", "STATUS:3", "MULTI_CAPTURE:4", "SELECT_IRIS5" })
        {
            processMessage.Invoke(regDevice, new object[] { message });
        }
        Assert.Equal(new[] { "CAPTURE_DONE 1", "MSG 2", "STATUS 3", "GRP_CAPTURE 4", "SELECT_IRIS 5" }, events.ToArray());
        regDevice.Dispose();
    }
}
