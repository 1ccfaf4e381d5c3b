using System.ServiceProcess;

namespace talleRex
{
    /// <summary>
    /// The service that Program.Main hands to ServiceBase.Run. Its name is the one that
    /// ProjectInstaller installs.
    /// </summary>
    public class lanvevex_Service : ServiceBase
    {
        public lanvevex_Service()
        {
            ServiceName = "SOLVEMEX_lanvevex_RDSERVICE";
        }

        protected override void OnStart(string[] args)
        {
            Program.srvName = ServiceName;
        }
    }
}
