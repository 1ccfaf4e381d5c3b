/*
 * Links a UI process to a device service over two named pipes: it hosts a server pipe that one
 * client tool connects to, and it holds a client connection to the service. Both pipes carry
 * messages framed as a two-byte big-endian length followed by UTF-16 bytes. On the server side,
 * three threads share the PipeRead and PipeWrite strings as inbound and outbound buffers, and the
 * accept loop sends inbound text through ProcessMessage to MessageEvent. The client side is
 * connected by PreparePipe from the constructor and again from a 20-second timer, and its reader
 * thread updates devReady, devRegistered and port from status replies. Dispose sets stopping,
 * briefly connects to its own server pipe so the accept loop can exit, then closes and ends
 * everything.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO.Pipes;
using System.Drawing;
using System.IO;
using System.Timers;

namespace QuaviNor
{
    public class RegDevice_UI : IDisposable
    {
        /// <summary>
        /// The current server pipe instance, replaced by the accept loop for each new client; the
        /// reader and writer threads check it for null and connection on every pass.
        /// </summary>
        NamedPipeServerStream server;

        /// <summary>
        /// Rebuilt by every PreparePipe call, so other methods may see a fresh, not yet connected
        /// instance.
        /// </summary>
        NamedPipeClientStream pipeClient;
        /// <summary>
        /// stream wraps the server pipe and ss wraps the client pipe to the service.
        /// </summary>
        private StreamString stream;
        private StreamString ss;

        Thread pipeSrv;
        Thread readThrd;

        /// <summary>
        /// Set only after the service's greeting string is read; cleared at the start of each
        /// reconnect and on any write failure.
        /// </summary>
        bool pipeReady;
        private bool devReady;
        private bool devRegistered;

        /// <summary>
        /// Holds the text between "Port-" and "Level" in the last status reply; empty until the
        /// first reply arrives.
        /// </summary>
        string port = "";

        System.Timers.Timer aTimer;
        /// <summary>
        /// The three server threads and the accept loop check this only at the end of a pass, so
        /// they stop within one loop cycle of Dispose.
        /// </summary>
        private bool stopping;
        /// <summary>
        /// Last reported value of pipeReady, so the timer raises the SERVICE event only when the
        /// state changes.
        /// </summary>
        private bool oldPipeReady;

        /// <summary>
        /// Holds one pending outgoing message for the server pipe; the writer thread clears it as
        /// soon as it takes the text.
        /// </summary>
        string PipeWrite = "";
        /// <summary>
        /// Inbound text appended by the server reader thread and cleared by ProcessMessage.
        /// </summary>
        string PipeRead = "";
        string PipeClRead = "";


        public delegate void ProcessEventHandler();
        public delegate void BaloonEventHandler(string message);
        public delegate void MessageEventHandler(String message, object msgObj);
        public delegate void ServiceStopEventHandler();

        public event MessageEventHandler MessageEvent;
        public event BaloonEventHandler BaloonEvent;
        public event ServiceStopEventHandler ServiceStopEvent;
        public event ProcessEventHandler ProcessEvents;
        /// <summary>
        /// The server threads start first, then one immediate connection attempt to the service is
        /// made, and the timer retries after that.
        /// </summary>
        public RegDevice_UI()
        {
            stopping = false;
            StartServer();

            PreparePipe();


            aTimer = new System.Timers.Timer(20000);

            // Hook up the Elapsed event for the timer. 
            aTimer.Elapsed += OnTimedEvent;
            aTimer.Enabled = true;
        }

        public string RD_Port()
        {
            return port;
        }

        public bool isDeviceRegistered()
        {
            return devRegistered;
        }

        public bool isDeviceReady()
        {
            return devReady;
        }
        public bool isConnected2Service()
        {
            // Both checks are needed: the stream can be connected before the greeting has been
            // seen.
            return pipeClient.IsConnected && pipeReady;
        }

        public void Send2Service(string data)
        {
            // Text is dropped silently when the pipe is not ready or the text is empty.
            PipeWriteCl(data);
        }


        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            aTimer.Interval = 20000;
            // A lost or never-made connection is retried once per tick.
            if(pipeClient == null || pipeClient.IsConnected == false)
            {
                PreparePipe();
            }

            if(pipeReady)
            {
                // Polls the service; the reply is handled by the reader thread's ST_RESPONSE
                // branch, which refreshes devReady, devRegistered and port.
                PipeWriteCl("STATUS:");
            }

            // For example, the first tick after a successful connection raises SERVICE with true,
            // and later ticks raise nothing until the state changes.
            if(oldPipeReady != pipeReady)
            {
                oldPipeReady = pipeReady;
                MessageEvent("SERVICE", pipeReady );
            }
        }

        private void PreparePipe()
        {
            // Cleared first so PipeWriteCl refuses to write while the new pipe is being set up.
            pipeReady = false;
            pipeClient = new NamedPipeClientStream(".",
                                "iritech_SDK_Srvc_Srv",
                                PipeDirection.InOut,
                                PipeOptions.Asynchronous,
                                System.Security.Principal.TokenImpersonationLevel.Impersonation);

            try
            {
                // Waits at most 100 ms; a timeout throws into the outer catch, leaving pipeReady
                // false until the next tick.
                pipeClient.Connect(100);

                ss = new StreamString(pipeClient);
                // The first framed string must be the service's greeting; any other reply closes
                // the pipe without starting a reader.
                if (ss.ReadString() == "Report to iritech Service")
                {
                    pipeReady = true;

                    // Polls every 50 ms until the pipe disconnects. Branches test Contains rather
                    // than a prefix, and in this order, so a message holding both "REG_PIN?" and
                    // "REG:" takes the first branch.
                    readThrd = new Thread(() =>
                    {
                        while (true)
                        {
                            if (pipeClient == null || !pipeClient.IsConnected)
                                break;

                            try
                            {
                                PipeClRead = ss.ReadString();
                                if (PipeClRead.Contains("REG_PIN?"))
                                {
                                    // A PIN request is passed on only while the device is reported
                                    // ready.
                                    if(devReady && pipeClient.IsConnected)
                                        MessageEvent("GET_IPIN", null);
                                }
                                else if(PipeClRead.Contains("REG:"))
                                {
                                    string msg = PipeClRead.Replace("REG:","");
                                    BaloonEvent(msg);
                                }
                                else if (PipeClRead.Contains("MSG:"))
                                {
                                    BaloonEvent(PipeClRead.Replace("MSG:", ""));
                                }
                                else if (PipeClRead.Contains("KIll APP::"))
                                {
                                    // Ends the thread directly, skipping the close after the loop.
                                    pipeClient.Close();
                                    return;
                                }
                                else if (PipeClRead.Contains("ST_RESPONSE:"))
                                {
                                    string msg = PipeClRead.Replace("ST_RESPONSE:", "");
                                    // Example: "Stat-1,Reg-0,Port-COM3,Level-2" gives devReady
                                    // true, devRegistered false, and after the two Substring calls
                                    // port "COM3,".
                                    devReady = msg.Contains("Stat-1");
                                    devRegistered = msg.Contains("Reg-1");

                                    port = msg.Substring(msg.IndexOf("Port-") + 5);
                                    // If "Level" is missing, IndexOf returns -1 and Substring
                                    // throws; the catch swallows it, leaving port at the text
                                    // after "Port-".
                                    port = port.Substring(0, port.IndexOf("Level"));
                                    this.PipeClRead = "";
                                }
                            }
                            catch (Exception ex)
                            {
                            }

                            Thread.Sleep(50);
                        }   // While(true)
                        pipeClient.Close();
                    });
                    readThrd.Start();

                    // Requests status right after the handshake instead of waiting for the first
                    // timer tick.
                    PipeWriteCl("STATUS:");
                }
                else
                {
                    pipeClient.Close();
                }
            }
            catch (Exception ex)
            {
                pipeReady = false;
            }
        }

        void PipeWriteCl(string msg)
        {
            try
            {
                if (pipeClient != null && pipeClient.IsConnected && pipeReady && msg.Length > 0)
                {
                    ss.WriteString(msg);
                }
            }
            catch (Exception ex)
            {
                // Writes and timer status polls stop until PreparePipe succeeds again.
                pipeReady = false;
            }
        }



        /// <summary>
        /// The order matters: the timer stops first so it cannot reconnect, stopping is set, and
        /// then the accept loop is woken.
        /// </summary>
        public void Dispose()
        {
            aTimer.Enabled = false;
            stopping = true;
            Thread.Sleep(5);

            // Connecting to the same pipe name as the server ends its blocking WaitForConnection;
            // the loop then sees the client leave, closes, and breaks on stopping.
            NamedPipeClientStream tmpPipeClient = new NamedPipeClientStream(".",
                                "iritech_SDK_TOOLS");
            try
            {
                tmpPipeClient.Connect(10);
            }
            catch (Exception ex)
            {

            }
            Thread.Sleep(5);
            tmpPipeClient.Close();

            if (pipeClient.IsConnected)
                pipeClient.Close();

            if (server != null && server.IsConnected)
                server.Close();

            // Gives the worker threads, which sleep 50 ms per pass, time to notice stopping before
            // any are forced to end.
            Thread.Sleep(60);
            if (pipeSrv != null && pipeSrv.IsAlive)
            {
                pipeSrv.Abort();
            }

            if (readThrd != null && readThrd.IsAlive)
            {
                readThrd.Abort();
            }

            if (pipeClient != null)
            {
                pipeClient.Dispose();
            }
            if (server != null)
            {
                server.Dispose();
            }
            Thread.Sleep(5);
        }

        /// <summary>
        /// Runs three threads: an accept loop that dispatches messages, a reader that fills
        /// PipeRead, and a writer that drains PipeWrite.
        /// </summary>
        private void StartServer()
        {
            // Server
            pipeSrv = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // A new instance is created for each client, allowing up to three
                        // instances in message mode.
                        server = new NamedPipeServerStream("iritech_SDK_TOOLS",
                                            PipeDirection.InOut,
                                            3, PipeTransmissionMode.Message,
                                            PipeOptions.Asynchronous);

                        // Wait for a client to connect
                        server.WaitForConnection();

                        if (server.IsConnected)
                        {
                            stream = new StreamString(server);
                            // The greeting is sent to each client as soon as it connects.
                            stream.WriteString("Report to iritech Tool");
                        }

                        // Checks for buffered input every 2 ms and calls ProcessEvents on each
                        // pass while the client stays connected.
                        while (server.IsConnected)
                        {
                            if(server.IsMessageComplete && PipeRead.Length > 0)
                            {
                                ProcessMessage(PipeRead);
                            }

                            Thread.Sleep(2);


                            ProcessEvents();
                        }

                        // After the client leaves, ServiceStopEvent fires and the loop waits for
                        // the next client unless stopping is set.
                        if (!server.IsConnected)
                        {
                            ServiceStopEvent();
                        }
                        server.Close();

                        if (stopping)
                            break;
                    }
                }
                catch (Exception ex)
                {
                }
            });
            pipeSrv.Start();

            // Thread: to read data receievd by the server
            Thread pipeServerReadThrd = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        if (server != null && server.IsConnected)
                        {
                            int len = 0;

                            try
                            {
                                // Header example: bytes 0x01 0x04 give 260 bytes, which is 130
                                // UTF-16 characters.
                                len = server.ReadByte() * 256;
                                len += server.ReadByte();
                                var inBuffer = new BinaryReader(server).ReadBytes(len);
                                // Text is appended, so frames that arrive before ProcessMessage
                                // runs are joined into one string.
                                PipeRead += new UnicodeEncoding().GetString(inBuffer);
                            }
                            catch (Exception ex)
                            {
                            }
                        }

                        if (stopping)
                            break;

                        Thread.Sleep(50);

                    }   // while

                }
                catch (Exception ex)
                {
                }
            });
            pipeServerReadThrd.Start();

            // Thread: to write data on the client pipe server
            Thread pipeServerWriteThrd = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        if (server != null && server.IsConnected)
                        {
                            if (PipeWrite.Length > 0)
                            {
                                try
                                {
                                    // Example: "STATUS:" is 7 characters, or 14 bytes, so the
                                    // header written is 0x00 0x0E.
                                    var outBuffer = new UnicodeEncoding().GetBytes(PipeWrite );
                                    PipeWrite = "";
                                    int len = outBuffer.Length;
                                    // Caps the frame at 65534 bytes, and any longer text is cut
                                    // off.
                                    if (len > UInt16.MaxValue - 1)
                                    {
                                        len = UInt16.MaxValue - 1;
                                    }
                                    server.WriteByte((byte)(len / 256));
                                    server.WriteByte((byte)(len & 255));
                                    server.Write(outBuffer, 0, len);
                                    server.Flush();
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                        }
                        else
                        {
                            // Text queued while no client is connected is discarded.
                            PipeWrite = "";
                        }

                        if (stopping)
                            break;

                        Thread.Sleep(50);

                    }   // While(true)
                }
                catch (Exception ex)
                {
                }
            });
            pipeServerWriteThrd.Start();
        }



        
        void ProcessMessage(string data)
        {
            // Cleared before dispatch, so text appended during handling forms the next message.
            PipeRead = "";
 
            // Markers are matched with Contains in this order, and Replace removes every
            // occurrence of the marker, not just a leading one.
            if (MessageEvent != null)
            {
                if (data.Contains("START_CAPTURE") )
                {
                    MessageEvent("START_CAPTURE", null );
                }
                else if (data.Contains("END_CAPTURE"))
                {
                    MessageEvent("END_CAPTURE", null);
                }
                else if (data.Contains("MULTI_CAPTURE:"))
                {
                    string msg = data.Replace("MULTI_CAPTURE:", "");
                    MessageEvent("GRP_CAPTURE", msg);
                }
                else if (data.Contains("STATUS:"))
                {
                    MessageEvent("STATUS", data.Replace("STATUS:", ""));
                }
                else if (data.Contains("IMAGE:"))
                {
                    Bitmap img = Base64ToImage(data.Replace("IMAGE:", ""));

                    // Data that is not a valid image is dropped without an event.
                    if (img != null)
                    {
                        MessageEvent("IMAGE", img);
                    }
                }
                else if (data.Contains("SELECT_IRIS"))
                {
                    string msg = data.Replace("SELECT_IRIS", "");
                    MessageEvent("SELECT_IRIS", msg);
                }
                else if (data.Contains("CAPTURE_DONE:"))
                {
                    MessageEvent("CAPTURE_DONE", data.Replace("CAPTURE_DONE:", ""));
                }
                else if (data.Contains("MSG:"))
                {
                    MessageEvent("MSG", data.Replace("MSG:", ""));
                }
                else if (data.Contains("ACTION:ValidateSR"))
                {
                    MessageEvent("ValidateSR", null);
                }
            }
        }

        /// <summary>
        /// Returns null for text that is not valid base64 or for bytes that are not a readable
        /// image.
        /// </summary>
        Bitmap Base64ToImage(string base64String)
        {
            try
            {
                byte[] imageBytes = Convert.FromBase64String(base64String);
                MemoryStream ms = new MemoryStream(imageBytes, 0, imageBytes.Length);
                ms.Write(imageBytes, 0, imageBytes.Length);
                return (Bitmap)Image.FromStream(ms, true);
            }
            catch (Exception ex)
            { }

            return null;
        }


        // Message form server to device service
        public void Message2Service(string data)
        {
            // Waits up to 100 × 20 ms = 2 s for the writer thread to take the previous text, then
            // overwrites PipeWrite anyway.
            for (int i = 0; PipeWrite != null && PipeWrite.Length > 0 && i < 100; i++)
            {
                Thread.Sleep(20);
            }
            PipeWrite = data;
            // Matches the writer thread's 50 ms cycle so a quick second call usually finds the
            // buffer empty.
            Thread.Sleep(50);
        }

        // Defines the data protocol for reading and writing strings on our stream
        class StreamString
        {
            /// <summary>
            /// Reads and writes length-prefixed UTF-16 frames on any stream.
            /// </summary>
            private Stream ioStream;
            private UnicodeEncoding streamEncoding;
            private string ReadData = "";
            private string WriteData = "";

            public StreamString(Stream ioStream)
            {
                this.ioStream = ioStream;
                streamEncoding = new UnicodeEncoding();
            }


            public void SetWriteData(string data)
            {
                this.WriteData = data; 
            }

            public String GetReadData()
            {
                string tmp = this.ReadData;
                this.ReadData = "";
                return tmp;
            }

            /// <summary>
            /// A -1 on the first byte means the stream has ended, and "" is returned.
            /// </summary>
            public string ReadString()
            {
                int len = 0;

                int tmp = ioStream.ReadByte();
                if (tmp == -1)
                    return "";
                len = tmp * 256;
                len += ioStream.ReadByte();
                var inBuffer = new BinaryReader(ioStream).ReadBytes(len);

                return streamEncoding.GetString(inBuffer);
            }

            /// <summary>
            /// Returns the total bytes written including the two-byte header; for example, "MSG:"
            /// gives 8 bytes of text and returns 10.
            /// </summary>
            public int WriteString(string outString)
            {
                var outBuffer = streamEncoding.GetBytes(outString);
                int len = outBuffer.Length;
                // The same 65534-byte cap as the server writer thread, so longer text is cut off.
                if (len > UInt16.MaxValue - 1)
                {
                    len = UInt16.MaxValue - 1;
                }
                ioStream.WriteByte((byte)(len / 256));
                ioStream.WriteByte((byte)(len & 255));
                ioStream.Write(outBuffer, 0, len);
                ioStream.Flush();

                return len + 2;
            }
        }
    }
}
