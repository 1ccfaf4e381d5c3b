using System;
using System.IO.Pipes;
using System.Threading;

namespace DeviceService
{
    /// <summary>
    /// A stand-in for the device service that RegDevice_UI reports to; the real one runs beside
    /// the device. It takes the device's state from its command line (ready, registered, port;
    /// for example 1 0 11100), serves the pipe "iritech_SDK_Srvc_Srv" in byte mode to one client
    /// after another, answers each STATUS: with that state, prints every other message, and
    /// writes each line typed on standard input to the connected client.
    /// </summary>
    class Program
    {
        static StreamString client;

        static void Main(string[] args)
        {
            string status = "ST_RESPONSE:Stat-" + args[0] + ",Reg-" + args[1] + ",Port-" + args[2] + "Level";

            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    Write(line);
                }
            }) { IsBackground = true }.Start();

            while (true)
            {
                using (var server = new NamedPipeServerStream("iritech_SDK_Srvc_Srv", PipeDirection.InOut, 1, PipeTransmissionMode.Byte))
                {
                    server.WaitForConnection();
                    client = new StreamString(server);
                    Write("Report to iritech Service");

                    string msg;
                    // ReadString gives "" once the client has gone.
                    while ((msg = client.ReadString()) != "")
                    {
                        if (msg == "STATUS:")
                        {
                            Write(status);
                        }
                        else
                        {
                            Console.WriteLine(msg);
                        }
                    }
                    client = null;
                }
            }
        }

        static void Write(string msg)
        {
            lock (typeof(Program))
            {
                client?.WriteString(msg);
            }
        }
    }
}
