/*
 * Brings the XML configuration file in the directory above the running assembly up to date, or
 * writes a fresh one when none exists. An existing file is loaded into an XmlDocument and stripped
 * of retired section declarations and sections. It then passes through the UpgradeHelper steps,
 * gets SMTP and runtime defaults where they are missing, and is saved back in place. A missing
 * file is built as text with a connection string from the arguments, then written and reloaded so
 * binding redirects can be added through the DOM. AppSettings then creates appsettings.json, which
 * happens on the create path only.
 */
using System.IO;
using System.Reflection;
using System.Security;
using System.Text;
using System.Xml;

namespace QuadaNix
{
    public class AppConfig
    {
        /// <summary>
        /// Upgrades or creates the product's XML configuration file one directory above this
        /// assembly. A product of "service" targets CybevexScheduler.exe.config; any other value
        /// targets app.config.
        /// </summary>
        public static void UpdateAppConfig(string product, string server, string database, string standardUsername,
            string standardPassword, string standardWindowsAuth, string authMode)
        {
            //Get the module and assembly path
            string exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The path is the assembly directory plus a literal ".." segment, so for an assembly
            // in C:\App\bin the file C:\App\bin\..\app.config resolves to C:\App\app.config.
            string strConfigPath = null;
            // The match is exact and case-sensitive, so "Service" or null falls through to
            // app.config.
            if (product == "service")
            {
                strConfigPath = Path.Combine(Path.Combine(exePath, ".."), "CybevexScheduler.exe.config");
            }
            else
            {
                strConfigPath = Path.Combine(Path.Combine(exePath, ".."), "app.config");
            }

            // Existence alone picks the path; an existing but empty or malformed file is not
            // recreated but makes Load throw.
            if (File.Exists(strConfigPath))
            {
                //Get the file contents and remove obsolete sections
                XmlDocument objXmlDoc = new XmlDocument();
                objXmlDoc.Load(strConfigPath);

                // Each of the seven checks removes one declaration matched by its exact type
                // string. Only the first match is removed, so a second declaration of the same
                // type would remain. When configSections is absent, every check returns null and
                // nothing changes.
                if (objXmlDoc.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.Delivery.DeliverySection, Cybevex.Delivery']") != null)
                    objXmlDoc.DocumentElement.SelectSingleNode("configSections").RemoveChild(objXmlDoc.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.Delivery.DeliverySection, Cybevex.Delivery']"));

                if (objXmlDoc.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.Submission.SubmissionSection, Cybevex.Submission']") != null)
                    objXmlDoc.DocumentElement.SelectSingleNode("configSections").RemoveChild(objXmlDoc.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.Submission.SubmissionSection, Cybevex.Submission']"));

                if (objXmlDoc.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.Datasource.DatasourceSection, Cybevex.Datasource']") != null)
                    objXmlDoc.DocumentElement.SelectSingleNode("configSections").RemoveChild(objXmlDoc.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.Datasource.DatasourceSection, Cybevex.Datasource']"));

                if (objXmlDoc.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.Action.ActionSection, Cybevex.Action']") != null)
                    objXmlDoc.DocumentElement.SelectSingleNode("configSections").RemoveChild(objXmlDoc.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.Action.ActionSection, Cybevex.Action']"));

                if (objXmlDoc.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.CustomQuestion.CustomQuestionSection, Cybevex.CustomQuestion']") != null)
                    objXmlDoc.DocumentElement.SelectSingleNode("configSections").RemoveChild(objXmlDoc.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.CustomQuestion.CustomQuestionSection, Cybevex.CustomQuestion']"));

                if (objXmlDoc.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.Escalation.EscalationSection, Cybevex.Escalation']") != null)
                    objXmlDoc.DocumentElement.SelectSingleNode("configSections").RemoveChild(objXmlDoc.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.Escalation.EscalationSection, Cybevex.Escalation']"));

                if (objXmlDoc.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.State.StateSection, Cybevex.State']") != null)
                    objXmlDoc.DocumentElement.SelectSingleNode("configSections").RemoveChild(objXmlDoc.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.State.StateSection, Cybevex.State']"));

                // Provider and system.web upgrades are delegated to UpgradeHelper and act on the
                // same in-memory document that is saved at the end.
                UpgradeHelper.UpgradeProviders(objXmlDoc);
                UpgradeHelper.UpgradeConfig(objXmlDoc, "system.web", product);

                // Delivery and submission are kept as XML comments rather than deleted, so their
                // old settings stay readable without being parsed. The comment goes in after the
                // old node and before the node is removed, so it takes the same position.
                if (objXmlDoc.DocumentElement.SelectSingleNode("delivery") != null)
                {
                    XmlNode objOldNode = objXmlDoc.DocumentElement.SelectSingleNode("delivery");
                    // An XML comment may not contain "--", so the markers of comments nested in
                    // the section are defused before it is wrapped.
                    string strOuter = objOldNode.OuterXml.Replace("<!--", "!**").Replace("-->", "**");
                    XmlComment objNewNode = objXmlDoc.CreateComment(strOuter);
                    objXmlDoc.DocumentElement.InsertAfter(objNewNode, objOldNode);
                    objXmlDoc.DocumentElement.RemoveChild(objOldNode);
                }

                if (objXmlDoc.DocumentElement.SelectSingleNode("submission") != null)
                {
                    XmlNode objOldNode = objXmlDoc.DocumentElement.SelectSingleNode("submission");
                    // For example, an inner <!-- old --> becomes !** old ** in the comment text.
                    string strOuter = objOldNode.OuterXml.Replace("<!--", "!**").Replace("-->", "**");
                    XmlComment objNewNode = objXmlDoc.CreateComment(strOuter);
                    objXmlDoc.DocumentElement.InsertAfter(objNewNode, objOldNode);
                    objXmlDoc.DocumentElement.RemoveChild(objOldNode);
                }

                // The datasource through state sections are deleted outright with no copy kept;
                // only the first element of each name directly under the root goes.
                if (objXmlDoc.DocumentElement.SelectSingleNode("datasource") != null)
                {
                    XmlNode objOldNode = objXmlDoc.DocumentElement.SelectSingleNode("datasource");
                    objXmlDoc.DocumentElement.RemoveChild(objOldNode);
                }

                if (objXmlDoc.DocumentElement.SelectSingleNode("action") != null)
                {
                    XmlNode objOldNode = objXmlDoc.DocumentElement.SelectSingleNode("action");
                    objXmlDoc.DocumentElement.RemoveChild(objOldNode);
                }

                if (objXmlDoc.DocumentElement.SelectSingleNode("customquestion") != null)
                {
                    XmlNode objOldNode = objXmlDoc.DocumentElement.SelectSingleNode("customquestion");
                    objXmlDoc.DocumentElement.RemoveChild(objOldNode);
                }

                if(objXmlDoc.DocumentElement.SelectSingleNode("escalation") != null)
                {
                    XmlNode objOldNode = objXmlDoc.DocumentElement.SelectSingleNode("escalation");
                    objXmlDoc.DocumentElement.RemoveChild(objOldNode);
                }

                if (objXmlDoc.DocumentElement.SelectSingleNode("state") != null)
                {
                    XmlNode objOldNode = objXmlDoc.DocumentElement.SelectSingleNode("state");
                    objXmlDoc.DocumentElement.RemoveChild(objOldNode);
                }

                // The system.net/mailSettings/smtp/network path is built one level at a time,
                // creating only missing levels, so an existing SMTP setup is left as it is.
                if (objXmlDoc.DocumentElement.SelectSingleNode("system.net") == null)
                {
                    objXmlDoc.DocumentElement.AppendChild(objXmlDoc.CreateElement("system.net"));
                }

                if (objXmlDoc.DocumentElement.SelectSingleNode("system.net/mailSettings") == null)
                {
                    objXmlDoc.DocumentElement.SelectSingleNode("system.net").AppendChild(objXmlDoc.CreateElement("mailSettings"));
                }

                if (objXmlDoc.DocumentElement.SelectSingleNode("system.net/mailSettings/smtp") == null)
                {
                    objXmlDoc.DocumentElement.SelectSingleNode("system.net/mailSettings").AppendChild(objXmlDoc.CreateElement("smtp"));

                    // deliveryMethod is set only on a newly created smtp element; an existing smtp
                    // element without it gets none.
                    objXmlDoc.DocumentElement.SelectSingleNode("system.net/mailSettings/smtp").Attributes.Append(objXmlDoc.CreateAttribute("deliveryMethod"));
                    objXmlDoc.DocumentElement.SelectSingleNode("system.net/mailSettings/smtp/@deliveryMethod").InnerText = "Network";
                }

                if (objXmlDoc.DocumentElement.SelectSingleNode("system.net/mailSettings/smtp/network") == null)
                {
                    objXmlDoc.DocumentElement.SelectSingleNode("system.net/mailSettings/smtp").AppendChild(objXmlDoc.CreateElement("network"));
                }

                // The loopback host is added only when there is no host attribute at all; an empty
                // host value counts as present and is kept.
                if (objXmlDoc.DocumentElement.SelectSingleNode("system.net/mailSettings/smtp/network/@host") == null)
                {
                    objXmlDoc.DocumentElement.SelectSingleNode("system.net/mailSettings/smtp/network").Attributes.Append(objXmlDoc.CreateAttribute("host"));

                    objXmlDoc.DocumentElement.SelectSingleNode("system.net/mailSettings/smtp/network/@host").InnerText = "127.0.0.1";
                }

                // Only an existing sku attribute is rewritten; no startup element is added when it
                // is missing, unlike the create path.
                if (objXmlDoc.DocumentElement.SelectSingleNode("startup/supportedRuntime/@sku") != null)
                {
                    objXmlDoc.DocumentElement.SelectSingleNode("startup/supportedRuntime/@sku").InnerText = ".NETFramework,Version=v4.6.2";
                }

                // All edits so far exist only in memory, so an exception before Save leaves the
                // original file untouched; Save then overwrites it in place.
                UpgradeHelper.BindingRedirects(objXmlDoc, false);

                objXmlDoc.Save(strConfigPath);
            }
            else
            {
                //Write minimal required config
                StringBuilder sbConfig = new StringBuilder();

                // Every argument value goes through SecurityElement.Escape so it cannot end the
                // connectionString attribute early, e.g. a password a"b is written as a&quot;b.
                sbConfig.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
                sbConfig.AppendLine("<configuration>");
                sbConfig.AppendLine(" <connectionStrings>");
                sbConfig.AppendLine("        <clear />");

                // Only the exact string "1" selects integrated security; "0", "true", an empty
                // string or null give the username and password form.
                if (standardWindowsAuth == "1")
                {
                    sbConfig.AppendLine("       <add name=\"ConnectionString\" connectionString=\"Provider=SQLOLEDB.1;Persist Security Info=False;Initial Catalog=" + SecurityElement.Escape(WebConfig.ConnectionStringValue(database)) + ";Data Source=" + SecurityElement.Escape(WebConfig.ConnectionStringValue(server)) + ";Integrated Security=SSPI;\" providerName=\"System.Data.OleDb\" />");
                }
                else
                {
                    // Each part passes through WebConfig.ConnectionStringValue first, so the XML
                    // escape applies to whatever that method returns.
                    sbConfig.AppendLine("       <add name=\"ConnectionString\" connectionString=\"Provider=SQLOLEDB.1;Persist Security Info=False;Initial Catalog=" + SecurityElement.Escape(WebConfig.ConnectionStringValue(database)) + ";Data Source=" + SecurityElement.Escape(WebConfig.ConnectionStringValue(server)) + ";User Id=" + SecurityElement.Escape(WebConfig.ConnectionStringValue(standardUsername)) + ";Password=" + SecurityElement.Escape(WebConfig.ConnectionStringValue(standardPassword)) + ";\" providerName=\"System.Data.OleDb\" />");
                }

                sbConfig.AppendLine(" </connectionStrings>");
                sbConfig.AppendLine(" <system.net>");
                sbConfig.AppendLine("   <mailSettings>");
                sbConfig.AppendLine("     <smtp deliveryMethod=\"Network\">");
                sbConfig.AppendLine("       <network host=\"127.0.0.1\" />");
                sbConfig.AppendLine("     </smtp>");
                sbConfig.AppendLine("   </mailSettings>");
                sbConfig.AppendLine(" </system.net>");
                // Unlike the upgrade path, a fresh file always declares the runtime version and
                // sku.
                sbConfig.AppendLine(" <startup><supportedRuntime version=\"v4.0\" sku=\".NETFramework,Version=v4.6.2\"/></startup>");
                sbConfig.AppendLine("</configuration>");

                // The text is written and read back because BindingRedirects works on a loaded
                // XmlDocument.
                StreamWriter objWriter = new StreamWriter(strConfigPath);
                objWriter.Write(sbConfig.ToString());
                objWriter.Close();

                //Add Binding Redirects
                XmlDocument objXmlDoc = new XmlDocument();
                objXmlDoc.Load(strConfigPath);

                UpgradeHelper.BindingRedirects(objXmlDoc, false);

                objXmlDoc.Save(strConfigPath);				

                // appsettings.json is written only here, when the XML config had to be created,
                // using the same product value.
                AppSettings.CreateAppSettings(product);
            }
        }
    }
}
