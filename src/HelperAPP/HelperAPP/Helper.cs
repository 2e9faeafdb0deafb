/*
 * Checks that the Windows version is new enough, writes two current-user registry entries for one
 * domain, then turns `/NAME=value` command-line arguments into a dictionary. When a `BRND`
 * argument is present, it fills in defaults, stamps the UTC time and saves the dictionary as JSON.
 * The file is named by an MD5 hash of the brand, model, serial and time fields. Every message goes
 * through `PrintConsole`, which both prints it and stores it in a shared buffer that DEBUG mode
 * shows in a message box at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Reflection;

namespace HelperApp
{
    class Helper
    {
        /// <summary>
        /// Used as the last folder segment in `GetSettingsFileFullPath`.
        /// </summary>
        const string MFGR = "VNDR";
        const string DEFAULT_EXTENSION = ".json";

        /// <summary>
        /// Collects every line written by `PrintConsole`, including error lines, so DEBUG mode can
        /// show the whole run in one message box.
        /// </summary>
        static StringBuilder consoleText = new StringBuilder();
		
        /// <summary>
        /// Private constructor, since all members are static and the class is never instantiated.
        /// </summary>
        private Helper() { }


        private static void PrintConsole(string line)
        {
            consoleText.AppendLine(line);
            Console.WriteLine(line);
        }


        public static string GetVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }


        /// <summary>
        /// Returns true when the major version is above 6, or is 6 with a minor version above 0.
        /// For example, 6.0 gives false, while 6.1 and 10.0 give true.
        /// </summary>
        public static bool InstallOnThisOperatingSystem()
        {
            int OSVersion_Maj = Environment.OSVersion.Version.Major;
            int OSVersion_Min = Environment.OSVersion.Version.Minor;

            if (OSVersion_Maj > 6)
            {
                return true;
            }
            if (OSVersion_Maj >= 6 && OSVersion_Min > 0)
            {
                return true;
            }

            return false;
        }


        public static void AddRegistryKeys()
        {
            try
            {
                // Each key has its own try block so a failure on the first does not stop the
                // second. Exceptions are swallowed, so only successes get reported.
                RegistryKey key1 = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\Domains\\productregister.example");
                key1 = key1.CreateSubKey("");
                RegistryValueKind type = RegistryValueKind.DWord;
                key1.SetValue("http", "00000002", type);
                key1.SetValue("https", "00000002", type);
                key1.Close();
                PrintConsole("Registry Key 1 added.");
            }
            catch (Exception) { }

            try
            {
                // Same `http` and `https` values as above, written under `EscDomains` instead of
                // `Domains`.
                RegistryKey key2 = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\EscDomains\\productregister.example");
                key2 = key2.CreateSubKey("");
                RegistryValueKind type = RegistryValueKind.DWord;
                key2.SetValue("http", "00000002", type);
                key2.SetValue("https", "00000002", type);
                key2.Close();
                PrintConsole("Registry Key 2 added.");
            }
            catch (Exception) { }
        }


        static void Main(string[] args)
        {
        // These stay empty when `BRND` is missing, and DEBUG output then prints them empty.
        string Md5 = "";
        string finalPath = "";

            // Check if OS version compatible
            if (InstallOnThisOperatingSystem() == false)
            {
                // Returning here skips the registry writes, the argument parsing and all DEBUG
                // output.
                return;
            }

            AddRegistryKeys();
		
		    Dictionary<string, string> parameters = ParseArguments(args);
		
		    if (parameters.ContainsKey("BRND"))
		    {
		        // Defaults guarantee that the keys used in the hash exist, so the dictionary
		        // lookups below cannot throw.
		        if (!parameters.ContainsKey("PCAT")) { parameters["PCAT"] = "Standard"; }
		        if (!parameters.ContainsKey("MODL")) { parameters["MODL"] = "Missing"; }
		        if (!parameters.ContainsKey("SRNM")) { parameters["SRNM"] = "Missing"; }
		        // Always overwrites any passed `TIME`. Because of the seconds-resolution UTC
		        // stamp, the same brand, model and serial give a new file name each second.
		        parameters["TIME"] = System.DateTime.Now.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss");
		      
			    Md5 = GetMd5Hash(parameters["BRND"] + parameters["MODL"] + parameters["SRNM"] + parameters["TIME"]);
		
				// The resulting path is the folder plus 32 hex characters, followed by `.json`.
				finalPath = GetSettingsFileFullPath(Md5);
				finalPath = finalPath + DEFAULT_EXTENSION;
				finalPath = finalPath.Trim();
				SaveSettings(finalPath, parameters);
		    }
		
		    else
		    {
		            PrintConsole("ERROR 10: Required parameter missing or empty");
		    }
		
		
		    if (parameters.ContainsKey("DEBUG"))
		    {
				    // Set after saving, so the file keeps whatever value was passed, such as ""
				    // for a bare `/DEBUG`, while the dump below shows "true".
				    parameters["DEBUG"] = "true";
				    PrintConsole("Build: " + GetVersion());
				    PrintConsole("Hash: " + Md5);
				    PrintConsole("Path: " + finalPath);
				
			        PrintConsole("******* Passed Parameters *******");
					foreach (KeyValuePair<string, string> entry in parameters)
					  {
					  	 PrintConsole(entry.Key + ": " + entry.Value);
					  }
					// Shows every buffered line, including earlier registry and error messages.
					MessageBox.Show(consoleText.ToString(), "Serial Number HelperApp");
		    }
		


        }


        /// <summary>
        /// Splits each argument at its first '=', so `/K=a=b` gives key `K` and value `a=b`. Every
        /// '/' is removed from the name but not from the value. Arguments without '=' become keys
        /// with an empty value. A repeated name keeps the last value.
        /// </summary>
        public static Dictionary<string, string> ParseArguments(string[] args)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();

            foreach (string arg in args)
            {
                if(arg.Contains("="))
                {
                    string[] parts = arg.Split(new char[] { '=' }, 2);

                    // Length limits are checked on the raw name, slashes included. An over-long
                    // name or value is skipped with an error instead of being stored.
                    if (parts[0].Length <= 20)
                    {
                        if (parts[1].Length <= 100)
                        {
                            parameters[parts[0].Replace("/", "")] = parts[1];
                        }
                        else
                        {
                            PrintConsole("ERROR 13: Bad parameter value found");
                        }
                    }
                    else
                    {
                        PrintConsole("ERROR 12: Bad parameter name found");
                    }
                } 
                else
                {
                    parameters[arg.Replace("/", "")] = "";
                }
            }

            // Fires at 10 or more entries and only prints a message, so all parsed parameters are
            // still returned.
            if (parameters.Count >= 10)
            {
                PrintConsole("ERROR 11: More than 10 parameters found");
            }

            return parameters;
        }


        /// <summary>
        /// Builds `CommonApplicationData\Talranix\PowerRegister\VNDR\fileName`. If creating the
        /// folder fails, the path is still returned, and the later write fails in `SaveSettings`.
        /// </summary>
        public static string GetSettingsFileFullPath(string fileName)
        {

            string subfolder = Path.Combine("Talranix", "PowerRegister");
            subfolder = Path.Combine(subfolder, MFGR);
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), subfolder);
            if (!Directory.Exists(folder))
            {
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch (Exception ex)
                {
                    PrintConsole("ERROR 20: Unable to write file " + ex.Message);
                }
            }
            return Path.Combine(folder, fileName);
        }


        /// <summary>
        /// Deletes any existing file, then writes the dictionary as one JSON object. The method
        /// returns 1 whenever it reaches the end, even if writing failed, since such failures are
        /// only printed.
        /// </summary>
        public static int SaveSettings(string filepath, Dictionary<string, string> content)
        {
			try
			{
				if (File.Exists(filepath))  { File.Delete(filepath); }
			}
			catch (Exception ex)
			{
				PrintConsole(ex.Message);
			}
			
            FileInfo myFile = new FileInfo(filepath);

            if (myFile == null)
            {
                return 0;
            }

            try
            {
                using (StreamWriter sw = myFile.CreateText())
                {
                    // `JavaScriptSerializer` writes a `Dictionary<string, string>` as a JSON
                    // object of string pairs.
                    sw.Write(new JavaScriptSerializer().Serialize(content));
                }
            }
            catch (Exception ex)
            {
                PrintConsole(ex.Message);
            }

            // This second check reports a missing file after a failed write, whose exception
            // message was already printed above.
            if (File.Exists(myFile.FullName) == false)
            {
                PrintConsole("ERROR 20: Unable to write file");
            }

            return 1;
        }


        /// <summary>
        /// Hashes the UTF-8 bytes of the input with MD5 and returns the 16-byte result as 32
        /// lowercase hex characters.
        /// </summary>
        private static string GetMd5Hash(string input)
        {
            // Convert the input string to a byte array and compute the hash.
            byte[] data = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                // "x2" pads each byte to two lowercase hex digits, so byte 10 becomes "0a" rather
                // than "a".
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

    }
}
