/*
 * Registers the program as a LocalSystem Windows service with delayed automatic start, and runs
 * extra setup through installer events. After install, it sets the service's desktop-interaction
 * flag through WMI. On commit, it imports certificates from files under C:\PririDex\SSL into local
 * machine stores, runs a batch script, and then starts the service if its start type is Automatic.
 * Each try block catches its own exceptions and writes them to the event log under
 * Lanvevex_RD_Service. A failure skips the rest of that block but not the later blocks, and never
 * aborts the install.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;

namespace talleRex
{
    /// <summary>
    /// RunInstaller(true) lets installation tools find this class and run its installers.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components = null;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {

            InitializeComponent();
        }

        /// <summary>
        /// Runs once the service is registered, so the Win32_Service object named after ServiceName
        /// already exists for WMI to change.
        /// </summary>
        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
            try
            {
                ConnectionOptions options = new ConnectionOptions();
                options.Impersonation = ImpersonationLevel.Impersonate;
                ManagementScope mScope = new ManagementScope(@"root\CIMV2", options);
                mScope.Connect();

                ManagementObject job = new ManagementObject("Win32_Service.Name='" + serviceInstaller1.ServiceName + "'");
                ManagementBaseObject InParam = job.GetMethodParameters("Change");

                // Only DesktopInteract is filled in; the other Change parameters stay unset.
                InParam["DesktopInteract"] = true;

                job.InvokeMethod("Change", InParam, null);

                job.Dispose();
            }
            catch (Exception ex)
            {
                // The error is logged, not rethrown, so a failed flag change does not roll back
                // the installation.
                EventLog.WriteEntry("Lanvevex_RD_Service", "Desktop Interact, Error:- " + ex.Message, EventLogEntryType.Error);
            }


            
        }
        /// <summary>
        /// Runs after the install is committed, so nothing done here can trigger a rollback.
        /// </summary>
        private void serviceInstaller1_Committed(object sender, InstallEventArgs e)
        {
            X509Store store;
            try
            {
                //Load and install root certificates
                X509Certificate2Collection certCollection = new X509Certificate2Collection();
                // The certificates in this file go to the local machine's intermediate CA store.
                certCollection.Import("C:\\PririDex\\SSL\\SOLVEMEX_LocalHost.cer");
                store = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.AddRange(certCollection);
                store.Close();

                //Load and install cert chain for the self-host pfx
                X509Certificate2 cer = new X509Certificate2("C:\\PririDex\\SSL\\SOLVEMEXSelfHost.pfx", "PFX_PASSWORD_PLACEHOLDER");

                // The pfx certificate and its private key go into the machine's personal store,
                // added only if not already present.
                store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                if (!store.Certificates.Contains(cer))
                {
                    store.Add(cer);
                }
                store.Close();

                X509Chain chain = new X509Chain();
                // The chain's root is not trusted until it is installed below, so the chain is taken
                // when Build succeeds or its only fault is that untrusted root. The local issuers
                // publish no revocation list. ChainElements lists the leaf first and the root last.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // When chainValid is false, the loop below does not run at all.
                bool chainValid = chain.Build(cer) || chain.ChainStatus.All(s => s.Status == X509ChainStatusFlags.UntrustedRoot);

                for (int i = 0; chainValid && i < chain.ChainElements.Count; i++)
                {
                    X509Certificate2 certificate = chain.ChainElements[i].Certificate;
                    if (certificate != null)
                    {
                        // Index 0 is the pfx certificate itself, already added above, so the
                        // Contains check normally skips it. For a three-element chain, element 0
                        // goes to My, element 1 to the CA store, and element 2 to both the CA and
                        // Root stores.
                        if (i == 0)
                        {
                            store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                            store.Open(OpenFlags.ReadWrite);
                            if (!store.Certificates.Contains(certificate))
                            {
                                store.Add(certificate);
                            }
                            store.Close();
                        }
                        else
                        {
                            store = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
                            store.Open(OpenFlags.ReadWrite);
                            if (!store.Certificates.Contains(certificate))
                            {
                                store.Add(certificate);
                            }
                            store.Close();

                            // Only the root is trusted as a root; an intermediate stays in the CA store.
                            if (i == chain.ChainElements.Count - 1)
                            {
                                store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                                store.Open(OpenFlags.ReadWrite);
                                if (!store.Certificates.Contains(certificate))
                                {
                                    store.Add(certificate);
                                }
                                store.Close();
                            }
                        }
                    }
                }

                // Added https:// trust
                using Process set_https = new Process();
                // Redirecting standard output and error requires UseShellExecute to be false.
                set_https.StartInfo.UseShellExecute = false;
                set_https.StartInfo.RedirectStandardOutput = true;
                set_https.StartInfo.RedirectStandardError = true;
                set_https.StartInfo.FileName = "C:\\PririDex\\SSL\\setup_ssl.bat ";
                // The script gets 11300 as its only argument.
                set_https.StartInfo.Arguments = "11300";
                set_https.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                set_https.Start();
                // Standard error is read in the background while standard output is read to the end,
                // so neither pipe fills and blocks the script. Both are read to the end, and the
                // method returns once the script finishes.
                var error = set_https.StandardError.ReadToEndAsync();
                string output = set_https.StandardOutput.ReadToEnd();
                error.Wait();
                // Called after both streams are read, so the script cannot block on a full pipe
                // while this waits.
                set_https.WaitForExit();

                
            }
            catch (Exception ex)
            {
                // Any failure above, from the first import to the script run, skips every later
                // step in this block.
                EventLog.WriteEntry("Lanvevex_RD_Service", "Can not create Host entry for Https." + ex.Message, EventLogEntryType.Error);
            }

            // Three more files are imported into the intermediate CA store; if one import throws,
            // the imports after it are skipped.
            try
            {
                //Load and install root certificates
                X509Certificate2Collection certCollection = new X509Certificate2Collection();
                certCollection.Import("C:\\PririDex\\SSL\\https_root.cer");
                store = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.AddRange(certCollection);
                store.Close();                

                certCollection = new X509Certificate2Collection();
                certCollection.Import("C:\\PririDex\\SSL\\https_root_2.cer");
                store = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.AddRange(certCollection);
                store.Close();

                // certCollection is not recreated here, so it still holds https_root_2.cer's
                // certificates, and the store receives those again along with the CA file's.
                certCollection.Import("C:\\PririDex\\SSL\\https_CACert.crt");
                store = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.AddRange(certCollection);
                store.Close();

            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("Lanvevex_RD_Service", "Error loading cers." + ex.Message, EventLogEntryType.Error);
            }



            try
            {
                // sender is cast with as, so a sender that is not a ServiceInstaller gives null
                // and the start is skipped.
                ServiceInstaller sc = sender as ServiceInstaller;
                if (sc != null && sc.StartType == ServiceStartMode.Automatic)
                {
                    ServiceController sc1 = new ServiceController(sc.ServiceName);
                    // Start only requests the start; it does not wait for the service to reach
                    // Running.
                    sc1.Start();
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("Lanvevex_RD_Service", "(Service Start, Error:- " + ex.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Disposes components only when called from Dispose(), not from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The service runs as LocalSystem, so no credentials are given. AfterInstall and
        /// Committed are wired up here.
        /// </summary>
        private void InitializeComponent()
        {
            serviceProcessInstaller1 = new ServiceProcessInstaller();
            serviceInstaller1 = new ServiceInstaller();

            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;

            serviceInstaller1.DelayedAutoStart = true;
            serviceInstaller1.Description = "lanvevex RD service for UIDAI registered Device Support";
            serviceInstaller1.DisplayName = "SOLVEMEX lanvevex Registered Device service";
            serviceInstaller1.ServiceName = "SOLVEMEX_lanvevex_RDSERVICE";
            serviceInstaller1.StartType = ServiceStartMode.Automatic;
            serviceInstaller1.AfterInstall += new InstallEventHandler(serviceInstaller1_AfterInstall);
            serviceInstaller1.Committed += new InstallEventHandler(serviceInstaller1_Committed);

            Installers.AddRange(new Installer[] { serviceProcessInstaller1, serviceInstaller1 });
        }
    }
}
