/*
 * Runs a Windows PowerShell query against a failover cluster, either in-process for a loopback
 * host or remotely over WS-Management, and prints the outcome through the Prtg and PrtgMeta types.
 * Main registers the command-line options, builds and opens the shared runspace field, dispatches
 * on Action to getList or getData, and closes the runspace afterward. Each action sends one script
 * through runRequest, which returns the Out-String text as non-empty lines that the action parses
 * into key/value pairs. Failures while opening the runspace or running an action reach PrintError,
 * which prints the message and exits with code 5.
 */
using Paessler.Config;
using Paessler.Xml;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Text;

namespace CSVSensor
{
    class Program
    {
        public enum Action
        {
            List,
            GetData
        }

        /// <summary>
        /// Shared by Main and runRequest; Main assigns and opens it before either action runs, and
        /// runRequest uses it without checking its state.
        /// </summary>
        static Runspace runspace;

        static void Main(string[] args)
        {
            Config conf = Config.Instance;
            conf.Items.Add(new ConfigItem("Host", "host", "The host address of the csv server", true, true));
            conf.Items.Add(new ConfigItem("Username", "user", "Username incl Domain", true, true));
            conf.Items.Add(new ConfigItem("Password", "pass", "Password", true, true));
            conf.Items.Add(new ConfigItemEnum<Action>("Action", "act", "The command to perform", true));
            conf.Items.Add(new ConfigItem("Server", "serv", "The Server, that is to be used", false, true));
            conf.Items.Add(new ConfigItem("Instance", "inst", "The Instance, that is to be used", false, true));

            // On a parse failure the message is printed as plain text and the program returns
            // without opening any connection.
            if (!conf.parseArguments(args, out string errorMessage))
            {
                Console.WriteLine(errorMessage);
                return;
            }

            //Ignore for localhost and 127.0... ip addresses
            if ((conf["Host"] as string).Trim() == "127.0.0.1" 
                || (conf["Host"] as string).Trim() == "::1"
                || (conf["Host"] as string).Trim().ToLower() == "localhost")
            {
                // A loopback host runs the script in a local runspace, so Username and Password
                // are not used on this path.
                runspace = RunspaceFactory.CreateRunspace();
            }
            else
            { 
                PSCredential credentials = new PSCredential(
                    conf["Username"] as string,
                    createPassword(conf["Password"] as string));
                // Remote hosts are reached without SSL on port 5985, through the default
                // PowerShell endpoint URI, with the given credentials sent using Kerberos.
                WSManConnectionInfo scriptConnection = new WSManConnectionInfo(
                    false,
                    conf["Host"] as string,
                    5985,
                    "",
                    "http://schemas.microsoft.com/powershell/Microsoft.PowerShell",
                    credentials);
                scriptConnection.AuthenticationMechanism = AuthenticationMechanism.Kerberos;

                runspace = RunspaceFactory.CreateRunspace(scriptConnection);
            }
            try 
            {
                runspace.Open();
                // The inner finally closes the runspace even when an action throws; the exception
                // then reaches the outer catch.
                try
                {
                    switch ((Action)conf["Action"])
                    {
                        case Action.List:
                            getList();
                            break;
                        case Action.GetData:
                            getData();
                            break;
                    }
                }
                finally
                {
                    runspace.Close();
                }
            }
            catch (Exception e)
            {
                PrintError(e.Message);
            }
        }

        private static void getList()
        {
            // The output lists each volume as "Key : value" lines, and getList reads only the Name
            // and FriendlyVolumeName keys.
            string[] results = runRequest("Import-Module FailoverClusters;Get-ClusterSharedVolume | select -Expand SharedVolumeInfo Name");
            Console.OutputEncoding = Encoding.UTF8;

            // Empty output, or a single blank line, means no volume was found; the exception is
            // reported by Main's catch.
            if (results.Count() == 0 
                || (results.Count() == 1 
                    && string.IsNullOrWhiteSpace(results[0])))
            {
                throw new Exception("No Cluster Shared Volume was found on the target device!");
            }

            List<string[]> Devices = new List<string[]>();
            // name collects the two fields of the device being read: index 0 holds Name and index
            // 1 holds FriendlyVolumeName. nameType records which index the previous line filled,
            // or -1 if it filled neither.
            string[] name = new string[2] { "", "" };
            int nameType = -1;
            for(int i = 0; i < results.Count(); ++i)
            {
                string result = results[i];
                string[] resSplit = result.Split(new string[] { " : " }, StringSplitOptions.RemoveEmptyEntries);
                resSplit = resSplit.Select(c => c.Trim())
                                    .ToArray();
                //incorrect split length 
                if (resSplit.Length != 2)
                {
                    //If we are in a multiline of the displayname, copy 
                    if (result != "" && nameType != -1 
                        && Devices.Count() > 0 && name[0] == "" && name[1] == "" )
                    {
                        // A line without exactly one " : " split is appended only when the
                        // previous line was a key line that completed a device. nameType is then
                        // reset, so just one such line is joined. For example, "FriendlyVolumeName
                        // : C:\ClusterStorage\Vol" followed by "ume1" gives
                        // "C:\ClusterStorage\Volume1".
                        Devices.Last()[nameType] += result.Trim();
                    }
                    nameType = -1;
                    continue;
                }

                switch (resSplit[0])
                {
                    case "Name":
                        nameType = 0;
                        name[nameType] = resSplit[1];
                        break;
                    case "FriendlyVolumeName":
                        nameType = 1;
                        name[nameType] = resSplit[1];
                        break;
                    // Other keys clear nameType, so a wrapped line after them is not appended to
                    // any device.
                    default:
                        nameType = -1;
                        break;
                }

                //If we complete one device, add it to collection and reset the temporary collector
                if(!string.IsNullOrEmpty(name[0]) && !string.IsNullOrEmpty(name[1]))
                {
                    // The array is stored as it is and a new one replaces it, so later lines
                    // cannot change the stored device. For example, "Name : Disk1" followed by
                    // "FriendlyVolumeName : C:\ClusterStorage\Volume1" yields {"Disk1",
                    // "C:\ClusterStorage\Volume1"}. The order of the two keys does not matter.
                    Devices.Add(name);
                    name = new string[2] { "", "" };
                }
            }
            
            PrtgMeta prtg = new PrtgMeta();
            foreach(string[] device in Devices)
            {
                MetaItem item = new MetaItem();
                // The Name value becomes the "server" property and the FriendlyVolumeName value
                // becomes "volume".
                item.Properties.Add("server", device[0]);
                item.Properties.Add("volume", device[1]);
                prtg.Items.Add(item);
            }

            prtg.Print();
        }

