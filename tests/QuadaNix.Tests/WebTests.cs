/*
 * Runs the installer for the web sites in director, producer and manage modes. It checks how
 * machine keys are copied from a sibling site or generated, and how an older Web.config is
 * migrated into appsettings.json, including a system.web wrapped in a location element. It also
 * checks the binding redirects written for Newtonsoft.Json and that a second run leaves the
 * installer's own output unchanged.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace QuadaNix.Tests
{
    public class WebTests
    {
        /// <summary>
        /// The short placeholder key values make it obvious whether the keys were copied or
        /// generated.
        /// </summary>
        const string SiblingKey = @"<machineKey decryption=""AES"" decryptionKey=""ABCD"" validation=""HMACSHA256"" validationKey=""1234"" />";

        [Fact]
        public void DirectorNewInstallSharesTheProducerMachineKey()
        {
            using (var tree = new InstallTree("Director"))
            {
                // Producer sits beside Director under Root. Its file is written as lower-case
                // web.config, which the MONO_IOMAP setting lets Mono find under either spelling.
                tree.Write("Producer/web.config", "<configuration><system.web>" + SiblingKey + "</system.web></configuration>");

                tree.Run("director");

                XmlElement root = tree.Xml("Web.config").DocumentElement;
                // Both keys match the sibling's keys, so the director copied them instead of
                // generating new ones.
                Assert.Equal("ABCD", root.SelectSingleNode("system.web/machineKey/@decryptionKey").Value);
                Assert.Equal("1234", root.SelectSingleNode("system.web/machineKey/@validationKey").Value);
                // Director mode writes a dbo connection string, which producer mode does not, and
                // both passwords stay quoted.
                Assert.Contains("User Id=dbo;Password=\"dbo=pw;\";", root.SelectSingleNode("connectionStrings/add[@name='DboConnectionString']/@connectionString").Value);
                Assert.Contains("User Id=usr;Password=\"usr&pw;\";", root.SelectSingleNode("connectionStrings/add[@name='ConnectionString']/@connectionString").Value);

                var settings = tree.Settings();
                Assert.NotNull(settings["Styles"]["Well"]);
                // Director mode omits FeatureAsmx, whereas producer and service modes write
                // "False".
                Assert.Null(settings["AppSettings"]["FeatureAsmx"]);
            }
        }

        [Fact]
        public void ProducerNewInstallWithoutSiblingGeneratesAKey()
        {
            using (var tree = new InstallTree("Producer"))
            {
                tree.Run("producer");

                XmlElement root = tree.Xml("Web.config").DocumentElement;
                // With no sibling site, new keys are generated as upper-case hex: 64 digits for
                // decryption and 128 for validation.
                Assert.Matches("^[0-9A-F]{64}$", root.SelectSingleNode("system.web/machineKey/@decryptionKey").Value);
                Assert.Matches("^[0-9A-F]{128}$", root.SelectSingleNode("system.web/machineKey/@validationKey").Value);
                // A fresh producer config also switches the glimpse element off and adds an
                // httpRuntime for the file-upload location.
                Assert.NotNull(root.SelectSingleNode("glimpse[@defaultRuntimePolicy='Off']"));
                Assert.NotNull(root.SelectSingleNode("location[@path='WizardSupport/SelectFileUpload']/system.web/httpRuntime"));
                Assert.Null(root.SelectSingleNode("connectionStrings/add[@name='DboConnectionString']"));
                Assert.Equal("False", (string)tree.Settings()["AppSettings"]["FeatureAsmx"]);
            }
        }

        [Fact]
        public void UpgradeMovesLegacySettingsIntoAppSettings()
        {
            using (var tree = new InstallTree("Manage"))
            {
                // The seeded config holds three legacy sections, URL and DatabaseType app
                // settings, Forms authentication with a membership provider, a page theme, an old
                // ReportViewer reference and a .json mime mapping. These are the upgrade paths the
                // assertions cover.
                tree.Write("Manage/Web.config", @"<configuration>
  <configSections>
    <section name=""transform"" type=""Old.Transform, Old"" />
    <section name=""datasource"" type=""Cybevex.Datasource.DatasourceSection, Cybevex.Datasource"" />
    <section name=""action"" type=""Cybevex.Action.ActionSection, Cybevex.Action"" />
  </configSections>
  <transform />
  <datasource><providers><add name=""D"" type=""My.Datasource, My"" conn=""c"" /></providers></datasource>
  <action><providers><add name=""E"" type=""Cybevex.Action.EmailAction, Cybevex.Action"" /><add name=""C"" type=""My.Action, My"" key=""v"" /></providers></action>
  <appSettings>
    <add key=""PortalURL"" value=""http://portal"" />
    <add key=""DirectorURL"" value=""http://manage"" />
    <add key=""ProducerURL"" value=""http://produce"" />
    <add key=""DatabaseType"" value=""SQL"" />
    <add key=""Other"" value=""kept"" />
  </appSettings>
  <system.web>
    <compilation targetFramework=""4.0""><assemblies><add assembly=""Microsoft.ReportViewer.Common, Version=9.0.0.0, Culture=neutral, PublicKeyToken=B03F5F7F11D50A3A"" /></assemblies></compilation>
    <authentication mode=""Forms""><forms name=""myAuth"" timeout=""45"" /></authentication>
    <membership defaultProvider=""F""><providers><add name=""F"" type=""Cybevex.MembershipSecurity.FormsMembershipProvider, Cybevex.MembershipSecurity"" /></providers></membership>
    <machineKey decryptionKey=""EC25B2AE0C71034C604BB4E4FCA93E76891A061CBEDF0706"" validationKey=""AA"" />
    <pages theme=""Blue"" />
  </system.web>
  <system.webServer><staticContent><mimeMap fileExtension="".json"" mimeType=""application/json"" /></staticContent></system.webServer>
</configuration>");

                tree.Run("manage");

                XmlElement root = tree.Xml("Web.config").DocumentElement;
                // Only nlog remains declared: the three legacy declarations are dropped and nlog
                // is added.
                Assert.Equal(new[] { "nlog" }, root.SelectNodes("configSections/section/@name").Cast<XmlNode>().Select(n => n.Value));
                Assert.Null(root.SelectSingleNode("transform"));
                Assert.Null(root.SelectSingleNode("datasource"));
                // SelectSingleNode returns the first add element, so "Other" being first shows
                // that the four keys above it were removed.
                Assert.Equal("Other", root.SelectSingleNode("appSettings/add/@key").Value);
                // Forms authentication becomes None and its forms element is dropped; its name and
                // timeout reappear under Authentication.Settings.
                Assert.Equal("None", root.SelectSingleNode("system.web/authentication/@mode").Value);
                Assert.Null(root.SelectSingleNode("system.web/authentication/forms"));
                Assert.Null(root.SelectSingleNode("system.web/membership/providers/add"));
                Assert.Null(root.SelectSingleNode("system.web/pages/@theme"));
                // The seeded decryption key does not match this 64-digit pattern, so passing shows
                // it was replaced.
                Assert.Matches("^[0-9A-F]{64}$", root.SelectSingleNode("system.web/machineKey/@decryptionKey").Value);
                Assert.Equal("4.6.2", root.SelectSingleNode("system.web/compilation/@targetFramework").Value);
                Assert.Equal("4.6.2", root.SelectSingleNode("system.web/httpRuntime/@targetFramework").Value);
                Assert.StartsWith("Microsoft.ReportViewer.Common, Version=11.0.0.0", root.SelectSingleNode("system.web/compilation/assemblies/add/@assembly").Value);
                // The following-sibling axis requires the new remove element to come before the
                // existing .json mimeMap.
                Assert.NotNull(root.SelectSingleNode("system.webServer/staticContent/remove[@fileExtension='.json']/following-sibling::mimeMap[@fileExtension='.json']"));
                Assert.Contains("Version=11.0.0.0", root.SelectSingleNode("system.web/httpHandlers/add[@path='Reserved.ReportViewerWebControl.axd']/@type").Value);

                var settings = tree.Settings();
                // The JObject indexer is case-sensitive, so PortalURL is stored as "portalurl".
                // DirectorURL and ProducerURL are renamed to ManageURL and ProduceURL, and
                // DatabaseType is dropped.
                Assert.Equal("http://portal", (string)settings["AppSettings"]["portalurl"]);
                Assert.Equal("http://manage", (string)settings["AppSettings"]["ManageURL"]);
                Assert.Equal("http://produce", (string)settings["AppSettings"]["ProduceURL"]);
                Assert.Equal("Blue", (string)settings["AppSettings"]["Theme"]);
                Assert.Null(settings["AppSettings"]["databasetype"]);
                Assert.Equal("myAuth", (string)settings["Authentication"]["Settings"]["CookiePrefix"]);
                Assert.Equal("45", (string)settings["Authentication"]["Settings"]["Timeout"]);
                // Custom providers are keyed by type name and keep only their extra attributes.
                // The built-in email action maps instead to its builtin extension.
                Assert.Equal("c", (string)settings["LegacyDatasources"]["My.Datasource, My"]["conn"]);
                Assert.Equal("v", (string)settings["LegacyActions"]["My.Action, My"]["key"]);
                var extensions = settings["Extensions"].Select(e => (string)e).ToList();
                // A custom type is wrapped in a generic legacy adapter, with its
                // assembly-qualified name inside double brackets.
                Assert.Contains("Cybevex.Datasource.LegacyDatasource`1[[My.Datasource, My]], Cybevex.Datasource", extensions);
                Assert.Contains("Cybevex.Action.LegacyAction`1[[My.Action, My]], Cybevex.Action", extensions);
                Assert.Contains("Cybevex.Extension.ActionBuiltin.EmailAction, Cybevex.Extension.ActionBuiltin", extensions);
                Assert.Contains("Cybevex.Extension.EscalationBuiltin.TerminateWorkflowEscalation, Cybevex.Extension.EscalationBuiltin", extensions);
            }
        }

        [Fact]
        public void UpgradeEditsSystemWebInsideLocationAndConvertsBasicWindowsProvider()
        {
            using (var tree = new InstallTree("Director"))
            {
                // Here system.web exists only inside location path ".", so every edit must land
                // there and no top-level copy may be created.
                tree.Write("Director/Web.config", @"<configuration>
  <location path=""."">
    <system.web>
      <compilation />
      <authentication mode=""Windows"" />
      <membership defaultProvider=""BW""><providers><clear /><add name=""BW"" type=""Cybevex.MembershipSecurity.BasicWindowsMembershipProvider, Cybevex.MembershipSecurity"" domain=""CORP"" /></providers></membership>
      <pages theme=""Red"" />
    </system.web>
  </location>
</configuration>");

                tree.Run("director");

                XmlElement root = tree.Xml("Web.config").DocumentElement;
                Assert.Null(root.SelectSingleNode("system.web"));
                XmlNode web = root.SelectSingleNode("location[@path='.']/system.web");
                // The machine key and the 4.6.2 httpRuntime are added inside the location element.
                Assert.NotNull(web.SelectSingleNode("machineKey"));
                Assert.Equal("4.6.2", web.SelectSingleNode("httpRuntime/@targetFramework").Value);
                // The basic Windows provider and the defaultProvider that names it are both
                // removed.
                Assert.Null(web.SelectSingleNode("membership/providers/add"));
                Assert.Null(web.SelectSingleNode("membership/@defaultProvider"));

                var settings = tree.Settings();
                Assert.Equal("Red", (string)settings["AppSettings"]["Theme"]);
                // The provider's domain moves to Authentication.Windows, with Basic set to "True".
                Assert.Equal("CORP", (string)settings["Authentication"]["Windows"]["domain"]);
                Assert.Equal("True", (string)settings["Authentication"]["Windows"]["Basic"]);
                // This provider is converted to Windows settings, so the generic membership
                // identity extension must not be listed.
                Assert.DoesNotContain("Cybevex.MembershipSecurity.MembershipProviderIdentity, Cybevex.MembershipSecurity", settings["Extensions"].Select(e => (string)e));
            }
        }

        /// <summary>
        /// The assembly copy goes where each site loads its libraries: the web site's bin folder,
        /// or beside the scheduler executable.
        /// </summary>
        [Theory]
        [InlineData("Director", "director", "Director/bin/Newtonsoft.Json.dll", "Web.config")]
        [InlineData("Scheduler", "service", "Scheduler/Newtonsoft.Json.dll", "CybevexScheduler.exe.config")]
        public void BindingRedirectPointsAtTheAssemblyBesideTheSite(string folder, string appType, string assembly, string config)
        {
            using (var tree = new InstallTree(folder))
            {
                // This copies the installer's own Newtonsoft.Json, so the expected version is read
                // from the same file.
                string source = Path.Combine(tree.Site, "Installer", "Newtonsoft.Json.dll");
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(tree.Root, assembly)));
                File.Copy(source, Path.Combine(tree.Root, assembly));

                tree.Run(appType);

                // The assemblyBinding elements live in the asm.v1 namespace, so each step of the
                // XPath needs the prefix.
                var ns = new XmlNamespaceManager(new NameTable());
                ns.AddNamespace("asm", "urn:schemas-microsoft-com:asm.v1");
                XmlNode redirect = tree.Xml(config).DocumentElement.SelectSingleNode(
                    "runtime/asm:assemblyBinding/asm:dependentAssembly[asm:assemblyIdentity/@name='Newtonsoft.Json']/asm:bindingRedirect", ns);
                string version = System.Reflection.AssemblyName.GetAssemblyName(source).Version.ToString();
                Assert.Equal(version, redirect.Attributes["newVersion"].Value);
                Assert.Equal("0.0.0.0-" + version, redirect.Attributes["oldVersion"].Value);
            }
        }

        /// <summary>
        /// Running the installer over its own output must leave both files byte-for-byte identical.
        /// </summary>
        [Theory]
        [InlineData("Director", "director", "Web.config")]
        [InlineData("Scheduler", "service", "CybevexScheduler.exe.config")]
        public void SecondRunLeavesItsOwnOutputUnchanged(string folder, string appType, string config)
        {
            using (var tree = new InstallTree(folder))
            {
                tree.Run(appType);
                string configText = File.ReadAllText(Path.Combine(tree.Site, config));
                string settingsText = File.ReadAllText(Path.Combine(tree.Site, "appsettings.json"));

                tree.Run(appType);

                Assert.Equal(configText, File.ReadAllText(Path.Combine(tree.Site, config)));
                Assert.Equal(settingsText, File.ReadAllText(Path.Combine(tree.Site, "appsettings.json")));
            }
        }
    }
}
