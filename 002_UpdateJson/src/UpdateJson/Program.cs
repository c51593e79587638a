/*
 * Patches a registered application's appsettings.json using values from a Configuration.json two
 * directories above the working directory, or only checks those values, depending on command-line
 * arguments. Main loads the configuration first, then reads a process ID and a mode flag from the
 * arguments. It then dispatches to either ValidateJson or UpdateJsonFile. Failures after argument
 * parsing go through KillBatchScriptProcess, which ends the process whose ID was passed in, then
 * log, pause and rethrow.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;

namespace UpdateJson
{
    class Program
    {
        /// <summary>
        /// Taken from the first argument and used by KillBatchScriptProcess; it stays 0 until the
        /// arguments are parsed.
        /// </summary>
        static int processID;
        /// <summary>
        /// Three-state mode: true validates, false updates, and null (fewer than two arguments)
        /// prints "Invalid" and does nothing else.
        /// </summary>
        static bool? toDOValaidation = null;
        static void Main(string[] args)
        {
            // With a working directory of C:\a\b\c, the combined "..\..\" resolves to C:\a\, and
            // the file name is appended to that.
            string configurationJsonPath = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, @"..\..\")) + "\\Configuration.json";

            // This runs before the arguments are read, so processID is still 0 here, and
            // LoadJsonData's catch does not call KillBatchScriptProcess.
            LoadJsonData(configurationJsonPath, out dynamic configurationJsonDataObj, out string SecretKeyValue, out string httpPortNumber, out string httpsPortNumber);

            // Only the first two arguments are used; extra arguments are ignored, and a
            // non-numeric first argument makes Convert.ToInt32 throw unhandled.
            for (int i = 0; i < args.Length; i++)
            {
                if (i == 0)
                {
                    processID = Convert.ToInt32(args[i]);
                    Console.WriteLine(args[i].ToString());
                }
                else if (i == 1)
                {
                    // Convert.ToBoolean accepts "true" or "false" in any letter case and throws on
                    // other text.
                    toDOValaidation = Convert.ToBoolean(args[i]);
                    Console.WriteLine("Doing Validation");
                }
            }

            if (toDOValaidation == true)
            {
                ValidateJson(SecretKeyValue, httpPortNumber, httpsPortNumber);
            }           
            else if (toDOValaidation == false)
            {
                UpdateJsonFile(configurationJsonDataObj, SecretKeyValue, httpPortNumber, httpsPortNumber);
            }
            else
            {
                Console.WriteLine("Invalid");
            }
        }

        private static void LoadJsonData(string configurationJsonPath, out dynamic configurationJsonDataObj, out string SecretKeyValue, out string httpPortNumber, out string httpsPortNumber)
        {
            try
            {
                string configurationJsonData = File.ReadAllText(configurationJsonPath);
                configurationJsonDataObj = JsonConvert.DeserializeObject(configurationJsonData);
                // A key absent from the JSON yields null here, which ValidateJson's IsNullOrEmpty
                // check then catches.
                SecretKeyValue = configurationJsonDataObj["SecretKeyValue"];
                httpPortNumber = configurationJsonDataObj["httpPortNumber"];
                httpsPortNumber = configurationJsonDataObj["httpsPortNumber"];
            }
            catch (Exception ex)
            {                
                Console.WriteLine("LoadJsonData: {0}", ex.Message.ToString());
                Thread.Sleep(5000);
                throw;
            }
        }

        private static void UpdateJsonFile(dynamic configurationJsonDataObj, string SecretKeyValue, string httpPortNumber, string httpsPortNumber)
        {
            try
            {
                // If no uninstall entry matches, location is null, and the concatenation below
                // yields just "appsettings.json", resolved against the working directory.
                string location = GetInstallPath("uOPCPubSub.API");
                // The InstallLocation value must end in a path separator for the file name to be
                // placed inside that folder.
                location = location + "appsettings.json";

                dynamic appsettingsJsonDataObj = JsonConvert.DeserializeObject(File.ReadAllText(location));
                // Values come from the parsed configuration object, not from the string
                // parameters, which this method does not read.
                appsettingsJsonDataObj["PubSubBridgeAPI"]["SecretKey"] = configurationJsonDataObj["SecretKeyValue"];
                appsettingsJsonDataObj["WebHostingSettings"]["httpPort"] = configurationJsonDataObj["httpPortNumber"];
                appsettingsJsonDataObj["WebHostingSettings"]["httpsPort"] = configurationJsonDataObj["httpsPortNumber"];
                // The whole document is re-serialized and overwrites the file, indented, keeping
                // any keys it already had.
                string results = JsonConvert.SerializeObject(appsettingsJsonDataObj, Formatting.Indented);
                File.WriteAllText(location, results);

                Console.WriteLine("Updated Json Data");

                Thread.Sleep(1000);               
            }
            catch (Exception ex)
            {
                KillBatchScriptProcess();                
                Console.WriteLine("UpdateJsonFile: {0}", ex.Message.ToString());
                Thread.Sleep(5000);
                throw;
            }
        }

        private static void ValidateJson(string SecretKeyValue, string httpPortNumber, string httpsPortNumber)
        {
            try
            {
                if (string.IsNullOrEmpty(SecretKeyValue) ||
                  string.IsNullOrEmpty(httpPortNumber) ||
                  string.IsNullOrEmpty(httpsPortNumber)
                  )
                {
                    Console.WriteLine("Invalid Data in Configuration.json file");
                    KillBatchScriptProcess();
                }
                else
                {
                    Console.WriteLine("Valid Data");
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {                
                KillBatchScriptProcess();               
                Console.WriteLine("ValidateJson: {0}", ex.Message.ToString());
                Thread.Sleep(5000);
                throw;
            }
        }

        private static void KillBatchScriptProcess()
        {
            // GetProcessById throws if no process with that ID is running, so this call can itself
            // fail inside a catch block.
            Process batchScriptProcess = Process.GetProcessById(processID);
            batchScriptProcess.Kill();
            batchScriptProcess.CloseMainWindow();
            Thread.Sleep(5000);                     
        }

        static string GetInstallPath(string applicationName)
        {
            try
            {                
                // The native registry view is searched first; the WOW6432Node view is consulted
                // only when that search returns null.
                string installPath = FindApplicationPath(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                                                            applicationName);
                if (installPath == null)
                {
                    installPath = FindApplicationPath(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
                                                            applicationName);
                }
                return installPath;
            }
            catch (Exception ex)
            {
                KillBatchScriptProcess();                
                Console.WriteLine("GetInstallPath: {0}", ex.Message.ToString());
                Thread.Sleep(5000);
                throw;
            }
        }


        private static string FindApplicationPath(string keyPath, string applicationName)
        {
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath);
                // If the key does not exist, OpenSubKey returns null and this line throws, which
                // leads into the catch below.
                foreach (string subkey_name in key.GetSubKeyNames())
                {
                    RegistryKey subkey = key.OpenSubKey(subkey_name);
                    object value = subkey.GetValue("DisplayName");
                    // The DisplayName must match exactly and case-sensitively, and the first
                    // matching subkey wins.
                    if (value != null && value.ToString() == applicationName)
                    {
                        // A matching entry without an InstallLocation value makes ToString throw,
                        // which is then handled by the catch.
                        return subkey.GetValue("InstallLocation").ToString();
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                KillBatchScriptProcess();                
                Console.WriteLine("FindApplicationPath: {0}", ex.Message.ToString());
                Thread.Sleep(5000);
                throw;
            }          
        }        
    }
}
