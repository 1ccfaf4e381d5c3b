using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using talleRex;
using Xunit;

public class ServiceTests
{
    [Fact]
    public void StartRecordsTheInstalledServiceName()
    {
        var installed = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();
        typeof(ServiceBase).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(new lanvevex_Service(), new object[] { new string[0] });
        Assert.Equal(installed.ServiceName, Program.srvName);
    }
}
