/*
 * Tests the helper program by launching it under mono as a child process with HOME set to a
 * temporary folder, then checking what it prints, the JSON files it leaves in a shared folder, and
 * the registry entries Mono writes under that HOME. Each test instance has its own temporary HOME
 * and its own list of saved files. Dispose deletes both. Run snapshots the folder before and after
 * a run to find the new files.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Xunit;

namespace HelperApp.Tests
{
    // Starts the real HelperAPP.exe with mono, as the installer would, with HOME (so Mono's registry) in a temporary folder.
    public class HelperTests : IDisposable
    {
        /// <summary>
        /// Derived from the test output path by swapping project and framework names, e.g.
        /// .../HelperAPP.Tests/bin/Debug/net10.0/ becomes
        /// .../HelperAPP/bin/Debug/net48/HelperAPP.exe.
        /// </summary>
        static readonly string Exe = AppContext.BaseDirectory.Replace("HelperAPP.Tests", "HelperAPP").Replace("net10.0", "net48") + "HelperAPP.exe";
        /// <summary>
        /// This folder is shared by all runs and is never emptied, so tests find their own files by
        /// comparing listings.
        /// </summary>
        const string Folder = "/usr/share/Talranix/PowerRegister/VNDR";

        readonly string home = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Files the program saved into Folder, which lies outside home, so Dispose must delete
        /// them one by one.
        /// </summary>
        readonly List<string> made = new List<string>();

        public void Dispose()
        {
            made.ForEach(File.Delete);
            Directory.Delete(home, true);
        }

        Process Start(params string[] args)
        {
            // Only standard output is redirected, so every caller has to read it.
            var info = new ProcessStartInfo("mono", new[] { Exe }.Concat(args)) { RedirectStandardOutput = true };
            info.Environment["HOME"] = home;
            info.Environment["TZ"] = "Asia/Tokyo"; // so that local time is not UTC
            return Process.Start(info);
        }

        /// <summary>
        /// Returns an empty list before the program first creates the folder, so Except still
        /// works.
        /// </summary>
        static string[] Files() => Directory.Exists(Folder) ? Directory.GetFiles(Folder) : new string[0];

        // Runs the program to its end; returns what it printed and the files it saved.
        (string Output, string[] Saved) Run(params string[] args)
        {
            string[] before = Files();
            using Process process = Start(args);
            // Output is read to the end before waiting, so a full pipe cannot block the child.
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(30000));
            // Any file that appears during the run counts as saved by it, so nothing else may
            // write to Folder at the same time.
            string[] saved = Files().Except(before).ToArray();
            made.AddRange(saved);
            return (output, saved);
        }

        static Dictionary<string, string> Read(string file) => JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file));

        [Fact]
        public void SavesParametersUnderTheirHash()
        {
            string file = Assert.Single(Run("BRND=Acme", "MODL=X1", "SRNM=12345", "PCAT=Pro").Saved);
            var json = Read(file);
            Assert.Equal(new[] { "Acme", "X1", "12345", "Pro" }, new[] { json["BRND"], json["MODL"], json["SRNM"], json["PCAT"] });
            // TIME is compared with UtcNow, and TZ is Asia/Tokyo, so a local timestamp would be
            // hours ahead and fail the one-minute range.
            DateTime time = DateTime.ParseExact(json["TIME"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            Assert.InRange(DateTime.UtcNow - time, TimeSpan.Zero, TimeSpan.FromMinutes(1));
            // The name is lowercase hex MD5 of BRND, MODL, SRNM and TIME joined with no
            // separators, e.g. "AcmeX112345" followed by the time.
            string hash = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes("AcmeX112345" + json["TIME"])));
            Assert.Equal(hash + ".json", Path.GetFileName(file));

            json = Read(Assert.Single(Run("BRND=Acme").Saved));
            Assert.Equal(new[] { "Standard", "Missing", "Missing" }, new[] { json["PCAT"], json["MODL"], json["SRNM"] });
        }

        [Fact]
        public void WithoutBrandSavesNothing()
        {
            var (output, saved) = Run("MODL=X1", "SRNM=12345");
            Assert.Contains("ERROR 10: Required parameter missing or empty", output);
            Assert.Empty(saved);
        }

        [Fact]
        public void AppliesTheArgumentRules()
        {
            // Thirteen arguments trigger error 11. "/MODL" keeps its value without the slash. A
            // 101-character value gives error 13 and SRNM falls back to Missing. A 21-character
            // name gives error 12 and is dropped. "FLAG" with no '=' is stored as empty.
            var (output, saved) = Run("BRND=Acme", "/MODL=X1", "SRNM=" + new string('9', 101), new string('N', 21) + "=1",
                "FLAG", "A=1", "B=2", "C=3", "D=4", "E=5", "F=6", "G=7");
            Assert.Contains("ERROR 11: More than 10 parameters found", output);
            Assert.Contains("ERROR 12: Bad parameter name found", output);
            Assert.Contains("ERROR 13: Bad parameter value found", output);
            var json = Read(Assert.Single(saved));
            Assert.Equal(new[] { "X1", "Missing", "" }, new[] { json["MODL"], json["SRNM"], json["FLAG"] });
            Assert.DoesNotContain(new string('N', 21), json.Keys);
        }

        [Fact]
        public void MarksTheSiteTrustedInTheRegistry()
        {
            string output = Run().Output;
            Assert.Contains("Registry Key 1 added.\nRegistry Key 2 added.", output);
            foreach (string zone in new[] { "domains", "escdomains" })
            {
                string values = home + "/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/internet settings/zonemap/"
                    + zone + "/productregister.example/values.xml";
                var read = XDocument.Load(values).Root.Elements("value").Select(v => v.Attribute("name").Value + " " + v.Attribute("type").Value + " " + v.Value);
                // The values are sorted first, so the order in the XML does not matter.
                Assert.Equal(new[] { "http int 2", "https int 2" }, read.Order());
            }
        }

        [Fact]
        public void DebugPrintsWhatItDidAndShowsIt()
        {
            string[] before = Files();
            using Process process = Start("BRND=Acme", "/DEBUG");
            // xdotool waits up to 20 seconds for the visible dialog, focuses it and presses
            // Return. A nonzero exit code means the dialog never appeared.
            try
            {
                using Process box = Process.Start("timeout", "20 xdotool search --sync --onlyvisible --name \"Serial Number HelperApp\" windowfocus --sync key Return");
                box.WaitForExit();
                Assert.Equal(0, box.ExitCode);
                Assert.True(process.WaitForExit(30000));
                Assert.Equal(0, process.ExitCode);
            }
            finally
            {
                // A program that hangs is killed, and its files are still recorded so Dispose
                // removes them.
                if (!process.HasExited) { process.Kill(); }
                made.AddRange(Files().Except(before));
            }
            string output = process.StandardOutput.ReadToEnd();
            string file = Assert.Single(made);

            Assert.Contains("Build: " + AssemblyName.GetAssemblyName(Exe).Version + "\n", output);
            Assert.Contains("Hash: " + Path.GetFileNameWithoutExtension(file) + "\nPath: " + file + "\n", output);
            Assert.Contains("DEBUG: true\n", output);
            // Every saved entry except DEBUG must be printed as "key: value". DEBUG is checked
            // above as "true".
            foreach (var entry in Read(file).Where(e => e.Key != "DEBUG")) { Assert.Contains(entry.Key + ": " + entry.Value + "\n", output); }
        }
    }
}