        private static string escapeForPowershell(string value)
        {
            // Backtick-escapes the characters that are special inside a PowerShell double-quoted
            // string. The backtick itself is doubled first; otherwise the backticks added by the
            // later replacements would be doubled as well. For example, a$b"c becomes a`$b`"c.
            return value.Replace("`", "``").Replace("$", "`$").Replace("\"", "`\"").Replace("\u201C", "`\u201C").Replace("\u201D", "`\u201D").Replace("\u201E", "`\u201E")
                .Replace("}", "`}").Replace("{", "`{");
        }

        private static void getData()
        {
            //Server, used to identify target cluster
            string server = Config.Instance["Server"] as string;
            // Without a server, the cmdlet gets no name and every shared volume is searched.
            server = server == null ? "" : @"""" + escapeForPowershell(server) + @"""";
            // The instance is compared exactly with FriendlyVolumeName; a missing value is
            // compared as the empty string.
            string instance = escapeForPowershell(Config.Instance["Instance"]?.ToString() ?? "");

            // The pipeline keeps the volume whose FriendlyVolumeName equals the instance, expands
            // its Partition and lists Size and FreeSpace, giving lines such as "Size : 1000" and
            // "FreeSpace : 250".
            string[] results = runRequest("Import-Module FailoverClusters;" +
                @"Get-ClusterSharedVolume " + server + @" | select -Expand SharedVolumeInfo | " +
                @"Where-Object {$_.FriendlyVolumeName -eq """ + instance + @"""} | select -Expand Partition | fl Size, FreeSpace");
            Console.OutputEncoding = Encoding.UTF8;
            if(results.Count() == 0)
            {
                throw new Exception(string.Format(@"Could not retrieve data for cluster shared volume {0}.", Config.Instance["Instance"]));
            }

            IDictionary<string, string> MappedResults = new Dictionary<string, string>();
            //parse results
            foreach (string result in results)
            {
                // The key is the text before the first colon, trimmed and lower-cased, and the
                // value is the rest. A repeated key or a line with no colon throws here, and the
                // exception reaches Main's catch.
                string key = result.Substring(0, result.IndexOf(':')).Trim().ToLower();
                string value = result.Substring(result.IndexOf(':') + 1).Trim();
                MappedResults.Add(key, value);
            }

            //verify we got only really numbers
            if(!long.TryParse(MappedResults["size"], out long size))
            {
                // If the size or freespace key is absent, the indexer throws before parsing; a
                // non-numeric value throws here with the value in the message.
                throw new Exception(MappedResults["size"] + @"is not an integer");
            }
            if(!long.TryParse(MappedResults["freespace"], out long freespace))
            {
                throw new Exception(MappedResults["freespace"] + @"is not an integer");
            }

            Prtg prtg = new Prtg("Ok");

            // Channel 0 is the free share in percent, computed in double: freespace 250 and size
            // 1000 give 25. Channels 1 and 2 carry the parsed values unchanged.
            prtg.Results.Add(new Result(0, (100d * freespace) / size));
            prtg.Results.Add(new Result(1, freespace));
            prtg.Results.Add(new Result(2, size));

            prtg.Print();
        }

        private static string[] runRequest(string script)
        {
            Collection<PSObject> results = new Collection<PSObject>();
            try
            {
                // The script and Out-String run in one pipeline, so the whole output arrives as a
                // single string in results[0].
                var pipeline = runspace.CreatePipeline();
                pipeline.Commands.AddScript(script);
                pipeline.Commands.Add("Out-String");
                results = pipeline.Invoke();
            }
            catch(Exception e)
            {
                // PrintError exits the process, so the code below runs only after Invoke has
                // returned.
                PrintError(e.Message);
            }
            
            // Lines end in CRLF on Windows and in LF elsewhere: CRLF is folded to CR, then the text
            // is split on CR and LF; empty lines are dropped.
            return results[0].ToString()
                .Replace("\r\n", "\r")
                .Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static SecureString createPassword(string strPassword)
        {
            // Copies the password one character at a time into the SecureString form that
            // PSCredential takes.
            SecureString secureString = new SecureString();
            foreach(char ch in strPassword)
            {
                secureString.AppendChar(ch);
            }
            return secureString;
        }

        private static void PrintError(string errorText)
        {
            // Prints the message through a Prtg result and then exits with code 5, so no caller
            // continues after this call.
            new Prtg(errorText, true).Print();
            Environment.Exit(5);
        }
    }
}
