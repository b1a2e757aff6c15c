/*
 * Runs the built CSVSensor program as a separate dotnet process and checks the XML or text it
 * writes to standard output. Each run writes a temporary CSV of volumes, passes its path in
 * CLUSTER_VOLUMES, sets PSModulePath, and adds fixed host and credential options to the test's own
 * arguments. The results helper flattens the result channels for comparison, and assertError
 * checks the error form and exit code. The tests cover option faults, List, GetData values, names
 * with PowerShell-special characters, missing volumes and a module that cannot be loaded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace CSVSensor.Tests
{
    // Each test runs the built program as the monitoring system does, against the stand-in
    // FailoverClusters module in stubs/ and a CSV of volumes of its own.
    public class ProgramTests
    {
        /// <summary>
        /// These options come first in every run, so each test passes only -act and the options
        /// after it.
        /// </summary>
        private static readonly string[] localhost = { "-host", "localhost", "-user", "u", "-pass", "p" };

        private static string stubsFolder()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            // The search walks up from the test output folder until it reaches a folder that
            // contains stubs.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "stubs");
        }

        private static (int exitCode, string output) run(string csvRows, string modulePath, params string[] args)
        {
            string csv = Path.GetTempFileName();
            // The header is always written, so an empty csvRows gives a cluster with no volumes.
            File.WriteAllText(csv, "Name,FriendlyVolumeName,Size,FreeSpace\n" + csvRows);
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CSVSensor.dll"));
            foreach (string arg in localhost.Concat(args))
            {
                start.ArgumentList.Add(arg);
            }
            start.Environment["CLUSTER_VOLUMES"] = csv;
            // A null modulePath selects the stubs folder, and a test can instead pass an empty
            // folder so the module cannot load.
            start.Environment["PSModulePath"] = modulePath ?? stubsFolder();
            // A culture with a decimal comma, so that a number not written invariantly shows.
            start.Environment["LC_ALL"] = "de_DE.UTF-8";
            using Process process = Process.Start(start);
            // Standard output is read to the end before WaitForExit, so the child cannot block on
            // a full pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            File.Delete(csv);
            return (process.ExitCode, output);
        }

        private static string[] results(string output)
        {
            // Each result becomes its child values joined by spaces, for example "0 25.5 1" for
            // channel 0, value 25.5 and the float flag.
            return XDocument.Parse(output).Root.Elements("result")
                .Select(r => string.Join(" ", r.Elements().Select(e => e.Value))).ToArray();
        }

        private static void assertError(string expectedText, (int exitCode, string output) run)
        {
            XElement root = XDocument.Parse(run.output).Root;
            Assert.Equal("1", root.Element("error").Value);
            Assert.Contains(expectedText, root.Element("text").Value);
            // An error report must also end with exit code 5.
            Assert.Equal(5, run.exitCode);
        }

        [Theory]
        [InlineData("The required option -act is missing")]
        [InlineData("The value Lsit of -act is not one of: List, GetData", "-act", "Lsit")]
        [InlineData("Unknown option: -bogus", "-act", "List", "-bogus", "x")]
        [InlineData("The option -inst needs a value", "-act", "List", "-inst")]
        public void OptionFaultsPrintTheFaultAndTheOptions(string fault, params string[] args)
        {
            string output = run("", null, args).output;

            // An option fault prints plain text rather than XML, so the raw output is checked.
            Assert.StartsWith(fault, output);
            Assert.Contains("-serv The Server, that is to be used (optional)", output);
            Assert.Contains("-act The command to perform (required)", output);
        }

        [Fact]
        public void ListPrintsOneItemPerVolume()
        {
            // The ampersand and angle brackets check that names are escaped in the XML and read
            // back intact.
            var (exitCode, output) = run("Disk & <1>,C:\\ClusterStorage\\Volume1,100,25\nCluster Disk 2,C:\\ClusterStorage\\Volume2,200,50\n",
                null, "-act", "List");

            Assert.Equal(0, exitCode);
            Assert.Equal(new[] { "Disk & <1> C:\\ClusterStorage\\Volume1", "Cluster Disk 2 C:\\ClusterStorage\\Volume2" },
                XDocument.Parse(output).Root.Elements("item").Select(i => i.Element("server").Value + " " + i.Element("volume").Value));
        }

        [Fact]
        public void GetDataReportsFreePercentFreeBytesAndSize()
        {
            var (exitCode, output) = run("Cluster Disk 1,C:\\ClusterStorage\\Volume1,100000000000,25500000000\nCluster Disk 2,C:\\ClusterStorage\\Volume2,10,1\n",
                null, "-act", "GetData", "-serv", "Cluster Disk 1", "-inst", "C:\\ClusterStorage\\Volume1");

            Assert.Equal(0, exitCode);
            // The free share is 25500000000 / 100000000000 = 25.5 percent, and it shows with a
            // decimal point despite the de_DE culture. Channel 1 is the free bytes and channel 2
            // the size.
            Assert.Equal(new[] { "0 25.5 1", "1 25500000000", "2 100000000000" }, results(output));
            Assert.Equal("Ok", XDocument.Parse(output).Root.Element("text").Value);
            // Without -serv, every shared volume is searched for the instance.
            Assert.Equal(new[] { "0 10 1", "1 1", "2 10" }, results(run("Cluster Disk 1,C:\\ClusterStorage\\Volume1,100,25\nCluster Disk 2,C:\\ClusterStorage\\Volume2,10,1\n",
                null, "-act", "GetData", "-inst", "C:\\ClusterStorage\\Volume2").output));
        }

        [Fact]
        public void GetDataFindsNamesThatPowerShellWouldExpand()
        {
            // The CSV doubles its quotes, and the names contain $, quotes, a backtick and braces.
            // The lower-case "getdata" checks that the action is matched without regard to case.
            var (exitCode, output) = run("\"Disk $x \"\"q\"\" `b {c}\",\"C:\\Vol $y \"\"q\"\" `b {c}\",100,40\n",
                null, "-act", "getdata", "-serv", "Disk $x \"q\" `b {c}", "-inst", "C:\\Vol $y \"q\" `b {c}");

            Assert.Equal(0, exitCode);
            Assert.Equal(new[] { "0 40 1", "1 40", "2 100" }, results(output));
        }

        [Fact]
        public void MissingVolumesEndInAnError()
        {
            assertError("Could not retrieve data for cluster shared volume C:\\Other.",
                run("Cluster Disk 1,C:\\ClusterStorage\\Volume1,100,25\n", null, "-act", "GetData", "-serv", "Cluster Disk 1", "-inst", "C:\\Other"));
            assertError("No Cluster Shared Volume was found on the target device!", run("", null, "-act", "List"));
        }

        [Fact]
        public void PowerShellFailureEndsInAnError()
        {
            // With an empty module folder the cluster cmdlet cannot load, and the error text must
            // name Get-ClusterSharedVolume.
            string emptyFolder = Directory.CreateTempSubdirectory().FullName;

            assertError("Get-ClusterSharedVolume", run("", emptyFolder, "-act", "List"));
        }
    }
}
