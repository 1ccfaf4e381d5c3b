/*
 * Checks the talleRex service against its installer. Calling the protected OnStart through
 * reflection must record the installed service name in Program.srvName. Running the installer's
 * after-install and committed steps must write four error entries, in order, to the Application
 * log under the Lanvevex_RD_Service source, so one failure does not stop the later steps.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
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

    [Fact]
    public void InstallLogsEachFailureAndGoesOn()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // This points the event log at a fresh temporary folder, so the only entries read back are
        // the ones these two steps write. The finally block clears the variable and deletes the
        // folder.
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
        try
        {
            var installer = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();
            foreach (string step in new[] { "OnAfterInstall", "OnCommitted" })
            {
                typeof(Installer).GetMethod(step, BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(installer, new object[] { new Hashtable() });
            }
            var entries = new EventLog("Application").Entries.Cast<EventLogEntry>().ToArray();
            Assert.All(entries, e => Assert.Equal("Lanvevex_RD_Service", e.Source));
            Assert.Collection(entries,
                e => Assert.StartsWith("Desktop Interact, Error:- ", e.Message),
                e => Assert.StartsWith("Can not create Host entry for Https.", e.Message),
                e => Assert.StartsWith("Error loading cers.", e.Message),
                e => Assert.StartsWith("(Service Start, Error:- ", e.Message));
        }
        finally
        {
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            Directory.Delete(folder, true);
        }
    }
}
