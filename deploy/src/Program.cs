/*
 * Console installer that prompts for a site path, pool name, service name and port, then sets up
 * IIS and copies files into place. Main creates the application pool first, so the site added at
 * the end can be bound to it by name. Between those two steps it fills placeholders in two
 * template files, using one generated token and the port, and runs six cmd.exe mkdir and copy
 * commands in sequence. Each step has its own try block, so a failure prints a message and the run
 * moves on to the next step.
 */
using System;
using System.Diagnostics;
using Microsoft.Web.Administration;
using System.IO;

namespace deploy
{
    class Program
    {
        private static string DefaultSitePath = @"C:\inetpub\wwwroot\suremdm";
        private static string DefaultAppPoolName = "ApnsService";
        private static string DefaultSiteName = "ApnsService";
        /// <summary>
        /// Kept as a string because it is only concatenated into the IIS binding and substituted
        /// into config text, never parsed as a number.
        /// </summary>
        private static string DefaultPort = "42042";

        /// <summary>
        /// ServerManager holds edits in memory until CommitChanges, so an exception before that
        /// point leaves IIS configuration unchanged.
        /// </summary>
        private static void CreateAppPool(string poolname, string runtimeVersion = "v4.0")
        {
            //Setup App Pool
            using (ServerManager serverManager = new ServerManager())
            {
                //create the application pool
                ApplicationPool appPool = serverManager.ApplicationPools.Add(poolname);
                appPool.ManagedRuntimeVersion = runtimeVersion;
                appPool.Enable32BitAppOnWin64 = false;
                appPool.ManagedPipelineMode = ManagedPipelineMode.Integrated;
                // A 24-hour idle timeout keeps the worker process alive through up to a day
                // without requests.
                appPool.ProcessModel.IdleTimeout = TimeSpan.FromHours(24);
                appPool.ProcessModel.LoadUserProfile = true;
                serverManager.CommitChanges();

            }
        }

        /// <summary>
        /// Adds an HTTP site on every address with no host name, bound to the given port: port
        /// 42042 gives the binding string "*:42042:".
        /// </summary>
        private static void CreateIISWebsite(string websiteName, string phyPath, string appPool, string port)
        {

            //Setup Web Site with App pool
            using (ServerManager manager = new ServerManager())
            {
                //Set the site parameter:
                //  site name, protocol, binding information, physical path
                manager.Sites.Add(websiteName, "http", "*:" + port + ":", phyPath);
                // ApplicationDefaults applies to applications added later, while the loop below
                // reassigns the ones Sites.Add already created, such as the root application.
                manager.Sites[websiteName].ApplicationDefaults.ApplicationPoolName = appPool;
                foreach (var item in manager.Sites[websiteName].Applications)
                {
                    item.ApplicationPoolName = appPool;
                }
                manager.CommitChanges();
            }

        }

