/*
 * Runs the installer in service mode against a Scheduler tree and checks the scheduler config and
 * appsettings.json that it produces. The fresh-install theory covers both SQL and Windows
 * authentication for the standard user. The upgrade test seeds an older config with custom
 * sections, a provider list and LDAP membership, then checks that those settings move into
 * appsettings.json while the user's mail settings survive.
 */
using System.Linq;
using System.Xml;
using Xunit;

namespace QuadaNix.Tests
{
    public class ServiceTests
    {
        const string Config = "CybevexScheduler.exe.config";

        /// <summary>
        /// With "0" the standard user logs in with SQL credentials, and the password is quoted
        /// because it contains ';' and '&amp;'. With "1" those credentials become SSPI. The
        /// expected text is only the tail appended after the fixed provider, catalog and source
        /// prefix.
        /// </summary>
        [Theory]
        [InlineData("0", "User Id=usr;Password=\"usr&pw;\";")]
        [InlineData("1", "Integrated Security=SSPI;")]
        public void NewInstallWritesConfigAndSettings(string standardWinAuth, string credentials)
        {
            using (var tree = new InstallTree("Scheduler"))
            {
                // Only the standard user's flag varies here; the dbo account stays on SQL
                // authentication.
                tree.Run("service", standardWinAuth: standardWinAuth);

                XmlElement root = tree.Xml(Config).DocumentElement;
                string connection = root.SelectSingleNode("connectionStrings/add[@name='ConnectionString']/@connectionString").Value;
                // The values srv and db are the fixed server and database arguments from
                // InstallTree.Run.
                Assert.Equal("Provider=SQLOLEDB.1;Persist Security Info=False;Initial Catalog=db;Data Source=srv;" + credentials, connection);
                // On a fresh install the SMTP host defaults to loopback and the runtime targets
                // 4.6.2.
                Assert.Equal("127.0.0.1", root.SelectSingleNode("system.net/mailSettings/smtp/network/@host").Value);
                Assert.Equal(".NETFramework,Version=v4.6.2", root.SelectSingleNode("startup/supportedRuntime/@sku").Value);

                var settings = tree.Settings();
                // Service mode writes FeatureAsmx as "False", whereas director mode leaves it out.
                Assert.Equal("False", (string)settings["AppSettings"]["FeatureAsmx"]);
                // Extensions is a JSON array of assembly-qualified type names, turned into strings
                // so Contains can compare them.
                var extensions = settings["Extensions"].Select(e => (string)e).ToList();
                Assert.Contains("Cybevex.Extension.DatasourceBuiltin.SqlServerDatasource, Cybevex.Extension.DatasourceBuiltin", extensions);
                Assert.Contains("Cybevex.Extension.ActionBuiltin.EmailAction, Cybevex.Extension.ActionBuiltin", extensions);
                Assert.Contains("Cybevex.Extension.EscalationBuiltin.EmailEscalation, Cybevex.Extension.EscalationBuiltin", extensions);
            }
        }

        [Fact]
        public void UpgradeRemovesLegacySectionsAndMovesProvidersToSettings()
        {
            using (var tree = new InstallTree("Scheduler"))
            {
                // The printer provider carries its own XML comment. Commenting out the delivery
                // section around it would nest comments, which is why the saved file must be
                // checked to still parse.
                tree.Write("Scheduler/" + Config, @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <section name=""delivery"" type=""Cybevex.Delivery.DeliverySection, Cybevex.Delivery"" />
    <section name=""submission"" type=""Cybevex.Submission.SubmissionSection, Cybevex.Submission"" />
    <section name=""action"" type=""Cybevex.Action.ActionSection, Cybevex.Action"" />
    <section name=""state"" type=""Cybevex.State.StateSection, Cybevex.State"" />
  </configSections>
  <delivery><providers><!-- old printer --><add name=""Printer"" type=""Cybevex.Delivery.PrinterDeliveryProvider, Cybevex.Delivery"" printerName=""P1"" copies=""2"" /></providers></delivery>
  <submission><providers /></submission>
  <action><providers /></action>
  <state><providers><add name=""S"" type=""My.State, My"" table=""T"" /></providers></state>
  <system.web>
    <membership defaultProvider=""Ldap""><providers><add name=""Ldap"" type=""Cybevex.MembershipSecurity.LDAPMembershipProvider"" server=""ldap1"" /></providers></membership>
  </system.web>
  <system.net><mailSettings><smtp deliveryMethod=""SpecifiedPickupDirectory""><network host=""mail.example"" /></smtp></mailSettings></system.net>
  <startup><supportedRuntime version=""v4.0"" sku="".NETFramework,Version=v4.5"" /></startup>
</configuration>");

                tree.Run("service");

                // The saved file must still parse, with the delivery section kept as a comment.
                XmlElement root = tree.Xml(Config).DocumentElement;
                // All four legacy section declarations are removed, not just the ones whose
                // contents moved.
                Assert.Empty(root.SelectNodes("configSections/section"));
                foreach (string section in new[] { "delivery", "submission", "action", "state" })
                    Assert.Null(root.SelectSingleNode(section));
                // The first comment child of the root is the commented-out delivery element. The
                // provider entry is left out of it because its attributes move to Actions.Print.
                string comment = root.SelectSingleNode("comment()").Value;
                Assert.Contains("<delivery>", comment);
                Assert.DoesNotContain("PrinterDeliveryProvider", comment);
                Assert.Null(root.SelectSingleNode("system.web/membership/providers/add"));
                // Existing mail settings are kept rather than reset to defaults, while the runtime
                // sku is still raised to 4.6.2.
                Assert.Equal("SpecifiedPickupDirectory", root.SelectSingleNode("system.net/mailSettings/smtp/@deliveryMethod").Value);
                Assert.Equal("mail.example", root.SelectSingleNode("system.net/mailSettings/smtp/network/@host").Value);
                Assert.Equal(".NETFramework,Version=v4.6.2", root.SelectSingleNode("startup/supportedRuntime/@sku").Value);

                var settings = tree.Settings();
                // Attributes other than name and type become string values, so copies stays "2"
                // and does not become a number.
                Assert.Equal("P1", (string)settings["Actions"]["Print"]["printerName"]);
                Assert.Equal("2", (string)settings["Actions"]["Print"]["copies"]);
                // An unknown state provider is keyed by its type name and loaded through the
                // generic LegacyState wrapper shown in the extensions below.
                Assert.Equal("T", (string)settings["LegacyStates"]["My.State, My"]["table"]);
                Assert.Equal("ldap1", (string)settings["Authentication"]["LDAP"]["server"]);
                var extensions = settings["Extensions"].Select(e => (string)e).ToList();
                Assert.Contains("Cybevex.Extension.ActionBuiltin.PrintAction, Cybevex.Extension.ActionBuiltin", extensions);
                Assert.Contains("Cybevex.State.LegacyState`1[[My.State, My]], Cybevex.State", extensions);
                Assert.Contains("Cybevex.Extension.IdentityBuiltin.LDAPIdentity, Cybevex.Extension.IdentityBuiltin", extensions);
            }
        }
    }
}
