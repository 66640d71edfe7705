/*
 * Writes the ASP.NET Web.config in the folder above the running assembly for the product named by
 * the caller. It either creates the file from text or upgrades an existing one in place, depending
 * on whether the file exists. The upgrade branch loads the file into an XmlDocument and runs a
 * long, ordered series of XPath-guarded checks that delete obsolete entries, retype old providers
 * and add missing defaults, so most steps change nothing when the file is already current. Both
 * branches get their machineKey from GenerateMachineKeyNode, which copies a sibling install's key
 * or makes a new one, with BinaryToHex formatting the random bytes. Connection strings are written
 * only when the file is created, each value passed through ConnectionStringValue and XML escaping.
 * Both branches end by passing the document to UpgradeHelper.BindingRedirects and saving it.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace QuadaNix
{
    /// <summary>
    /// Static-only helper with no instance state; the one shared value is the key constant below,
    /// read by both the upgrade branch and GenerateMachineKeyNode.
    /// </summary>
    public class WebConfig
    {
        /// <summary>
        /// Decryption key value that marks a machine key for replacement. The upgrade branch
        /// deletes a machineKey whose decryptionKey equals it, so a new one is generated.
        /// GenerateMachineKeyNode refuses to copy a sibling site's key that equals it.
        /// </summary>
        private const string _oldKey = "EC25B2AE0C71034C604BB4E4FCA93E76891A061CBEDF0706";


        /// <summary>
        /// Updates the web.config with appropriate connection strings etc
        /// </summary>
        /// <param name="product"></param>
        /// <param name="server"></param>
        /// <param name="database"></param>
        /// <param name="dboUsername"></param>
        /// <param name="dboPassword"></param>
        /// <param name="dboWindowsAuth"></param>
        /// <param name="authMode"></param>
        /// <param name="standardUsername"></param>
        /// <param name="standardPassword"></param>
        /// <param name="standardWindowsAuth"></param>
        public static void UpdateWebConfig(string product, string server, string database, string dboUsername, string dboPassword, string dboWindowsAuth, string authMode, 
            string standardUsername, string standardPassword, 
            string standardWindowsAuth)
        {
            // Directory of the running assembly. It is the base for the Web.config path and also
            // the base GenerateMachineKeyNode uses to find sibling installs.
            string exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            
            // The config file sits one level above the assembly folder. For an assembly folder
            // X\bin this gives X\bin\..\Web.config, that is X\Web.config; the '..' stays in the
            // string and the file system resolves it.
            string webconfig = Path.Combine(Path.Combine(exePath, ".."), "Web.config");

            // Relative XPath of the system.web element that every later system.web edit in the
            // upgrade branch is built on; it is assigned only inside that branch.
            string locationBase = null;
            
            // An existing file is upgraded in place and keeps its connection strings. Only a
            // missing file gets new connection strings built from the credential arguments.
            if (File.Exists(webconfig))
            {
                #region Web.config already exists
                // XmlResolver is null, so loading does not fetch external DTDs or entities
                // referenced by the file.
                XmlDocument config = new XmlDocument { XmlResolver = null };

                // Load throws if the file is not well-formed XML, and nothing is written in that
                // case.
                config.Load(webconfig);

                // Chooses where system.web settings are edited. If a membership element exists
                // under location[@path='.'], that location's system.web is used; otherwise the
                // top-level system.web is used. For example, a file with <location
                // path="."><system.web><membership> gives location[@path='.']/system.web, and
                // every machineKey, httpRuntime, pages and compilation edit below then goes there.
                if (config.DocumentElement.SelectSingleNode("location[@path='.']/system.web/membership") != null)
                {
                    locationBase = "location[@path='.']/system.web";
                }
                else
                {
                    // Default for files without the location wrapper, including any file that has
                    // no membership element at all.
                    locationBase = "system.web";
                }


                #region Remove old sections
                //
                // Remove any unused/old sections
                if (config.DocumentElement.SelectSingleNode("configSections/section[@name='transform']") != null)
                {
                    // Each removal below first tests with the same XPath, so an entry that is not
                    // there is skipped rather than passed to RemoveChild. SelectSingleNode returns
                    // only the first match, so one run removes one matching entry per test.
                    config.DocumentElement.SelectSingleNode("configSections").RemoveChild(config.DocumentElement.SelectSingleNode("configSections/section[@name='transform']"));
                }
                if (config.DocumentElement.SelectSingleNode("transform") != null)
                {
                    // The root is reached with the absolute path /configuration, which requires
                    // the document element to be named configuration.
                    config.DocumentElement.SelectSingleNode("/configuration").RemoveChild(config.DocumentElement.SelectSingleNode("transform"));
                }
                // Obsolete section declarations are matched by their full type string, so a
                // declaration whose type text differs in any way, even in spacing after the comma,
                // is left in place.
                if (config.DocumentElement.SelectSingleNode("configSections/section[@type='DPM.Cybevex.Provider.Delivery.DeliverySection, DPM.Cybevex.Provider.Delivery']") != null)
                {
                    config.DocumentElement.SelectSingleNode("configSections").RemoveChild(config.DocumentElement.SelectSingleNode("configSections/section[@type='DPM.Cybevex.Provider.Delivery.DeliverySection, DPM.Cybevex.Provider.Delivery']"));
                }
                if (config.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.Delivery.DeliverySection, Cybevex.Delivery']") != null)
                {
                    config.DocumentElement.SelectSingleNode("configSections").RemoveChild(config.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.Delivery.DeliverySection, Cybevex.Delivery']"));
                }
                if (config.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.Submission.SubmissionSection, Cybevex.Submission']") != null)
                {
                    config.DocumentElement.SelectSingleNode("configSections").RemoveChild(config.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.Submission.SubmissionSection, Cybevex.Submission']"));
                }
                if (config.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.Datasource.DatasourceSection, Cybevex.Datasource']") != null)
                {
                    config.DocumentElement.SelectSingleNode("configSections").RemoveChild(config.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.Datasource.DatasourceSection, Cybevex.Datasource']"));
                }
                if (config.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.Action.ActionSection, Cybevex.Action']") != null)
                {
                    config.DocumentElement.SelectSingleNode("configSections").RemoveChild(config.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.Action.ActionSection, Cybevex.Action']"));
                }
                if (config.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.CustomQuestion.CustomQuestionSection, Cybevex.CustomQuestion']") != null)
                {
                    config.DocumentElement.SelectSingleNode("configSections").RemoveChild(config.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.CustomQuestion.CustomQuestionSection, Cybevex.CustomQuestion']"));
                }
                if (config.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.Escalation.EscalationSection, Cybevex.Escalation']") != null)
                {
                    config.DocumentElement.SelectSingleNode("configSections").RemoveChild(config.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.Escalation.EscalationSection, Cybevex.Escalation']"));
                }
                if (config.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.State.StateSection, Cybevex.State']") != null)
                {
                    config.DocumentElement.SelectSingleNode("configSections").RemoveChild(config.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.State.StateSection, Cybevex.State']"));
                }
                if (config.DocumentElement.SelectSingleNode("delivery/providers/add[@type='DPM.Cybevex.Provider.Delivery.EmailDelivery, DPM.Cybevex.Provider.Delivery']") != null)
                {
                    // Email delivery providers registered under either of two older type names are
                    // retyped to the current type string; the entry keeps its name and other
                    // attributes.
                    config.DocumentElement.SelectSingleNode("delivery/providers/add[@type='DPM.Cybevex.Provider.Delivery.EmailDelivery, DPM.Cybevex.Provider.Delivery']").Attributes["type"].Value = "Cybevex.Delivery.EmailDeliveryProvider, Cybevex.Delivery";
                }
                if (config.DocumentElement.SelectSingleNode("delivery/providers/add[@type='Cybevex.Provider.Delivery.EmailDelivery, Cybevex.Provider.Delivery']") != null)
                {
                    config.DocumentElement.SelectSingleNode("delivery/providers/add[@type='Cybevex.Provider.Delivery.EmailDelivery, Cybevex.Provider.Delivery']").Attributes["type"].Value = "Cybevex.Delivery.EmailDeliveryProvider, Cybevex.Delivery";
                }
                // XML and CSV datasource providers are dropped from the datasource providers list
                // rather than retyped.
                if (config.DocumentElement.SelectSingleNode("datasource/providers/add[@type='Cybevex.Datasource.XMLDatasourceProvider, Cybevex.Datasource']") != null)
                {
                    config.DocumentElement.SelectSingleNode("datasource/providers").RemoveChild(config.DocumentElement.SelectSingleNode("datasource/providers/add[@type='Cybevex.Datasource.XMLDatasourceProvider, Cybevex.Datasource']"));
                }
                if (config.DocumentElement.SelectSingleNode("datasource/providers/add[@type='Cybevex.Datasource.CSVDatasourceProvider, Cybevex.Datasource']") != null)
                {
                    config.DocumentElement.SelectSingleNode("datasource/providers").RemoveChild(config.DocumentElement.SelectSingleNode("datasource/providers/add[@type='Cybevex.Datasource.CSVDatasourceProvider, Cybevex.Datasource']"));
                }
                // Update basic windows password 
                if (config.DocumentElement.SelectSingleNode(locationBase + "/membership[@defaultProvider='StandardMembershipProvider']") != null)
                {
                    // The membership node is selected by the old provider name before it is
                    // renamed. The provider's name must be changed last, because the XPath in the
                    // line before it looks for the old name.
                    config.DocumentElement.SelectSingleNode(locationBase + "/membership").Attributes["defaultProvider"].Value = "BasicWindowsMembershipProvider";
                    // Switching to the basic Windows provider also sets the authentication mode to
                    // Windows. The authentication element must exist under locationBase, because
                    // its mode attribute is set without a check.
                    config.DocumentElement.SelectSingleNode(locationBase + "/authentication").Attributes["mode"].Value = "Windows";
                    config.DocumentElement.SelectSingleNode(locationBase + "/membership/providers/add[@name='StandardMembershipProvider']").Attributes["type"].Value = "Cybevex.MembershipSecurity.BasicWindowsMembershipProvider";
                    config.DocumentElement.SelectSingleNode(locationBase + "/membership/providers/add[@name='StandardMembershipProvider']").Attributes["name"].Value = "BasicWindowsMembershipProvider";
                }

                // NLog elements live in the NLog schema namespace, and an XPath name without a
                // prefix matches only elements in no namespace. The prefix nl is therefore bound
                // to that namespace for the queries below, using the document's NameTable.
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(config.NameTable);
                nsmgr.AddNamespace("nl", "http://www.nlog-project.org/schemas/NLog.xsd");
                // The test selects the attribute node itself through @useTransactions, which is
                // what lets the next line cast the result to XmlAttribute.
                if (config.DocumentElement.SelectSingleNode("nl:nlog/nl:targets/nl:target/@useTransactions", nsmgr) != null)
                {
                    // The attribute found by the test is removed from the attribute list of the
                    // first target element.
                    config.DocumentElement.SelectSingleNode("nl:nlog/nl:targets/nl:target", nsmgr).Attributes.Remove((XmlAttribute)config.DocumentElement.SelectSingleNode("nl:nlog/nl:targets/nl:target/@useTransactions", nsmgr));
                }
                if (config.DocumentElement.SelectSingleNode("nl:nlog/nl:targets/nl:target/nl:parameter[@name='@loginTimeUtc']", nsmgr) != null)
                {
                    // This step and the command text change below go together: once both have run,
                    // the target no longer binds a loginTimeUtc parameter and the insert no longer
                    // names that column.
                    config.DocumentElement.SelectSingleNode("nl:nlog/nl:targets/nl:target", nsmgr).RemoveChild(config.DocumentElement.SelectSingleNode("nl:nlog/nl:targets/nl:target/nl:parameter[@name='@loginTimeUtc']", nsmgr));
                }
                // Matches only a target whose commandText equals this exact old insert statement,
                // character for character. The XPath delimits the value with double quotes because
                // the statement contains single quotes.
                if (config.DocumentElement.SelectSingleNode("nl:nlog/nl:targets/nl:target[@commandText=\"INSERT INTO AuditLog (DateCreatedUtc, IPAddress, Event, UserGuid, UserName, ExtraDetails, LoginTimeUtc) values (@dateCreatedUtc, @ipAddress, @event, @userGuid, @userName, @extraDetails, NULLIF(@loginTimeUtc,''))\"]", nsmgr) != null)
                {
                    // The new statement is the old one without the LoginTimeUtc column and its
                    // NULLIF value, the same text the new-file branch writes.
                    config.DocumentElement.SelectSingleNode("nl:nlog/nl:targets/nl:target", nsmgr).Attributes["commandText"].Value = "INSERT INTO AuditLog (DateCreatedUtc, IPAddress, Event, UserGuid, UserName, ExtraDetails) values (@dateCreatedUtc, @ipAddress, @event, @userGuid, @userName, @extraDetails)";
                }

                #endregion Remove old sections

                #region Update defaults

                // Update machine key secret if not already done
                if (config.DocumentElement.SelectSingleNode(locationBase + "/machineKey[@decryptionKey='" + _oldKey + "']") != null)
				{
					// A machine key carrying the marked decryption key is deleted, so the next
					// test finds none and a new key is generated in its place.
					config.DocumentElement.SelectSingleNode(locationBase).RemoveChild(config.DocumentElement.SelectSingleNode(locationBase + "/machineKey"));
				}
                // This runs both after that deletion and for files that never had a machineKey; an
                // existing key with any other value is kept unchanged.
                if (config.DocumentElement.SelectSingleNode(locationBase + "/machineKey") == null)
                {
                    // The generated element is put in front of the existing children by rewriting
                    // InnerXml, which reparses all of system.web. Any node taken from inside it
                    // before this point would be detached, and the steps below select afresh from
                    // the document element each time.
                    config.DocumentElement.SelectSingleNode(locationBase).InnerXml = GenerateMachineKeyNode(product, exePath) + config.DocumentElement.SelectSingleNode(locationBase).InnerXml;
                }

                // Add configsections section so it can be referred to in the first position
                if (config.DocumentElement.SelectSingleNode("configSections") == null)
                {
                    // Creating configSections takes several moves: append a new element, select it
                    // back, detach it and insert it before the first child, so it ends up as the
                    // root's first child as the configuration system requires. If the root was
                    // otherwise empty, FirstChild is null after the detach and InsertBefore
                    // appends it, with the same result.
                    config.DocumentElement.AppendChild(config.CreateElement("configSections"));
                    // Selecting it back returns the element just appended, since the test above
                    // found no earlier configSections.
                    XmlNode configsection = config.DocumentElement.SelectSingleNode("configSections");
                    config.DocumentElement.RemoveChild(configsection);
                    config.DocumentElement.InsertBefore(configsection, config.DocumentElement.FirstChild);
                }

                // Tidy up and upgrade

                if (product == "producer")
                {
                    #region Update producer defaults (if not already done)
                    // Section declarations for nlog and glimpse are added only when no declaration
                    // with that exact type string exists; glimpse is declared only for the
                    // producer product.
                    if (config.DocumentElement.SelectSingleNode("configSections/section[@type='NLog.Config.ConfigSectionHandler, NLog']") == null)
                    {
                        // Appending through InnerXml parses the fragment into real elements under
                        // configSections; the fragment must be well-formed or an XmlException is
                        // thrown.
                        config.DocumentElement.SelectSingleNode("configSections").InnerXml += @"<section name=""nlog"" type=""NLog.Config.ConfigSectionHandler, NLog"" />";
                    }
                    if (config.DocumentElement.SelectSingleNode("configSections/section[@type='Glimpse.Core.Configuration.Section, Glimpse.Core']") == null)
                    {
                        config.DocumentElement.SelectSingleNode("configSections").InnerXml += @"<section name=""glimpse"" type=""Glimpse.Core.Configuration.Section, Glimpse.Core"" />";
                    }
                    // These run after the section declarations are in place and before delivery,
                    // submission and the other sections are commented out or removed below, so
                    // they still see those sections in the document.
                    UpgradeHelper.UpgradeProviders(config);
                    UpgradeHelper.UpgradeConfig(config, locationBase, product);
                    if (config.DocumentElement.SelectSingleNode("delivery") != null)
                    {
                        var delivery = config.DocumentElement.SelectSingleNode("delivery");
                        // The section is kept as a comment instead of being deleted. Comment
                        // markers already inside it are rewritten, so <!-- note --> becomes !**
                        // note **, and a nested --> cannot close the wrapping comment early.
                        string xml = delivery.OuterXml.Replace("<!--", "!**").Replace("-->", "**");
                        XmlComment deliveryComment = config.CreateComment(xml);
                        // The comment is inserted after the element before the element is removed,
                        // which keeps the comment at the element's old position among the root's
                        // children.
                        config.DocumentElement.InsertAfter(deliveryComment, delivery);
                        config.DocumentElement.RemoveChild(delivery);
                    }
                    if (config.DocumentElement.SelectSingleNode("submission") != null)
                    {
                        var submission = config.DocumentElement.SelectSingleNode("submission");
                        // Same treatment as delivery: the submission section survives as text in a
                        // comment at its former position.
                        string xml = submission.OuterXml.Replace("<!--", "!**").Replace("-->", "**");
                        XmlComment submissionComment = config.CreateComment(xml);
                        config.DocumentElement.InsertAfter(submissionComment, submission);
                        config.DocumentElement.RemoveChild(submission);
                    }
                    if (config.DocumentElement.SelectSingleNode("datasource") != null)
                    {
                        var datasource = config.DocumentElement.SelectSingleNode("datasource");
                        // The datasource, action, customquestion, escalation and state sections
                        // are deleted outright with no comment kept; declarations with the
                        // matching type names were removed earlier.
                        config.DocumentElement.RemoveChild(datasource);
                    }
                    if (config.DocumentElement.SelectSingleNode("action") != null)
                    {
                        var action = config.DocumentElement.SelectSingleNode("action");
                        config.DocumentElement.RemoveChild(action);
                    }
                    if (config.DocumentElement.SelectSingleNode("customquestion") != null)
                    {
                        var cq = config.DocumentElement.SelectSingleNode("customquestion");
                        config.DocumentElement.RemoveChild(cq);
                    }
                    if (config.DocumentElement.SelectSingleNode("escalation") != null)
                    {
                        var escalation = config.DocumentElement.SelectSingleNode("escalation");
                        config.DocumentElement.RemoveChild(escalation);
                    }
                    if (config.DocumentElement.SelectSingleNode("state") != null)
                    {
                        var state = config.DocumentElement.SelectSingleNode("state");
                        config.DocumentElement.RemoveChild(state);
                    }
                    if (config.DocumentElement.SelectSingleNode("system.webServer") == null)
                    {
                        // system.webServer is placed right after system.web. If system.web is
                        // missing, the reference node is null and InsertAfter puts the new element
                        // at the start of the root instead.
                        config.DocumentElement.SelectSingleNode("/configuration").InsertAfter(config.CreateElement("system.webServer"), config.DocumentElement.SelectSingleNode("system.web"));
                    }
                    // validation is added only when absent, so an existing element keeps its own
                    // setting.
                    if (config.DocumentElement.SelectSingleNode("system.webServer/validation") == null)
                    {
                        // validateIntegratedModeConfiguration=false stops IIS from reporting an
                        // error for the system.web handler and module entries kept alongside the
                        // integrated pipeline settings.
                        config.DocumentElement.SelectSingleNode("system.webServer").InnerXml += "<validation validateIntegratedModeConfiguration=\"false\"/>";
                    }
                    if (config.DocumentElement.SelectSingleNode("location[@path='SelectFileUpload.ashx']") != null)
                    {
                        // The old location path is renamed before the next test, so an existing
                        // entry is reused instead of a second location being appended; the renamed
                        // location keeps its settings.
                        config.DocumentElement.SelectSingleNode("location[@path='SelectFileUpload.ashx']").Attributes["path"].Value = "WizardSupport/SelectFileUpload";
                    }
                    if (config.DocumentElement.SelectSingleNode("location[@path='WizardSupport/SelectFileUpload']") == null)
                    {
                        // Appending to the root's InnerXml reparses the whole document element, so
                        // every existing child becomes a new node object.
                        config.DocumentElement.SelectSingleNode("/configuration").InnerXml += "<location path=\"WizardSupport/SelectFileUpload\"><system.web><httpRuntime executionTimeout=\"1800\" /></system.web></location>";
                    }
                    if (config.DocumentElement.SelectSingleNode("location[@path='Tools']") == null)
                    {
                        // Within the Tools location, the staticContent entry for .exe inherited
                        // from the server configuration is removed.
                        config.DocumentElement.SelectSingleNode("/configuration").InnerXml += "<location path=\"Tools\"><system.webServer><staticContent><remove fileExtension=\".exe\" /></staticContent></system.webServer></location>";
                    }
                    #endregion Update producer defaults (if needed)
                }
                else
                {
                    #region Update manage defaults
                    // Every product other than producer takes this branch, not only one called
                    // manage; it declares only the nlog section.
                    if (config.DocumentElement.SelectSingleNode("configSections/section[@type='NLog.Config.ConfigSectionHandler, NLog']") == null)
                    {
                        config.DocumentElement.SelectSingleNode("configSections").InnerXml += @"<section name=""nlog"" type=""NLog.Config.ConfigSectionHandler, NLog"" />";
                    }
                    // Same two upgrade calls as the producer branch, again made after the nlog
                    // declaration is ensured.
                    UpgradeHelper.UpgradeProviders(config);
                    UpgradeHelper.UpgradeConfig(config, locationBase, product);
                    // Remove any other unrequired sections 
                    if (config.DocumentElement.SelectSingleNode("datasource") != null)
                    {
                        var datasource = config.DocumentElement.SelectSingleNode("datasource");
                        // Only the datasource section is deleted in this branch; delivery,
                        // submission and the other sections are left as they are.
                        config.DocumentElement.RemoveChild(datasource);
                    }
                    if (config.DocumentElement.SelectSingleNode("location[@path='Tools']") == null)
                    {
                        // Tools gets the same .exe override as in the producer branch.
                        config.DocumentElement.SelectSingleNode("/configuration").InnerXml += "<location path=\"Tools\"><system.webServer><staticContent><remove fileExtension=\".exe\" /></staticContent></system.webServer></location>";
                    }
                    if (config.DocumentElement.SelectSingleNode("location[@path='api/v1/documentwebdav']") == null)
                    {
                        // Under api/v1/documentwebdav the StaticFile handler is removed, and every
                        // path and verb is routed to TransferRequestHandler, so requests there
                        // reach managed code instead of the static file handler.
                        config.DocumentElement.SelectSingleNode("/configuration").InnerXml += "<location path=\"api/v1/documentwebdav\"><system.webServer><handlers><remove name=\"StaticFile\" /><add name=\"ExtensionlessUrlHandler-WebDav\" path=\"*\" verb=\"*\" type=\"System.Web.Handlers.TransferRequestHandler\" preCondition=\"integratedMode\" /></handlers></system.webServer></location>";
                    }
                    #endregion Update manage defaults
                }

                // Presence of the NLog block is tested by a text search on the serialized root,
                // not by XPath. The text must appear exactly, with that namespace declaration
                // written directly after the element name, or a second nlog block is appended.
                if (!config.DocumentElement.InnerXml.Contains("nlog xmlns=\"http://www.nlog-project.org/schemas/NLog.xsd\""))
                {
                    // The appended block is the same target and rule the new-file branch writes,
                    // including an empty connectionString attribute.
                    config.DocumentElement.InnerXml += "<nlog xmlns=\"http://www.nlog-project.org/schemas/NLog.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><targets><target xsi:type=\"Database\" name=\"Logger\" keepConnection=\"true\" dbDatabase=\"Logger\" commandText=\"INSERT INTO AuditLog (DateCreatedUtc, IPAddress, Event, UserGuid, UserName, ExtraDetails) values (@dateCreatedUtc, @ipAddress, @event, @userGuid, @userName, @extraDetails)\" connectionString=\"\"><parameter name=\"@dateCreatedUtc\" layout=\"${event-context:item=dateCreatedUtc}\"/><parameter name=\"@ipAddress\" layout=\"${event-context:item=ipAddress}\"/><parameter name=\"@event\" layout=\"${message}\"/><parameter name=\"@userGuid\" layout=\"${event-context:item=userGuid}\"/><parameter name=\"@userName\" layout=\"${event-context:item=userName}\"/><parameter name=\"@extraDetails\" layout=\"${event-context:item=extraDetails}\"/></target></targets><rules><logger name=\"*\" minlevel=\"Info\" writeTo=\"Logger\"/></rules></nlog>";
                }
                if (product == "producer")
                {
                    // The text test matches a glimpse start tag followed by a space, as both
                    // branches of this code write it.
                    if (!config.DocumentElement.InnerXml.Contains("<glimpse "))
                    {
                        config.DocumentElement.InnerXml += "<glimpse defaultRuntimePolicy=\"Off\" endpointBaseUri=\"~/Glimpse.axd\"><tabs><ignoredTypes><add type=\"Glimpse.AspNet.Tab.Session, Glimpse.AspNet\" /><add type=\"Glimpse.AspNet.Tab.Configuration, Glimpse.AspNet\" /><add type=\"Glimpse.AspNet.Tab.Environment, Glimpse.AspNet\" /><add type=\"Glimpse.AspNet.Tab.Server, Glimpse.AspNet\" /><add type=\"Glimpse.AspNet.Tab.Cache, Glimpse.AspNet\" /></ignoredTypes></tabs></glimpse>";
                    }
                    // A glimpse element left with defaultRuntimePolicy On is switched Off; any
                    // other value is left alone.
                    if (config.DocumentElement.SelectSingleNode("glimpse[@defaultRuntimePolicy='On']") != null)
                    {
                        config.DocumentElement.SelectSingleNode("glimpse").Attributes["defaultRuntimePolicy"].Value = "Off";
                    }
                }
                if (product == "producer" || product == "director")
                {
                    // The appSettings, httpRuntime and httpCookies defaults in this block are
                    // applied only for producer and director.
                    if (config.DocumentElement.SelectSingleNode("appSettings") == null)
                    {
                        // A new appSettings element is appended at the end of the root, after any
                        // location elements.
                        config.DocumentElement.AppendChild(config.CreateElement("appSettings"));
                    }
                    if (config.DocumentElement.SelectSingleNode("appSettings/add[@key='ValidationSettings:UnobtrusiveValidationMode']") == null)
                    {
                        // UnobtrusiveValidationMode None is added only if that key is absent; an
                        // existing entry keeps whatever value it has.
                        config.DocumentElement.SelectSingleNode("appSettings").InnerXml += "<add key=\"ValidationSettings:UnobtrusiveValidationMode\" value=\"None\" />";
                    }
                    // Only produce and direct have custom httpRuntime and httpCookies nodes
                    if (config.DocumentElement.SelectSingleNode(locationBase + "/httpRuntime") == null)
                    {
                        // httpRuntime is created empty here, and its attributes are added one at a
                        // time below, so attributes already present keep their values.
                        config.DocumentElement.SelectSingleNode(locationBase).AppendChild(config.CreateElement("httpRuntime"));
                    }
                    if (config.DocumentElement.SelectSingleNode(locationBase + "/httpRuntime/@enableVersionHeader") == null)
                    {
                        // Each attribute default follows the same pattern: append an empty
                        // attribute, select it back by XPath and set its text. Only a missing
                        // attribute is set, so an explicit enableVersionHeader=true stays true.
                        config.DocumentElement.SelectSingleNode(locationBase + "/httpRuntime").Attributes.Append(config.CreateAttribute("enableVersionHeader"));
                        config.DocumentElement.SelectSingleNode(locationBase + "/httpRuntime/@enableVersionHeader").InnerText = "false";
                    }
                    if (config.DocumentElement.SelectSingleNode(locationBase + "/httpRuntime/@sendCacheControlHeader") == null)
                    {
                        config.DocumentElement.SelectSingleNode(locationBase + "/httpRuntime").Attributes.Append(config.CreateAttribute("sendCacheControlHeader"));
                        // sendCacheControlHeader is set to false only when absent, like
                        // enableVersionHeader.
                        config.DocumentElement.SelectSingleNode(locationBase + "/httpRuntime/@sendCacheControlHeader").InnerText = "false";
                    }
                    if (config.DocumentElement.SelectSingleNode(locationBase + "/httpCookies") == null)
                    {
                        config.DocumentElement.SelectSingleNode(locationBase).AppendChild(config.CreateElement("httpCookies"));
                    }
                    if (config.DocumentElement.SelectSingleNode(locationBase + "/httpCookies/@requireSSL") == null)
                    {
                        config.DocumentElement.SelectSingleNode(locationBase + "/httpCookies").Attributes.Append(config.CreateAttribute("requireSSL"));
                        // requireSSL is written as false only if the attribute is missing; any
                        // value already present is kept.
                        config.DocumentElement.SelectSingleNode(locationBase + "/httpCookies/@requireSSL").InnerText = "false";
                    }
                }
                // Every product gets an httpHandlers element under locationBase, even when nothing
                // is added to it.
                if (config.DocumentElement.SelectSingleNode(locationBase + "/httpHandlers") == null)
                {
                    config.DocumentElement.SelectSingleNode(locationBase).AppendChild(config.CreateElement("httpHandlers"));
                }
                // Non-producer products get the report viewer handler. An existing entry at that
                // path has its type replaced, so it points at the version 11 assembly whatever
                // version it named before.
                if (product != "producer")
                {
                    if (config.DocumentElement.SelectSingleNode(locationBase + "/httpHandlers/add[@path='Reserved.ReportViewerWebControl.axd']") == null)
                    {
                        config.DocumentElement.SelectSingleNode(locationBase + "/httpHandlers").InnerXml += "<add verb=\"*\" path=\"Reserved.ReportViewerWebControl.axd\" validate=\"false\" type=\"Microsoft.Reporting.WebForms.HttpHandler, Microsoft.ReportViewer.WebForms, Version=11.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91\"/>";
                    }
                    else
                    {
                        config.DocumentElement.SelectSingleNode(locationBase + "/httpHandlers/add[@path='Reserved.ReportViewerWebControl.axd']").Attributes["type"].Value = "Microsoft.Reporting.WebForms.HttpHandler, Microsoft.ReportViewer.WebForms, Version=11.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91";
                    }
                }

                // Validation for >IIS 7
				if (config.DocumentElement.SelectSingleNode("system.webServer") == null)
                {
                    // For producer this was already ensured earlier, so this test and the next one
                    // act only for other products.
                    config.DocumentElement.SelectSingleNode("/configuration").InsertAfter(config.CreateElement("system.webServer"), config.DocumentElement.SelectSingleNode("system.web"));
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/validation") == null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer").InnerXml += "<validation validateIntegratedModeConfiguration=\"false\"/>";
                }
                // Static content
                if (config.DocumentElement.SelectSingleNode("system.webServer/staticContent") == null)
                {
                    // Appending through InnerXml reparses system.webServer's children each time;
                    // several of the edits below work this way.
                    config.DocumentElement.SelectSingleNode("system.webServer").InnerXml += "<staticContent />";
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/staticContent/clientCache") == null)
                {
                    // cacheControlMaxAge is a TimeSpan written as days.hours:minutes:seconds, so
                    // 365.00:00:00 is 365 days. The element is added only when no clientCache
                    // exists, so an existing one keeps its settings.
                    config.DocumentElement.SelectSingleNode("system.webServer/staticContent").InnerXml += "<clientCache cacheControlMode=\"UseMaxAge\" cacheControlMaxAge=\"365.00:00:00\"/>";
                }
                #region Static file content types
                // Not part of the standard delivered IIS, except for .json which won't be removed until a specialised role is installed
                if (config.DocumentElement.SelectSingleNode("system.webServer/staticContent/remove[@fileExtension='.json']") == null)
                {
                    // The inherited mapping is removed in front of the existing entries, so it
                    // comes before the mimeMap even when that is already there. IIS rejects a
                    // second mimeMap for an extension that is already defined at server level.
                    config.DocumentElement.SelectSingleNode("system.webServer/staticContent").InnerXml = "<remove fileExtension=\".json\" />" + config.DocumentElement.SelectSingleNode("system.webServer/staticContent").InnerXml;
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/staticContent/mimeMap[@fileExtension='.json']") == null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/staticContent").InnerXml += "<mimeMap fileExtension=\".json\" mimeType=\"application/json\" />";
                }
                // The same prepended remove and appended mimeMap pair is kept for .svg, .woff and
                // .woff2, each tested separately.
                if (config.DocumentElement.SelectSingleNode("system.webServer/staticContent/remove[@fileExtension='.svg']") == null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/staticContent").InnerXml = "<remove fileExtension=\".svg\" />" + config.DocumentElement.SelectSingleNode("system.webServer/staticContent").InnerXml;
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/staticContent/mimeMap[@fileExtension='.svg']") == null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/staticContent").InnerXml += "<mimeMap fileExtension=\".svg\" mimeType=\"image/svg+xml\" />";
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/staticContent/remove[@fileExtension='.woff']") == null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/staticContent").InnerXml = "<remove fileExtension=\".woff\" />" + config.DocumentElement.SelectSingleNode("system.webServer/staticContent").InnerXml;
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/staticContent/mimeMap[@fileExtension='.woff']") == null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/staticContent").InnerXml += "<mimeMap fileExtension=\".woff\" mimeType=\"application/font-woff\" />";
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/staticContent/remove[@fileExtension='.woff2']") == null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/staticContent").InnerXml = "<remove fileExtension=\".woff2\" />" + config.DocumentElement.SelectSingleNode("system.webServer/staticContent").InnerXml;
                }
                // .woff2 is mapped to application/font-woff, the same MIME type as .woff, here and
                // in the new-file branch.
                if (config.DocumentElement.SelectSingleNode("system.webServer/staticContent/mimeMap[@fileExtension='.woff2']") == null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/staticContent").InnerXml += "<mimeMap fileExtension=\".woff2\" mimeType=\"application/font-woff\" />";
                }

                // handlers is created with AppendChild rather than InnerXml, so this step does not
                // reparse the existing children of system.webServer.
                if (config.DocumentElement.SelectSingleNode("system.webServer/handlers") == null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer").AppendChild(config.CreateElement("handlers"));
                }
                if (product != "producer")
                {
                    // Integrated-pipeline counterpart of the system.web handler above: it is added
                    // if missing, otherwise its type is rewritten to the version 11 assembly.
                    if (config.DocumentElement.SelectSingleNode("system.webServer/handlers/add[@name='Reserved-ReportViewerWebControl-axd']") == null)
                    {
                        config.DocumentElement.SelectSingleNode("system.webServer/handlers").InnerXml += "<add name=\"Reserved-ReportViewerWebControl-axd\" verb=\"*\" path=\"Reserved.ReportViewerWebControl.axd\" preCondition=\"integratedMode\" type=\"Microsoft.Reporting.WebForms.HttpHandler, Microsoft.ReportViewer.WebForms, Version=11.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91\"/>";
                    }
                    else
                    {
                        config.DocumentElement.SelectSingleNode("system.webServer/handlers/add[@name='Reserved-ReportViewerWebControl-axd']").Attributes["type"].Value = "Microsoft.Reporting.WebForms.HttpHandler, Microsoft.ReportViewer.WebForms, Version=11.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91";
                    }
                }
                if (product == "producer")
                {
                    #region WebDav
                    // The .apk and .appx mappings are ensured only for producer; for other
                    // products these entries are neither added nor removed.
                    if (config.DocumentElement.SelectSingleNode("system.webServer/staticContent/remove[@fileExtension='.apk']") == null)
                    {
                        config.DocumentElement.SelectSingleNode("system.webServer/staticContent").InnerXml = "<remove fileExtension=\".apk\" />" + config.DocumentElement.SelectSingleNode("system.webServer/staticContent").InnerXml;
                    }
                    if (config.DocumentElement.SelectSingleNode("system.webServer/staticContent/mimeMap[@fileExtension='.apk']") == null)
                    {
                        config.DocumentElement.SelectSingleNode("system.webServer/staticContent").InnerXml += "<mimeMap fileExtension=\".apk\" mimeType=\"application/vnd.android.package-archive\" />";
                    }
                    if (config.DocumentElement.SelectSingleNode("system.webServer/staticContent/remove[@fileExtension='.appx']") == null)
                    {
                        config.DocumentElement.SelectSingleNode("system.webServer/staticContent").InnerXml = "<remove fileExtension=\".appx\" />" + config.DocumentElement.SelectSingleNode("system.webServer/staticContent").InnerXml;
                    }
                    if (config.DocumentElement.SelectSingleNode("system.webServer/staticContent/mimeMap[@fileExtension='.appx']") == null)
                    {
                        config.DocumentElement.SelectSingleNode("system.webServer/staticContent").InnerXml += "<mimeMap fileExtension=\".appx\" mimeType=\"application/vnd.ms-appx\" />";
                    }
                    #endregion WebDav
                }
                #endregion Static file content types
                // In an existing file the WebDAV handler removal is ensured for every product,
                // while the new-file branch writes it only for non-producer products.
                if (config.DocumentElement.SelectSingleNode("system.webServer/handlers/remove[@name='WebDAV']") == null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/handlers").InnerXml += "<remove name=\"WebDAV\" />";
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/httpProtocol") == null)
                {
                    // httpProtocol and customHeaders are created empty when missing, so the
                    // X-Powered-By removal has a parent to go into.
                    config.DocumentElement.SelectSingleNode("system.webServer").InnerXml += "<httpProtocol />";
                }
                #region Http Headers
                if (config.DocumentElement.SelectSingleNode("system.webServer/httpProtocol/customHeaders") == null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/httpProtocol").InnerXml += "<customHeaders />";
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/httpProtocol/customHeaders/remove[@name='X-Powered-By']") == null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/httpProtocol/customHeaders").InnerXml += "<remove name=\"X-Powered-By\" />";
                }
                #endregion Http Headers
                if (config.DocumentElement.SelectSingleNode("system.webServer/modules") == null)
                {
                    // Module removals are appended after any existing entries. On upgrade,
                    // WebDAVModule and FormsAuthentication are removed for every product, whereas
                    // a new file removes WebDAVModule only outside producer.
                    config.DocumentElement.SelectSingleNode("system.webServer").InnerXml += "<modules />";
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/modules/remove[@name='WebDAVModule']") == null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/modules").InnerXml += "<remove name=\"WebDAVModule\" />";
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/modules/remove[@name='FormsAuthentication']") == null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/modules").InnerXml += "<remove name=\"FormsAuthentication\" />";
                }

                #region Security restrictions
                if (config.DocumentElement.SelectSingleNode("system.webServer/security") == null)
                {
                    // The security, requestFiltering and hiddenSegments parents are created one
                    // level at a time, so each following XPath has a node to append to.
                    config.DocumentElement.SelectSingleNode("system.webServer").InnerXml += "<security />";
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/security/requestFiltering") == null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/security").InnerXml += "<requestFiltering />";
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/security/requestFiltering/hiddenSegments") == null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/security/requestFiltering").InnerXml += "<hiddenSegments />";
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/security/requestFiltering/hiddenSegments/add[@segment='appsettings.json']") == null)
                {
                    // Listing appsettings.json as a hidden segment makes IIS refuse any request
                    // whose URL contains that segment.
                    config.DocumentElement.SelectSingleNode("system.webServer/security/requestFiltering/hiddenSegments").InnerXml += "<add segment=\"appsettings.json\" />";
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/security/requestFiltering/requestLimits") == null)
                {
                    // maxAllowedContentLength is in bytes, so 20000000 is about 20 MB, close to
                    // the 20000 KB maxRequestLength the new-file branch writes (20480000 bytes).
                    // It is added only when requestLimits is missing, so an existing limit is
                    // kept.
                    config.DocumentElement.SelectSingleNode("system.webServer/security/requestFiltering").InnerXml += "<requestLimits maxAllowedContentLength=\"20000000\" />";
                }
                #endregion Security restrictions

                // .NET Framework 4.6.2
                if (config.DocumentElement.SelectSingleNode(locationBase + "/compilation/assemblies") == null)
                {
                    // Ensures an assemblies list exists under compilation; the compilation element
                    // itself must already be present under locationBase.
                    config.DocumentElement.SelectSingleNode(locationBase + "/compilation").AppendChild(config.CreateElement("assemblies"));
                }
                // Framework 3.5 assembly references are removed one by one, each matched on its
                // full strong name including the public key token's letter case.
                if (config.DocumentElement.SelectSingleNode(locationBase + "/compilation/assemblies/add[@assembly='System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=B77A5C561934E089']") != null)
                {
                    config.DocumentElement.SelectSingleNode(locationBase + "/compilation/assemblies").RemoveChild(config.DocumentElement.SelectSingleNode(locationBase + "/compilation/assemblies/add[@assembly='System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=B77A5C561934E089']"));
                }
                if (config.DocumentElement.SelectSingleNode(locationBase + "/compilation/assemblies/add[@assembly='System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35']") != null)
                {
                    config.DocumentElement.SelectSingleNode(locationBase + "/compilation/assemblies").RemoveChild(config.DocumentElement.SelectSingleNode(locationBase + "/compilation/assemblies/add[@assembly='System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35']"));
                }
                if (config.DocumentElement.SelectSingleNode(locationBase + "/compilation/assemblies/add[@assembly='System.Xml.Linq, Version=3.5.0.0, Culture=neutral, PublicKeyToken=B77A5C561934E089']") != null)
                {
                    config.DocumentElement.SelectSingleNode(locationBase + "/compilation/assemblies").RemoveChild(config.DocumentElement.SelectSingleNode(locationBase + "/compilation/assemblies/add[@assembly='System.Xml.Linq, Version=3.5.0.0, Culture=neutral, PublicKeyToken=B77A5C561934E089']"));
                }
                if (config.DocumentElement.SelectSingleNode(locationBase + "/compilation/assemblies/add[@assembly='System.Data.DataSetExtensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=B77A5C561934E089']") != null)
                {
                    config.DocumentElement.SelectSingleNode(locationBase + "/compilation/assemblies").RemoveChild(config.DocumentElement.SelectSingleNode(locationBase + "/compilation/assemblies/add[@assembly='System.Data.DataSetExtensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=B77A5C561934E089']"));
                }
                // The whole pages/controls element is removed, along with any control
                // registrations it holds.
                if (config.DocumentElement.SelectSingleNode(locationBase + "/pages/controls") != null)
                {
                    config.DocumentElement.SelectSingleNode(locationBase + "/pages").RemoveChild(config.DocumentElement.SelectSingleNode(locationBase + "/pages/controls"));
                }
                if (config.DocumentElement.SelectSingleNode(locationBase + "/httpHandlers/remove[@path='*.asmx']") != null)
                {
                    // The 3.5-era script handler and module registrations are removed from
                    // system.web, each matched on its path and full type string.
                    config.DocumentElement.SelectSingleNode(locationBase + "/httpHandlers").RemoveChild(config.DocumentElement.SelectSingleNode(locationBase + "/httpHandlers/remove[@path='*.asmx']"));
                }
                if (config.DocumentElement.SelectSingleNode(locationBase + "/httpHandlers/add[@path='*.asmx'][@type='System.Web.Script.Services.ScriptHandlerFactory, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35']") != null)
                {
                    config.DocumentElement.SelectSingleNode(locationBase + "/httpHandlers").RemoveChild(config.DocumentElement.SelectSingleNode(locationBase + "/httpHandlers/add[@path='*.asmx'][@type='System.Web.Script.Services.ScriptHandlerFactory, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35']"));
                }
                if (config.DocumentElement.SelectSingleNode(locationBase + "/httpHandlers/add[@path='*_AppService.axd'][@type='System.Web.Script.Services.ScriptHandlerFactory, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35']") != null)
                {
                    config.DocumentElement.SelectSingleNode(locationBase + "/httpHandlers").RemoveChild(config.DocumentElement.SelectSingleNode(locationBase + "/httpHandlers/add[@path='*_AppService.axd'][@type='System.Web.Script.Services.ScriptHandlerFactory, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35']"));
                }
                if (config.DocumentElement.SelectSingleNode(locationBase + "/httpHandlers/add[@path='ScriptResource.axd'][@type='System.Web.Handlers.ScriptResourceHandler, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35']") != null)
                {
                    config.DocumentElement.SelectSingleNode(locationBase + "/httpHandlers").RemoveChild(config.DocumentElement.SelectSingleNode(locationBase + "/httpHandlers/add[@path='ScriptResource.axd'][@type='System.Web.Handlers.ScriptResourceHandler, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35']"));
                }
                if (config.DocumentElement.SelectSingleNode(locationBase + "/httpModules/add[@name='ScriptModule']") != null)
                {
                    config.DocumentElement.SelectSingleNode(locationBase + "/httpModules").RemoveChild(config.DocumentElement.SelectSingleNode(locationBase + "/httpModules/add[@name='ScriptModule']"));
                }
                // The whole system.codedom element is deleted from the root.
                if (config.DocumentElement.SelectSingleNode("system.codedom") != null)
                {
                    config.DocumentElement.SelectSingleNode("/configuration").RemoveChild(config.DocumentElement.SelectSingleNode("system.codedom"));
                }
                // Script module and handler entries with these names are also removed from the
                // integrated pipeline lists in system.webServer.
                if (config.DocumentElement.SelectSingleNode("system.webServer/modules/remove[@name='ScriptModule']") != null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/modules").RemoveChild(config.DocumentElement.SelectSingleNode("system.webServer/modules/remove[@name='ScriptModule']"));
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/modules/add[@name='ScriptModule']") != null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/modules").RemoveChild(config.DocumentElement.SelectSingleNode("system.webServer/modules/add[@name='ScriptModule']"));
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/handlers/remove[@name='WebServiceHandlerFactory-Integrated']") != null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/handlers").RemoveChild(config.DocumentElement.SelectSingleNode("system.webServer/handlers/remove[@name='WebServiceHandlerFactory-Integrated']"));
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/handlers/remove[@name='ScriptHandlerFactory']") != null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/handlers").RemoveChild(config.DocumentElement.SelectSingleNode("system.webServer/handlers/remove[@name='ScriptHandlerFactory']"));
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/handlers/remove[@name='ScriptHandlerFactoryAppServices']") != null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/handlers").RemoveChild(config.DocumentElement.SelectSingleNode("system.webServer/handlers/remove[@name='ScriptHandlerFactoryAppServices']"));
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/handlers/remove[@name='ScriptResource']") != null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/handlers").RemoveChild(config.DocumentElement.SelectSingleNode("system.webServer/handlers/remove[@name='ScriptResource']"));
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/handlers/add[@name='ScriptHandlerFactory']") != null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/handlers").RemoveChild(config.DocumentElement.SelectSingleNode("system.webServer/handlers/add[@name='ScriptHandlerFactory']"));
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/handlers/add[@name='ScriptHandlerFactoryAppServices']") != null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/handlers").RemoveChild(config.DocumentElement.SelectSingleNode("system.webServer/handlers/add[@name='ScriptHandlerFactoryAppServices']"));
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/handlers/add[@name='ScriptResource']") != null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/handlers").RemoveChild(config.DocumentElement.SelectSingleNode("system.webServer/handlers/add[@name='ScriptResource']"));
                }
				// targetFramework on compilation is removed here and re-added under Defaults
				// below. For example, targetFramework="4.5" is removed here, appended empty by the
				// later check, then set to 4.6.2, and the attribute ends up last in the attribute
				// list.
				if (config.DocumentElement.SelectSingleNode(locationBase + "/compilation/@targetFramework") != null)
                {
					config.DocumentElement.SelectSingleNode(locationBase + "/compilation").Attributes.RemoveNamedItem("targetFramework");
				}
                // runAllManagedModulesForAllRequests is dropped whatever its value.
                if (config.DocumentElement.SelectSingleNode("system.webServer/modules/@runAllManagedModulesForAllRequests") != null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/modules").Attributes.RemoveNamedItem("runAllManagedModulesForAllRequests");
                }
                // The ISAPI 32 and 64 bit entries, removes and adds alike, are deleted here, along
                // with the Integrated-4.0 add further down.
                if (config.DocumentElement.SelectSingleNode("system.webServer/handlers/remove[@name='ExtensionlessUrlHandler-ISAPI-4.0_32bit']") != null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/handlers").RemoveChild(config.DocumentElement.SelectSingleNode("system.webServer/handlers/remove[@name='ExtensionlessUrlHandler-ISAPI-4.0_32bit']"));
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/handlers/remove[@name='ExtensionlessUrlHandler-ISAPI-4.0_64bit']") != null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/handlers").RemoveChild(config.DocumentElement.SelectSingleNode("system.webServer/handlers/remove[@name='ExtensionlessUrlHandler-ISAPI-4.0_64bit']"));
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/handlers/add[@name='ExtensionlessUrlHandler-ISAPI-4.0_32bit']") != null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/handlers").RemoveChild(config.DocumentElement.SelectSingleNode("system.webServer/handlers/add[@name='ExtensionlessUrlHandler-ISAPI-4.0_32bit']"));
                }
                if (config.DocumentElement.SelectSingleNode("system.webServer/handlers/add[@name='ExtensionlessUrlHandler-ISAPI-4.0_64bit']") != null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/handlers").RemoveChild(config.DocumentElement.SelectSingleNode("system.webServer/handlers/add[@name='ExtensionlessUrlHandler-ISAPI-4.0_64bit']"));
                }
                // Deleting this add is what lets it be re-added further down for producer and
                // director, at the end of handlers and after its prepended remove. For other
                // products it stays deleted.
                if (config.DocumentElement.SelectSingleNode("system.webServer/handlers/add[@name='ExtensionlessUrlHandler-Integrated-4.0']") != null)
                {
                    config.DocumentElement.SelectSingleNode("system.webServer/handlers").RemoveChild(config.DocumentElement.SelectSingleNode("system.webServer/handlers/add[@name='ExtensionlessUrlHandler-Integrated-4.0']"));
                }
                #region Defaults
                if (config.DocumentElement.SelectSingleNode(locationBase + "/pages") == null)
                {
                    // pages is appended empty when missing, so the attribute defaults below have
                    // an element to attach to.
                    config.DocumentElement.SelectSingleNode(locationBase).AppendChild(config.CreateElement("pages"));
                }
                // This tests the value, not just presence. When clientIDMode exists with another
                // value, Attributes.Append replaces the attribute of the same name, so any value
                // other than AutoID is overwritten.
                if (config.DocumentElement.SelectSingleNode(locationBase + "/pages[@clientIDMode='AutoID']") == null)
                {
                    config.DocumentElement.SelectSingleNode(locationBase + "/pages").Attributes.Append(config.CreateAttribute("clientIDMode"));
                    config.DocumentElement.SelectSingleNode(locationBase + "/pages/@clientIDMode").InnerText = "AutoID";
                }
                // validateRequest and enableViewState are set only when absent, so values already
                // chosen in the file are kept.
                if (config.DocumentElement.SelectSingleNode(locationBase + "/pages/@validateRequest") == null)
                {
                    config.DocumentElement.SelectSingleNode(locationBase + "/pages").Attributes.Append(config.CreateAttribute("validateRequest"));
                    config.DocumentElement.SelectSingleNode(locationBase + "/pages/@validateRequest").InnerText = "false";
                }
                if (config.DocumentElement.SelectSingleNode(locationBase + "/pages/@enableViewState") == null)
                {
                    config.DocumentElement.SelectSingleNode(locationBase + "/pages").Attributes.Append(config.CreateAttribute("enableViewState"));
                    config.DocumentElement.SelectSingleNode(locationBase + "/pages/@enableViewState").InnerText = "true";
                }
                if (config.DocumentElement.SelectSingleNode(locationBase + "/compilation/@targetFramework") == null)
                {
                    // This only creates the attribute; the next test sets its value to 4.6.2,
                    // which also covers an attribute that holds another value.
                    config.DocumentElement.SelectSingleNode(locationBase + "/compilation").Attributes.Append(config.CreateAttribute("targetFramework"));
                }
                if (config.DocumentElement.SelectSingleNode(locationBase + "/compilation[@targetFramework='4.6.2']") == null)
                {
                    config.DocumentElement.SelectSingleNode(locationBase + "/compilation/@targetFramework").InnerText = "4.6.2";
                }
                if (config.DocumentElement.SelectSingleNode(locationBase + "/compilation/assemblies/add[@assembly='System.Runtime, Version=4.0.0.0, Culture=neutral, PublicKeyToken=B03F5F7F11D50A3A']") == null)
                {
                    // System.Runtime 4.0 is added to the compilation assemblies unless an entry
                    // with that exact strong name exists.
                    config.DocumentElement.SelectSingleNode(locationBase + "/compilation/assemblies").InnerXml += "<add assembly=\"System.Runtime, Version=4.0.0.0, Culture=neutral, PublicKeyToken=B03F5F7F11D50A3A\" />";
                }
                if (config.DocumentElement.SelectSingleNode(locationBase + "/httpRuntime") == null)
                {
                    // httpRuntime is ensured again here because the earlier block ran only for
                    // producer and director.
                    config.DocumentElement.SelectSingleNode(locationBase).AppendChild(config.CreateElement("httpRuntime"));
                }
                // requestValidationMode is forced to 2.0: a different value is replaced, since
                // Append swaps out the attribute of the same name.
                if (config.DocumentElement.SelectSingleNode(locationBase + "/httpRuntime[@requestValidationMode='2.0']") == null)
                {
                    config.DocumentElement.SelectSingleNode(locationBase + "/httpRuntime").Attributes.Append(config.CreateAttribute("requestValidationMode"));
                    config.DocumentElement.SelectSingleNode(locationBase + "/httpRuntime/@requestValidationMode").InnerText = "2.0";
                }
                if (config.DocumentElement.SelectSingleNode(locationBase + "/httpRuntime/@targetFramework") == null)
                {
                    config.DocumentElement.SelectSingleNode(locationBase + "/httpRuntime").Attributes.Append(config.CreateAttribute("targetFramework"));
                }
                // Same two-step pattern as for compilation: create the attribute if absent, then
                // set it when its value is not 4.6.2.
                if (config.DocumentElement.SelectSingleNode(locationBase + "/httpRuntime[@targetFramework='4.6.2']") == null)
                {
                    config.DocumentElement.SelectSingleNode(locationBase + "/httpRuntime/@targetFramework").InnerText = "4.6.2";
                }
                #endregion Defaults
                if (config.DocumentElement.SelectSingleNode(locationBase + "/compilation/assemblies/add[@assembly='Microsoft.ReportViewer.Common, Version=9.0.0.0, Culture=neutral, PublicKeyToken=B03F5F7F11D50A3A']") != null)
                {
                    // Report viewer 9.0 and 10.0 references are rewritten to the version 11 strong
                    // name, which also carries a different public key token.
                    config.DocumentElement.SelectSingleNode(locationBase + "/compilation/assemblies/add[@assembly='Microsoft.ReportViewer.Common, Version=9.0.0.0, Culture=neutral, PublicKeyToken=B03F5F7F11D50A3A']").Attributes["assembly"].Value = "Microsoft.ReportViewer.Common, Version=11.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91";
                }
                if (config.DocumentElement.SelectSingleNode(locationBase + "/compilation/assemblies/add[@assembly='Microsoft.ReportViewer.Common, Version=10.0.0.0, Culture=neutral, PublicKeyToken=B03F5F7F11D50A3A']") != null)
                {
                    config.DocumentElement.SelectSingleNode(locationBase + "/compilation/assemblies/add[@assembly='Microsoft.ReportViewer.Common, Version=10.0.0.0, Culture=neutral, PublicKeyToken=B03F5F7F11D50A3A']").Attributes["assembly"].Value = "Microsoft.ReportViewer.Common, Version=11.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91";
                }
                if (config.DocumentElement.SelectSingleNode(locationBase + "/compilation/buildProviders/add[@type='Microsoft.Reporting.RdlBuildProvider, Microsoft.ReportViewer.Common, Version=9.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a']") != null)
                {
                    // The build provider type moves from the Common assembly to the WebForms
                    // assembly at version 11, not just to a newer version of the same assembly.
                    config.DocumentElement.SelectSingleNode(locationBase + "/compilation/buildProviders/add[@type='Microsoft.Reporting.RdlBuildProvider, Microsoft.ReportViewer.Common, Version=9.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a']").Attributes["type"].Value = "Microsoft.Reporting.RdlBuildProvider, Microsoft.ReportViewer.WebForms, Version=11.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91";
                }
                if (config.DocumentElement.SelectSingleNode(locationBase + "/compilation/buildProviders/add[@type='Microsoft.Reporting.RdlBuildProvider, Microsoft.ReportViewer.Common, Version=10.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a']") != null)
                {
                    config.DocumentElement.SelectSingleNode(locationBase + "/compilation/buildProviders/add[@type='Microsoft.Reporting.RdlBuildProvider, Microsoft.ReportViewer.Common, Version=10.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a']").Attributes["type"].Value = "Microsoft.Reporting.RdlBuildProvider, Microsoft.ReportViewer.WebForms, Version=11.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91";
                }
                if (product == "producer" || product == "director")
                {
                    // Each removal is prepended, so the last one added ends up first. On a file
                    // with none of them, the order becomes the Integrated-4.0 remove, OPTIONS,
                    // then TRACE, followed by the existing entries.
                    if (config.DocumentElement.SelectSingleNode("system.webServer/handlers/remove[@name='TRACEVerbHandler']") == null)
                    {
                        config.DocumentElement.SelectSingleNode("system.webServer/handlers").InnerXml = "<remove name=\"TRACEVerbHandler\" />" + config.DocumentElement.SelectSingleNode("system.webServer/handlers").InnerXml;
                    }
                    if (config.DocumentElement.SelectSingleNode("system.webServer/handlers/remove[@name='OPTIONSVerbHandler']") == null)
                    {
                        config.DocumentElement.SelectSingleNode("system.webServer/handlers").InnerXml = "<remove name=\"OPTIONSVerbHandler\" />" + config.DocumentElement.SelectSingleNode("system.webServer/handlers").InnerXml;
                    }
                    if (config.DocumentElement.SelectSingleNode("system.webServer/handlers/remove[@name='ExtensionlessUrlHandler-Integrated-4.0']") == null)
                    {
                        // This remove must come before the add below. It clears the
                        // inherited handler of the same name so the re-add does not clash as a
                        // duplicate entry.
                        config.DocumentElement.SelectSingleNode("system.webServer/handlers").InnerXml = "<remove name=\"ExtensionlessUrlHandler-Integrated-4.0\" />" + config.DocumentElement.SelectSingleNode("system.webServer/handlers").InnerXml;
                    }
                    if (config.DocumentElement.SelectSingleNode("system.webServer/handlers/add[@name='ExtensionlessUrlHandler-Integrated-4.0']") == null)
                    {
                        // Appended at the end, after the remove prepended above. Path *. matches
                        // extensionless URLs, and the precondition limits the handler to the
                        // integrated pipeline on the version 4 runtime.
                        config.DocumentElement.SelectSingleNode("system.webServer/handlers").InnerXml += "<add name=\"ExtensionlessUrlHandler-Integrated-4.0\" path=\"*.\" verb=\"*\" type=\"System.Web.Handlers.TransferRequestHandler\" preCondition=\"integratedMode,runtimeVersionv4.0\" />";
                    }
                }

                if (config.DocumentElement.SelectSingleNode("system.net") == null)
                {
                    // system.net and its children are built one level at a time, and each element
                    // is appended only if missing.
                    config.DocumentElement.AppendChild(config.CreateElement("system.net"));
                }
                if (config.DocumentElement.SelectSingleNode("system.net/mailSettings") == null)
                {
                    config.DocumentElement.SelectSingleNode("system.net").AppendChild(config.CreateElement("mailSettings"));
                }
                if (config.DocumentElement.SelectSingleNode("system.net/mailSettings/smtp") == null)
                {
                    // deliveryMethod is set to Network only when the smtp element itself is
                    // created; an existing smtp element without the attribute is left without it.
                    config.DocumentElement.SelectSingleNode("system.net/mailSettings").AppendChild(config.CreateElement("smtp"));
                    config.DocumentElement.SelectSingleNode("system.net/mailSettings/smtp").Attributes.Append(config.CreateAttribute("deliveryMethod"));
                    config.DocumentElement.SelectSingleNode("system.net/mailSettings/smtp/@deliveryMethod").InnerText = "Network";
                }
                if (config.DocumentElement.SelectSingleNode("system.net/mailSettings/smtp/network") == null)
                {
                    config.DocumentElement.SelectSingleNode("system.net/mailSettings/smtp").AppendChild(config.CreateElement("network"));
                }
                if (config.DocumentElement.SelectSingleNode("system.net/mailSettings/smtp/network/@host") == null)
                {
                    config.DocumentElement.SelectSingleNode("system.net/mailSettings/smtp/network").Attributes.Append(config.CreateAttribute("host"));
                    config.DocumentElement.SelectSingleNode("system.net/mailSettings/smtp/network/@host").InnerText = "127.0.0.1";
                }
                if (config.DocumentElement.SelectSingleNode("startup/supportedRuntime/@sku") != null)
                {
                    // The supported runtime sku is rewritten only when a startup/supportedRuntime
                    // element with an sku attribute already exists; none is created.
                    config.DocumentElement.SelectSingleNode("startup/supportedRuntime/@sku").InnerText = ".NETFramework,Version=v4.6.2";
                }
                #endregion Update defaults
                #endregion Update existing web.config

                // Runs on the in-memory document after every edit above. The only Save in this
                // branch follows it, so an exception anywhere earlier ends the method before the
                // file is written.
                UpgradeHelper.BindingRedirects(config, true);
                config.Save(webconfig);
            }
            else
            {
                #region Create web.config
                // New-file path: the whole document is built as text, written to disk, then loaded
                // back as XML for the binding redirect step.
                StringBuilder webNode = new StringBuilder();
                webNode.AppendLine("<?xml version=\"1.0\"?>");
                webNode.AppendLine("<configuration>");
                // configSections is written as the first child, as the configuration system
                // requires; producer also declares glimpse.
                if(product == "producer")
                {
                    webNode.AppendLine(" <configSections>");
                    webNode.AppendLine("        <section name=\"nlog\" type=\"NLog.Config.ConfigSectionHandler, NLog\" />");
                    webNode.AppendLine("        <section name=\"glimpse\" type=\"Glimpse.Core.Configuration.Section, Glimpse.Core\" />");
                    webNode.AppendLine(" </configSections>");
                }
                else
                {
                    webNode.AppendLine(" <configSections>");
                    webNode.AppendLine("        <section name=\"nlog\" type=\"NLog.Config.ConfigSectionHandler, NLog\" />");
                    webNode.AppendLine(" </configSections>");
                }
                // The NLog database target is written with an empty connectionString.
                webNode.AppendLine("  <nlog xmlns=\"http://www.nlog-project.org/schemas/NLog.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
                webNode.AppendLine("      <targets>");
                // This is the same insert statement the upgrade branch switches old files to,
                // without the LoginTimeUtc column.
                webNode.AppendLine("          <target xsi:type=\"Database\" name=\"Logger\" keepConnection=\"true\" dbDatabase=\"Logger\" commandText = \"INSERT INTO AuditLog (DateCreatedUtc, IPAddress, Event, UserGuid, UserName, ExtraDetails) values (@dateCreatedUtc, @ipAddress, @event, @userGuid, @userName, @extraDetails)\" connectionString=\"\">");
                webNode.AppendLine("              <parameter name=\"@dateCreatedUtc\" layout=\"${event-context:item=dateCreatedUtc}\"/>");
                webNode.AppendLine("              <parameter name=\"@ipAddress\" layout=\"${event-context:item=ipAddress}\"/>");
                webNode.AppendLine("              <parameter name=\"@event\" layout=\"${message}\"/>");
                webNode.AppendLine("              <parameter name=\"@userGuid\" layout=\"${event-context:item=userGuid}\"/>");
                webNode.AppendLine("              <parameter name=\"@userName\" layout=\"${event-context:item=userName}\"/>");
                webNode.AppendLine("              <parameter name=\"@extraDetails\" layout=\"${event-context:item=extraDetails}\"/>");
                webNode.AppendLine("          </target>");
                webNode.AppendLine("      </targets>");
                webNode.AppendLine("      <rules>");
                webNode.AppendLine("          <logger name=\"*\" minlevel=\"Info\" writeTo=\"Logger\"/>");
                webNode.AppendLine("      </rules>");
                webNode.AppendLine("  </nlog>");

                if (product == "producer")
                {
                    // The glimpse runtime policy starts Off, which matches what the upgrade branch
                    // enforces.
                    webNode.AppendLine("  <glimpse defaultRuntimePolicy=\"Off\" endpointBaseUri=\"~/Glimpse.axd\">");
                    webNode.AppendLine("    <tabs>");
                    webNode.AppendLine("      <ignoredTypes>");
                    webNode.AppendLine("        <add type=\"Glimpse.AspNet.Tab.Session, Glimpse.AspNet\" />");
                    webNode.AppendLine("        <add type=\"Glimpse.AspNet.Tab.Configuration, Glimpse.AspNet\" />");
                    webNode.AppendLine("        <add type=\"Glimpse.AspNet.Tab.Environment, Glimpse.AspNet\" />");
                    webNode.AppendLine("        <add type=\"Glimpse.AspNet.Tab.Server, Glimpse.AspNet\" />");
                    webNode.AppendLine("        <add type=\"Glimpse.AspNet.Tab.Cache, Glimpse.AspNet\" />");
                    webNode.AppendLine("      </ignoredTypes>");
                    webNode.AppendLine("    </tabs>");
                    webNode.AppendLine("  </glimpse>");
                }
                webNode.AppendLine(" <appSettings>");
                webNode.AppendLine("       <add key=\"ValidationSettings:UnobtrusiveValidationMode\" value=\"None\" />");
                webNode.AppendLine(" </appSettings>");
                // clear drops connection strings inherited from parent configuration before the
                // entries below are added.
                webNode.AppendLine(" <connectionStrings>");
                webNode.AppendLine("        <clear />");
                // Should basically only be producing and delivery
                if (product == "director")
                {
                    // Only the value "1" selects Windows authentication; any other value,
                    // including null, writes the SQL login form with the dbo username and
                    // password. The dbo connection string is written only for director.
                    if (dboWindowsAuth == "1")
                    {
                        // Values are quoted by the connection string rules, so a ';' or '=' in them
                        // stays part of the value, and then put into the attribute text through
                        // SecurityElement.Escape, so the generated document still parses.
                        webNode.AppendLine("       <add name=\"DboConnectionString\" connectionString=\"Provider=SQLOLEDB.1;Persist Security Info=False;Initial Catalog=" + SecurityElement.Escape(ConnectionStringValue(database)) + ";Data Source=" + SecurityElement.Escape(ConnectionStringValue(server)) + ";Integrated Security=SSPI;\" providerName=\"System.Data.OleDb\" />");
                    }
                    else
                    {
                        // Worked example: database Sales, server DB1, user app and password a;b
                        // give Initial Catalog=Sales;Data Source=DB1;User Id=app;Password="a;b";.
                        // The password is quoted by ConnectionStringValue, and
                        // SecurityElement.Escape then writes those quotes as &quot;.
                        webNode.AppendLine("       <add name=\"DboConnectionString\" connectionString=\"Provider=SQLOLEDB.1;Persist Security Info=False;Initial Catalog=" + SecurityElement.Escape(ConnectionStringValue(database)) + ";Data Source=" + SecurityElement.Escape(ConnectionStringValue(server)) + ";User Id=" + SecurityElement.Escape(ConnectionStringValue(dboUsername)) + ";Password=" + SecurityElement.Escape(ConnectionStringValue(dboPassword)) + ";\" providerName=\"System.Data.OleDb\" />");
                    }
                }
                // The standard connection string is written for every product, with the same "1"
                // test applied to standardWindowsAuth.
                if (standardWindowsAuth == "1")
                {
                    webNode.AppendLine("       <add name=\"ConnectionString\" connectionString=\"Provider=SQLOLEDB.1;Persist Security Info=False;Initial Catalog=" + SecurityElement.Escape(ConnectionStringValue(database)) + ";Data Source=" + SecurityElement.Escape(ConnectionStringValue(server)) + ";Integrated Security=SSPI;\" providerName=\"System.Data.OleDb\" />");
                }
                else
                {
                    // Only the standard credentials are used here; dbo credentials appear only in
                    // the director entry above.
                    webNode.AppendLine("       <add name=\"ConnectionString\" connectionString=\"Provider=SQLOLEDB.1;Persist Security Info=False;Initial Catalog=" + SecurityElement.Escape(ConnectionStringValue(database)) + ";Data Source=" + SecurityElement.Escape(ConnectionStringValue(server)) + ";User Id=" + SecurityElement.Escape(ConnectionStringValue(standardUsername)) + ";Password=" + SecurityElement.Escape(ConnectionStringValue(standardPassword)) + ";\" providerName=\"System.Data.OleDb\" />");
                }
                webNode.AppendLine(" </connectionStrings>");
                webNode.AppendLine(" <system.web>");
                // Only System.Runtime is referenced, and targetFramework is 4.6.2, the value the
                // upgrade branch enforces.
                webNode.AppendLine("     <compilation defaultLanguage=\"vb\" debug=\"false\" targetFramework=\"4.6.2\">");
                webNode.AppendLine("         <assemblies>");
                webNode.AppendLine("             <add assembly=\"System.Runtime, Version=4.0.0.0, Culture=neutral, PublicKeyToken=B03F5F7F11D50A3A\" />");
                webNode.AppendLine("         </assemblies>");
                webNode.AppendLine("     </compilation>");
                webNode.AppendLine("     <customErrors mode=\"RemoteOnly\" />");
                // Membership starts with an empty provider list under a clear, and authentication
                // mode is None.
                webNode.AppendLine("     <authentication mode=\"None\" />");
                webNode.AppendLine("     <membership>");
                webNode.AppendLine("       <providers>");
                webNode.AppendLine("         <clear />");
                webNode.AppendLine("       </providers>");
                webNode.AppendLine("     </membership>");
                // The machineKey element text is either copied from a sibling install's config or
                // newly generated by GenerateMachineKeyNode.
                webNode.AppendLine("     " + GenerateMachineKeyNode(product, exePath));
                webNode.AppendLine("     <pages validateRequest=\"false\" clientIDMode=\"AutoID\" enableViewState=\"true\" />");
                webNode.AppendLine("     <!-- Request length is set to 20MB so that large files can be imported -->");
                // maxRequestLength is in KB, so 20000 gives 20480000 bytes, while the IIS
                // requestLimits below is 20000000 bytes.
                webNode.AppendLine("     <httpRuntime maxRequestLength=\"20000\" requestValidationMode=\"2.0\" enableVersionHeader=\"false\" targetFramework=\"4.6.2\" sendCacheControlHeader=\"false\" />");

                webNode.AppendLine("     <httpHandlers>");
                // Report viewer handlers are registered for every product except producer, in both
                // system.web and system.webServer.
                if (product != "producer")
                {
                    webNode.AppendLine("        <add verb=\"*\" path=\"Reserved.ReportViewerWebControl.axd\" validate=\"false\" type=\"Microsoft.Reporting.WebForms.HttpHandler, Microsoft.ReportViewer.WebForms, Version=11.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91\"/>");
                }
                webNode.AppendLine("     </httpHandlers>");
                // Request and response encodings are set to UTF-8 only in a new file; the upgrade
                // branch does not touch globalization.
                webNode.AppendLine("     <globalization requestEncoding=\"utf-8\" responseEncoding=\"utf-8\" />");
                webNode.AppendLine("     <httpCookies requireSSL=\"false\" />");
                webNode.AppendLine(" </system.web>");

                webNode.AppendLine(" <system.webServer>");
                webNode.AppendLine("    <validation validateIntegratedModeConfiguration=\"false\"/>");
                // Each extension's remove sits directly before its mimeMap, matching the pairs the
                // upgrade branch builds piece by piece.
                webNode.AppendLine("    <staticContent>");
                webNode.AppendLine("      <clientCache cacheControlMode=\"UseMaxAge\" cacheControlMaxAge=\"365.00:00:00\"/>");
                webNode.AppendLine("      <remove fileExtension=\".json\" />");
                webNode.AppendLine("      <mimeMap fileExtension=\".json\" mimeType=\"application/json\" />");
                webNode.AppendLine("      <remove fileExtension=\".svg\" />");
                webNode.AppendLine("      <mimeMap fileExtension=\".svg\" mimeType=\"image/svg+xml\" />");
                webNode.AppendLine("      <remove fileExtension=\".woff\" />");
                webNode.AppendLine("      <mimeMap fileExtension=\".woff\" mimeType=\"application/font-woff\" />");
                webNode.AppendLine("      <remove fileExtension=\".woff2\" />");
                webNode.AppendLine("      <mimeMap fileExtension=\".woff2\" mimeType=\"application/font-woff\" />");
                if (product == "producer")
                {
                    // Web Dav
                    webNode.AppendLine("      <remove fileExtension=\".apk\" />");
                    webNode.AppendLine("      <mimeMap fileExtension=\".apk\" mimeType=\"application/vnd.android.package-archive\" />");
                    webNode.AppendLine("      <remove fileExtension=\".appx\" />");
                    webNode.AppendLine("      <mimeMap fileExtension=\".appx\" mimeType=\"application/vnd.ms-appx\" />");
                }
                webNode.AppendLine("    </staticContent>");
                webNode.AppendLine("    <handlers>");
                if (product != "producer")
                {
                    webNode.AppendLine("        <add name=\"Reserved-ReportViewerWebControl-axd\" verb=\"*\" path=\"Reserved.ReportViewerWebControl.axd\" preCondition=\"integratedMode\" type=\"Microsoft.Reporting.WebForms.HttpHandler, Microsoft.ReportViewer.WebForms, Version=11.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91\"/>");
                    // In a new file the WebDAV handler removal is written only for non-producer
                    // products.
                    webNode.AppendLine("        <remove name=\"WebDAV\" />");
                }
                // New files get the three removes followed by the add, the same handler order the
                // upgrade branch produces for producer and director.
                webNode.AppendLine("        <remove name=\"ExtensionlessUrlHandler-Integrated-4.0\" />");
                webNode.AppendLine("        <remove name=\"OPTIONSVerbHandler\" />");
                webNode.AppendLine("        <remove name=\"TRACEVerbHandler\" />");
                webNode.AppendLine("        <add name=\"ExtensionlessUrlHandler-Integrated-4.0\" path=\"*.\" verb=\"*\" type=\"System.Web.Handlers.TransferRequestHandler\" preCondition=\"integratedMode,runtimeVersionv4.0\" />");
                webNode.AppendLine("    </handlers>");
                webNode.AppendLine("    <modules>");
                if (product != "producer")
                {
                    webNode.AppendLine("        <remove name=\"WebDAVModule\" />");
                }
                webNode.AppendLine("        <remove name=\"FormsAuthentication\" />");
                webNode.AppendLine("    </modules>");
                webNode.AppendLine("    <httpProtocol>");
                webNode.AppendLine("      <customHeaders>");
                webNode.AppendLine("        <remove name=\"X-Powered-By\" />");
                // These response headers are written only when the file is created; the upgrade
                // branch does not add them to an existing file.
                webNode.AppendLine("        <add name=\"X-Frame-Options\" value=\"SAMEORIGIN\" />");
                webNode.AppendLine("        <add name=\"X-XSS-Protection\" value=\"1; mode=block\" />");
                webNode.AppendLine("        <add name=\"X-Content-Type-Options\" value=\"nosniff\" />");
                webNode.AppendLine("        <add name=\"Referrer-Policy\" value=\"strict-origin-when-cross-origin\" />");
                // Content-Security-Policy differs by product, and a product other than producer or
                // director gets no CSP header.
                if (product == "producer")
                {
                    webNode.AppendLine("        <add name=\"Content-Security-Policy\" value=\"default-src 'self' 'unsafe-inline' data: https://cdnjs.cloudflare.com https://maxcdn.bootstrapcdn.com https://*.googleapis.com https://fonts.gstatic.com\" />");
                }
                else if (product == "director")
                {
                    webNode.AppendLine("        <add name=\"Content-Security-Policy\" value=\"default-src 'self' 'unsafe-inline' 'unsafe-eval' data:\" />");
                }
                webNode.AppendLine("      </customHeaders>");
                webNode.AppendLine("    </httpProtocol>");
                webNode.AppendLine("    <security>");
                webNode.AppendLine("      <requestFiltering>");
                webNode.AppendLine("        <hiddenSegments>");
                webNode.AppendLine("          <add segment=\"appsettings.json\" />");
                webNode.AppendLine("        </hiddenSegments>");
                webNode.AppendLine("        <requestLimits maxAllowedContentLength=\"20000000\" />");
                webNode.AppendLine("      </requestFiltering>");
                webNode.AppendLine("    </security>");
                webNode.AppendLine(" </system.webServer>");
                // Producer gets the upload timeout location and Tools; every other product gets
                // the documentwebdav handler location and Tools.
                if (product == "producer")
                {
                    // executionTimeout is in seconds, so 1800 is 30 minutes, applied to the upload
                    // endpoint only.
                    webNode.AppendLine(" <location path=\"WizardSupport/SelectFileUpload\">");
                    webNode.AppendLine("   <system.web>");
                    webNode.AppendLine("     <httpRuntime executionTimeout=\"1800\" />");
                    webNode.AppendLine("   </system.web>");
                    webNode.AppendLine(" </location>");
                    webNode.AppendLine(" <location path=\"Tools\">");
                    webNode.AppendLine("   <system.webServer>");
                    webNode.AppendLine("     <staticContent>");
                    webNode.AppendLine("       <remove fileExtension=\".exe\" />");
                    webNode.AppendLine("     </staticContent>");
                    webNode.AppendLine("   </system.webServer>");
                    webNode.AppendLine(" </location>");
                }
                else
                {
                    webNode.AppendLine(" <location path=\"api/v1/documentwebdav\">");
                    webNode.AppendLine("   <system.webServer>");
                    webNode.AppendLine("     <handlers>");
                    webNode.AppendLine("       <remove name=\"StaticFile\" />");
                    webNode.AppendLine("       <add name=\"ExtensionlessUrlHandler-WebDav\" path=\"*\" verb=\"*\" type=\"System.Web.Handlers.TransferRequestHandler\" preCondition=\"integratedMode\" />");
                    webNode.AppendLine("     </handlers>");
                    webNode.AppendLine("   </system.webServer>");
                    webNode.AppendLine(" </location>");
                    webNode.AppendLine(" <location path=\"Tools\">");
                    webNode.AppendLine("   <system.webServer>");
                    webNode.AppendLine("     <staticContent>");
                    webNode.AppendLine("       <remove fileExtension=\".exe\" />");
                    webNode.AppendLine("     </staticContent>");
                    webNode.AppendLine("   </system.webServer>");
                    webNode.AppendLine(" </location>");
                }
                webNode.AppendLine(" <system.net>");
                webNode.AppendLine("   <mailSettings>");
                webNode.AppendLine("     <smtp deliveryMethod=\"Network\">");
                webNode.AppendLine("       <network host=\"127.0.0.1\" />");
                webNode.AppendLine("     </smtp>");
                webNode.AppendLine("   </mailSettings>");
                webNode.AppendLine(" </system.net>");
                webNode.AppendLine("</configuration>");
                #endregion

                // StreamWriter writes UTF-8 without a byte order mark and overwrites any file at
                // the path. Close flushes the text and releases the file before Load reopens it.
                StreamWriter writer = new StreamWriter(webconfig);
                writer.Write(webNode.ToString());
                writer.Close();

                // Reloading parses the generated text, so malformed text raises an XmlException
                // here, after the raw text has already been written to disk.
                XmlDocument config = new XmlDocument { XmlResolver = null };
                config.Load(webconfig);
                // Same final step as the upgrade branch: binding redirects are applied to the
                // parsed document, which is then saved over the file just written.
                UpgradeHelper.BindingRedirects(config, true);
                config.Save(webconfig);


                // Create default appsettings.json
                AppSettings.CreateAppSettings(product);
            }

        }

        /// <summary>
        /// Create a unique machine key for the web instance based
        /// on an existing web site with the same product install
        /// </summary>
        /// <param name="product"></param>
        /// <param name="exePath"></param>
        /// <returns></returns>
        private static string GenerateMachineKeyNode(string product, string exePath)
        {
            // Holds a sibling install's config when one is found. It stays null for products other
            // than producer and director, which therefore always get a new key.
            XmlDocument mkValues = null;

            #region Map existing install paths
            // Sibling paths are two levels above the assembly folder, that is, next to this site's
            // own folder. The first file that exists is loaded and the second candidate is not
            // checked, even if the first holds no usable key.
            if (product == "producer")
            {
                // Look down in Director folder
                if (File.Exists(Path.Combine(exePath, "..\\..\\Director\\web.config")))
                {
                    mkValues = new XmlDocument { XmlResolver = null };
                    // The sibling file is loaded with no resolver, like the main file; a malformed
                    // sibling file throws and stops the whole update.
                    mkValues.Load(Path.Combine(exePath, "..\\..\\Director\\web.config"));
                }
                else if (File.Exists(Path.Combine(exePath, "..\\..\\Manage\\web.config")))
                {
                    mkValues = new XmlDocument { XmlResolver = null };
                    mkValues.Load(Path.Combine(exePath, "..\\..\\Manage\\web.config"));
                }
            }
            else if (product == "director")
            {
                // Look up in Produce folder
                if (File.Exists(Path.Combine(exePath, "..\\..\\Producer\\web.config")))
                {
                    // director looks for a Producer folder first, then a Produce folder.
                    mkValues = new XmlDocument { XmlResolver = null };
                    mkValues.Load(Path.Combine(exePath, "..\\..\\Producer\\web.config"));
                }
                else if (File.Exists(Path.Combine(exePath, "..\\..\\Produce\\web.config")))
                {
                    mkValues = new XmlDocument { XmlResolver = null };
                    mkValues.Load(Path.Combine(exePath, "..\\..\\Produce\\web.config"));
                }
            }
            #endregion Map existing installs

            if (mkValues != null)
            {
                // The key is looked for in the top-level system.web first, then under
                // location[@path='.'], the two layouts UpdateWebConfig handles.
                XmlElement mk = (XmlElement)mkValues.DocumentElement.SelectSingleNode("system.web/machineKey");
                if (mk == null)
                {
                    mk = (XmlElement)mkValues.DocumentElement.SelectSingleNode("location[@path='.']/system.web/machineKey");
                }
                // A sibling key holding the marked decryption key is skipped, because the upgrade
                // branch would delete it again, and a new key is generated instead.
                if (mk != null && mk.GetAttribute("decryptionKey") != _oldKey)
                {
                    // Returns the sibling element's full markup with all its attributes, so both
                    // sites end up with the same decryption and validation settings.
                    return mk.OuterXml;
                }
            }

            string decryptionKey;
            // Aes.Create defaults to a 256-bit key, so GenerateKey yields 32 random bytes and the
            // hex string is 64 characters long.
            using (var aes = Aes.Create())
            {
                aes.GenerateKey();
                decryptionKey = BinaryToHex(aes.Key);
            }

            string validationKey;
            // The parameterless HMACSHA256 constructor creates a random 64-byte key, written as
            // 128 hex characters; the object is used only for that key.
            using (var hmac = new HMACSHA256())
            {
                validationKey = BinaryToHex(hmac.Key);
            }

            // The invariant culture keeps the formatting independent of the machine's locale. The
            // algorithm names AES and HMACSHA256 are fixed and match the keys generated above.
            return string.Format(CultureInfo.InvariantCulture, @"<machineKey decryption=""{0}"" decryptionKey=""{1}"" validation=""{2}"" validationKey=""{3}"" />", "AES", decryptionKey, "HMACSHA256", validationKey);
        }

        /// <summary>
        /// Convert a byte array into a Hex string
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns>The bytes provided as a Hex String</returns>
        private static string BinaryToHex(byte[] bytes)
        {
            // Each byte becomes two uppercase hex digits, so n bytes give 2n characters. For
            // example, the bytes 0x0A and 0xFF give 0AFF, and an empty array gives an empty
            // string.
            var sb = new StringBuilder();
            foreach (var b in bytes)
            {
                // X2 pads to two digits, so 0x0A is written 0A rather than A, which keeps every
                // byte at a fixed width.
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0:X2}", b);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Quotes a connection string value when it holds a ';', '=', quote or white space, so
        /// that it is read back as one value; other values are returned as they are.
        /// </summary>
        internal static string ConnectionStringValue(string value)
        {
            // Applies the framework's connection string quoting rules by building a Value=...
            // pair, then stripping the key prefix.
            var sb = new StringBuilder();
            DbConnectionStringBuilder.AppendKeyValuePair(sb, "Value", value);
            // The prefix Value= is six characters long and is cut off. For example, DB1 comes back
            // as DB1, while a;b comes back wrapped in double quotes as "a;b".
            return sb.ToString().Substring("Value=".Length);
        }
    }
}
