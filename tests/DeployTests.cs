using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the built deploy.exe under mono, as the README starts it, in a package folder laid out
    /// here, with the IIS and cmd.exe stand-ins from stubs/.
    /// </summary>
    public class DeployTests : IDisposable
    {
        private static readonly string Root = FindRoot();
        /// <summary>
        /// A unique temporary directory per test instance.
        /// </summary>
        private readonly string package = Directory.CreateTempSubdirectory("deploy").FullName;
        private readonly string site;

        public DeployTests()
        {
            site = Path.Combine(package, "site");
            Directory.CreateDirectory(Path.Combine(package, "ApnsService"));
            // The real appsettings.json is copied, because the test later reads
            // Settings.ApnsApiKey from the deployed copy.
            File.Copy(Path.Combine(Root, "apns", "src", "appsettings.json"), Path.Combine(package, "ApnsService", "appsettings.json"));
            File.WriteAllText(Path.Combine(package, "ApnsService", "ApnsService.dll"), "service");
            Directory.CreateDirectory(Path.Combine(package, "PushSharp"));
            File.WriteAllText(Path.Combine(package, "PushSharp", "PushSharp.Apple.dll"), "pushsharp");
            Directory.CreateDirectory(Path.Combine(package, "App_Data"));
            // Deploy must replace both placeholders: with port 42099 and the generated token, as
            // the first test asserts.
            File.WriteAllText(Path.Combine(package, "App_Data", "config.xml"), "<config><port>%APNSPORT%</port><token>%APIAUTHTOKEN%</token></config>");
            // The main site is already there, with its bin and Library folders.
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            Directory.CreateDirectory(Path.Combine(site, "Library"));
        }

        private static string FindRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output folder to the folder holding ApnsService.slnx. If none
            // exists, dir becomes null at the filesystem root and this throws.
            while (!File.Exists(Path.Combine(dir.FullName, "ApnsService.slnx")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        /// <summary>
        /// Answers the four prompts: site path, pool name (empty, so the default), service name, port.
        /// </summary>
        private string RunDeploy()
        {
            // The output folder is like bin/Debug/net8.0, so its parent's name is the build
            // configuration, used to find deploy.exe built the same way.
            string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(Root, "deploy", "src", "bin", configuration, "net48", "deploy.exe"))
            {
                WorkingDirectory = package,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            // Lets mono resolve Windows-style paths, with backslashes and any letter case, on this
            // filesystem.
            start.Environment["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(start))
            {
                // Answers are site path, empty pool name (so the default ApnsService), service
                // name ApnsTest and port 42099, then one more newline. Closing the input gives end
                // of file to any further read.
                process.StandardInput.Write(site + "\n\nApnsTest\n42099\n\n");
                process.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a full output pipe cannot leave
                // both processes waiting.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void Deploy_CreatesPoolAndSite_WritesTokenAndCopiesFiles()
        {
            string output = RunDeploy();

            Assert.DoesNotContain("Exception", output);
            XElement host = XDocument.Load(Path.Combine(package, "applicationHost.config")).Root.Element("system.applicationHost");
            XElement pool = host.Element("applicationPools").Elements("add").Single();
            Assert.Equal("ApnsService", (string)pool.Attribute("name"));
            Assert.Equal("v4.0", (string)pool.Attribute("managedRuntimeVersion"));
            Assert.Equal("Integrated", (string)pool.Attribute("managedPipelineMode"));
            // One day, as the stub writes TimeSpan.ToString().
            Assert.Equal("1.00:00:00", (string)pool.Element("processModel").Attribute("idleTimeout"));
            Assert.Equal("true", (string)pool.Element("processModel").Attribute("loadUserProfile"));
            XElement website = host.Element("sites").Elements("site").Single();
            Assert.Equal("ApnsTest", (string)website.Attribute("name"));
            // All addresses, port 42099, no host name.
            Assert.Equal("*:42099:", (string)website.Element("bindings").Element("binding").Attribute("bindingInformation"));
            XElement root = website.Element("application");
            Assert.Equal("ApnsService", (string)root.Attribute("applicationPool"));
            // A Windows path: the answered site path plus "\ApnsService".
            Assert.Equal(site + @"\ApnsService", (string)root.Element("virtualDirectory").Attribute("physicalPath"));

            // The deployed token must parse as a GUID and be the same one written into config.xml.
            string token = (string)JObject.Parse(File.ReadAllText(Path.Combine(site, "ApnsService", "appsettings.json")))["Settings"]["ApnsApiKey"];
            Assert.True(Guid.TryParse(token, out _), token);
            Assert.Equal("<config><port>42099</port><token>" + token + "</token></config>", File.ReadAllText(Path.Combine(site, "App_Data", "iOS", "PushSharp", "config.xml")));
            Assert.True(File.Exists(Path.Combine(site, "ApnsService", "ApnsService.dll")));
            Assert.True(File.Exists(Path.Combine(site, "bin", "PushSharp.Apple.dll")));
            Assert.True(File.Exists(Path.Combine(site, "Library", "PushSharp.Apple.dll")));
        }

        [Fact]
        public void Deploy_SecondRun_ReportsExistingPoolAndSite()
        {
            // The first run leaves applicationHost.config in the package folder. The second run's
            // ServerManager loads it, and the stub's duplicate checks throw, which deploy reports.
            RunDeploy();

            string output = RunDeploy();

            Assert.Contains("Exception creating App pool", output);
            Assert.Contains("Exception creating Website", output);
        }

        public void Dispose()
        {
            Directory.Delete(package, true);
        }
    }
}