        static void Main(string[] args)
        {
            Console.WriteLine("APNS Patch installer: ");
            Console.WriteLine("===================== ");
            Console.WriteLine("To accept default values for any parameter, simply hit the Enter key.");
            Console.WriteLine();
            Console.Write("Enter physical path for SureMDM (Default = C:\\inetpub\\wwwroot\\suremdm): ");
            string siteLoc = Console.ReadLine();
            // ReadLine returns null once input has ended, which is why Replace is guarded. Quotes
            // are stripped so a pasted "D:\sites\main" becomes D:\sites\main.
            if (siteLoc != null)
            {
                siteLoc = siteLoc.Replace("\"", "");
            }
            if (String.IsNullOrWhiteSpace(siteLoc))
            {
                siteLoc = DefaultSitePath;
            }

            Console.Write("Enter Application Pool Name (Default = ApnsService): ");
            string appPoolName = Console.ReadLine();
            if (String.IsNullOrWhiteSpace(appPoolName))
            {
                appPoolName = DefaultAppPoolName;
            }
            // The pool is created as soon as its name is entered and before the site exists. Any
            // exception only prints a message, and the prompts continue.
            try { 
            CreateAppPool(appPoolName, "v4.0");
            }
            catch (Exception ex)
            {
                Console.Write("Exception creating App pool");
            }
            Console.Write("Please enter service name (Default = ApnsService): ");
            string serviceName = Console.ReadLine();
            if (String.IsNullOrWhiteSpace(serviceName))
            {
                serviceName = DefaultSiteName;
            }
            // The deploy folder always uses the constant name rather than the entered service
            // name, so D:\sites\main gives D:\sites\main\ApnsService.
            string siteDeployLoc = siteLoc + @"\" + DefaultSiteName;

            Console.Write("Please enter port for the new service (Default = 42042): ");
            string servicePort = Console.ReadLine();
            if (String.IsNullOrWhiteSpace(servicePort))
            {
                servicePort = DefaultPort;
            }

            //Create settings file from template
            string authToken = null, text = null;
            // A single new GUID is written into both templates, so the service settings and the
            // config file hold the same token. Paths beginning with .\ resolve against the current
            // working directory.
            try { 
                authToken = Guid.NewGuid().ToString();
                text = File.ReadAllText(@".\ApnsService\appsettings.json");
                text = text.Replace("%AUTHTOKEN%", authToken);
                File.WriteAllText(@".\ApnsService\appsettings.json", text);
            }
            catch (Exception ex)
            {
                Console.Write("Exception creating service settings");
            }

            try
            {
                text = File.ReadAllText(@".\App_Data\config.xml");
                // Replace substitutes every occurrence of each placeholder, so a port of 42042
                // fills each %APNSPORT% in the file.
                text = text.Replace("%APNSPORT%", servicePort);
                text = text.Replace("%APIAUTHTOKEN%", authToken);
                File.WriteAllText(@".\App_Data\config.xml", text);
            }
            catch (Exception ex)
            {
                Console.Write("Exception adding pluto settings");
            }

            // A copy of *.* takes only the files at the top level of each source folder, not its
            // subfolders. The trailing \. makes the destination the folder itself.
            string cmdLine1 = "/C mkdir \"" + siteDeployLoc + "\"";
            string cmdLine2 = "/C copy \".\\ApnsService\\*.*\" \"" + siteDeployLoc + "\\.\"";
            string cmdLine3 = "/C copy \".\\PushSharp\\*.*\" \"" + siteLoc + "\\bin\\.\"";
            string cmdLine4 = "/C copy \".\\PushSharp\\*.*\" \"" + siteLoc + "\\Library\\.\"";
            string cmdLine5 = "/C mkdir \"" + siteLoc + "\\App_Data\\iOS\\PushSharp\"";
            string cmdLine6 = "/C copy \".\\App_Data\\*.*\" \"" + siteLoc + "\\App_Data\\iOS\\PushSharp\\.\"";

            try
            {
                Process process = new Process();
                process.StartInfo.FileName = "cmd.exe";
                process.StartInfo.Arguments = cmdLine1;
                process.Start();
                // WaitForExit keeps the commands in order, so the mkdir completes before command 2
                // copies into that folder.
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                Console.Write("Command 1 failed");
            }

            try
            {
                Process process = new Process();
                process.StartInfo.FileName = "cmd.exe";
                process.StartInfo.Arguments = cmdLine2;
                process.Start();
                // The catch covers only errors from starting or waiting on cmd.exe; errors
                // reported by copy itself appear in cmd's own output.
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                Console.Write("Command 2 failed");
            }
            try {
                Process process = new Process();
                process.StartInfo.FileName = "cmd.exe";
                process.StartInfo.Arguments = cmdLine3;
                process.Start();
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                Console.Write("Command 3 failed");
            }
            try {
                Process process = new Process();
                process.StartInfo.FileName = "cmd.exe";
                process.StartInfo.Arguments = cmdLine4;
                process.Start();
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                Console.Write("Command 4 failed");
            }
            try
            {
                Process process = new Process();
                process.StartInfo.FileName = "cmd.exe";
                process.StartInfo.Arguments = cmdLine5;
                process.Start();
                // The folder is created here because command 6 copies into it right afterwards.
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                Console.Write("Command 5 failed");
            }
            try
            {
                Process process = new Process();
                process.StartInfo.FileName = "cmd.exe";
                process.StartInfo.Arguments = cmdLine6;
                process.Start();
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                Console.Write("Command 6 failed");
            }

            //Create the Website
            try
            {
                // Runs last, once the files are in siteDeployLoc, and uses that folder as the
                // site's physical path together with the pool created earlier.
                CreateIISWebsite(serviceName, siteDeployLoc, appPoolName, servicePort);
                Console.WriteLine("Service created successfully.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception creating Website: " + ex.Message);
            }
            // Waits for Enter so the console window stays open long enough to read the messages
            // above.
            Console.WriteLine("Press the Enter key to terminate the deployment utility.");
            Console.ReadLine();
        }
    }
}
