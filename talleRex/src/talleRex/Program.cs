/*
 * Keeps process-wide settings and flags as public static fields on Program and starts the process
 * as a Windows service. Main hands control to ServiceBase.Run with a lanvevex_Service instance,
 * and the statics stay shared for as long as the process runs.
 */
using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Web.Http;
using System.Web.Http.SelfHost;
using System.ServiceProcess;

namespace talleRex
{
    public class Program
    {
        public String test;
        /// <summary>
        /// Starts as a zero handle, the same value as IntPtr.Zero.
        /// </summary>
        public static IntPtr m_hConnect = new IntPtr(0);
        public static string allowedOrigin = "*";
        public static bool working = false;
        public static int devtype = 0;
        public static int PortNo = 0;
        public static bool isTelecom = false;
        public static string RegUrl = "https://registration.example/FM220_REGISTRATION_SERVICE/FM220REGCert.asmx";
        public static string UIDAIcerUrl = "https://registration.example/FM220_REGISTRATION_SERVICE/CertFetcher.asmx";
        public static bool ManagementInfo = false;
        public static bool RegInProgress = false;
        public static bool isClaimed = false;
        public static bool cancelCapture = false;
        public static bool isPresent = false;
        public static byte[] env;
        public static string srvName = "";
        /// <summary>
        /// Starts with 100 entries, all false; an index outside 0 to 99 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static bool[] closeIIScon = new bool[100];
        public static bool isXP = false;
        public static int iisSocPtr = 0;
        public static PipeClnt pipeclnt;

        static void Main()
        {
            
            // ServiceBase.Run blocks until the service stops and expects the Service Control
            // Manager to have launched the process.
            ServiceBase.Run(new lanvevex_Service());
        }
    }
}
