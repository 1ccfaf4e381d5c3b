using System;
using QuaviNor;

namespace example
{
    /// <summary>
    /// Creates RegDevice_UI and prints what its events bring. The line "status" prints what it
    /// knows of the service and the device, "quit" disposes it, and any other line is sent to
    /// the service.
    /// </summary>
    class Program
    {
        static void Main()
        {
            RegDevice_UI regDevice = new RegDevice_UI();
            regDevice.MessageEvent += (message, msgObj) => Console.WriteLine("Message: " + message + " " + msgObj);
            regDevice.BaloonEvent += message => Console.WriteLine("Baloon: " + message);
            regDevice.ServiceStopEvent += () => Console.WriteLine("Service stopped");
            regDevice.ProcessEvents += () => { };

            string line;
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
                if (line == "status")
                {
                    Console.WriteLine("connected: " + regDevice.isConnected2Service() + ", ready: " + regDevice.isDeviceReady()
                        + ", registered: " + regDevice.isDeviceRegistered() + ", port: " + regDevice.RD_Port());
                }
                else
                {
                    regDevice.Send2Service(line);
                }
            }
            regDevice.Dispose();
        }
    }
}
