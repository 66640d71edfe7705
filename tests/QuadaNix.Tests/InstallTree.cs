/*
 * Builds a throwaway install folder under the temp directory and copies the built installer and
 * its JSON library into it. It runs the installer under mono with fixed connection arguments, then
 * reads back the XML config and appsettings.json that the installer writes. Each test creates one
 * inside a using block, so Dispose removes the whole tree afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QuadaNix.Tests
{
    /// <summary>
    /// A temporary install as the installer lays it out: the built QuadaNix.exe sits in
    /// root/&lt;Product&gt;/Installer and writes its files into root/&lt;Product&gt;.
    /// </summary>
    internal sealed class InstallTree : IDisposable
    {
        public readonly string Root;
        public readonly string Site;

        public InstallTree(string productFolder)
        {
            // The "N" format gives 32 hex digits with no dashes, so every tree gets its own folder
            // and concurrent tests never share files.
            Root = Path.Combine(Path.GetTempPath(), "quadanix-" + Guid.NewGuid().ToString("N"));
            Site = Path.Combine(Root, productFolder);
            Directory.CreateDirectory(Path.Combine(Site, "Installer"));
            // Both files come from the test output directory, so the installer can load its JSON
            // dependency from its own folder.
            foreach (string file in new[] { "QuadaNix.exe", "Newtonsoft.Json.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(Site, "Installer", file));
        }

        /// <summary>Writes a file relative to the root, e.g. "Producer/web.config".</summary>
        public void Write(string path, string text)
        {
            string full = Path.Combine(Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
        }

        /// <summary>Starts QuadaNix.exe with the ten positional arguments and waits for it.</summary>
        public void Run(string appType, string dboWinAuth = "0", string standardWinAuth = "0")
        {
            // The order of these ten arguments matters. The passwords contain '=', ';' and '&' so
            // the tests can check quoting in connection strings, for example Password="dbo=pw;".
            string[] args = { appType, "srv", "db", "dbo", "dbo=pw;", dboWinAuth, "SQL", "usr", "usr&pw;", standardWinAuth };
            // Each argument is wrapped in double quotes, and none contains a space or a quote, so
            // the command line splits back into the same ten values.
            var info = new ProcessStartInfo("mono", "QuadaNix.exe " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = Path.Combine(Site, "Installer"),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // MONO_IOMAP=all lets Mono resolve file paths regardless of letter case.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(info))
            {
                // The installer's combined output becomes the assertion message, so a nonzero exit
                // shows what went wrong.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, output);
            }
        }

        public XmlDocument Xml(string file)
        {
            var doc = new XmlDocument();
            // This path is relative to Site, whereas Write takes paths relative to Root.
            doc.Load(Path.Combine(Site, file));
            return doc;
        }

        public JObject Settings()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(Site, "appsettings.json")));
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
