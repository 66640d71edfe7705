/*
 * Migrates a legacy XML application configuration toward a JSON settings file and a newer provider
 * layout. UpgradeProviders rewrites the XML in place, moving settings from old delivery providers
 * onto action provider entries and dropping delivery and submission sections left empty.
 * UpgradeConfig loads appsettings.json from the folder above the running assembly, or starts from
 * an empty object, then passes that one shared JObject and the XML through app-settings,
 * extension, built-in-extension and authentication steps, plus a styles step for the "director"
 * product, and writes the JSON back. Each step copies values into the JSON and deletes the XML
 * nodes it consumed; the XML document is changed in place and is not saved here. BindingRedirects
 * separately adds assembly binding redirects whose versions are read from DLLs found on disk.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;

namespace QuadaNix
{
    /// <summary>
    /// Stateless set of static helpers; every method works only on the XmlDocument and JObject
    /// passed to it, so calls on different documents do not interfere.
    /// </summary>
    public class UpgradeHelper
    {
        /// <summary>
        /// Works on the XML alone, with no JSON involved. Each legacy delivery provider that is
        /// present is replaced by an action provider entry that carries over its settings
        /// attributes, the SharePoint library provider gets a new type string, and the delivery and
        /// submission sections are removed once their providers lists are empty. It assumes the
        /// root holds an action/providers element whenever a delivery provider is found, since that
        /// element is appended to without a null check.
        /// </summary>
        public static void UpgradeProviders(XmlDocument configXml)
        {
            // The same two variables are reused for each provider block below, so each block
            // re-reads them before use.
            XmlElement providerElement = null;
            XmlAttribute providerItem = null;
            // Providers are matched by their exact type attribute text, so a type written with
            // different spacing or casing is not found and is left untouched.
            providerElement = (XmlElement)configXml.DocumentElement.SelectSingleNode("delivery/providers/add[@type='Cybevex.Delivery.EmailDeliveryProvider, Cybevex.Delivery']");
            if (providerElement != null)
            {
                // Appending to InnerXml makes the whole providers content be rebuilt from text, so
                // any node objects held from inside action/providers before this line are no
                // longer part of the document; the code therefore looks the new entry up again by
                // XPath each time it needs it.
                configXml.DocumentElement.SelectSingleNode("action/providers").InnerXml += "<add name=\"Download page email\" description=\"Email\" type=\"Cybevex.Action.DownloadPageEmailAction, Cybevex.Action\" />";
                if (providerElement.HasAttribute("emailFrom"))
                {
                    providerItem = providerElement.Attributes["emailFrom"];
                    // The attribute is detached from the old provider first so that it has no
                    // owner element when it is appended to the action entry; the same attribute
                    // object, with its value, then moves across.
                    providerItem.OwnerElement.Attributes.Remove(providerItem);
                    // Looked up again by type rather than kept from earlier, because the InnerXml
                    // append above replaced the child nodes of action/providers.
                    configXml.DocumentElement.SelectSingleNode("action/providers/add[@type='Cybevex.Action.DownloadPageEmailAction, Cybevex.Action']").Attributes.Append(providerItem);
                }
                // Removing the old provider is what later lets the empty-section check drop the
                // whole delivery section when this was its last entry.
                providerElement.ParentNode.RemoveChild(providerElement);
            }
            // Printer settings are moved onto the PrintAction entry, which is added as in the
            // email case when the action providers do not hold one yet.
            providerElement = (XmlElement)configXml.DocumentElement.SelectSingleNode("delivery/providers/add[@type='Cybevex.Delivery.PrinterDeliveryProvider, Cybevex.Delivery']");
            if (providerElement != null)
            {
                // Unlike the email and SharePoint blocks, a PrintAction entry is added only when
                // none exists, so running this on a file that already has one does not add a
                // second.
                if (configXml.DocumentElement.SelectSingleNode("action/providers/add[@type='Cybevex.Action.PrintAction, Cybevex.Action']") == null)
                    configXml.DocumentElement.SelectSingleNode("action/providers").InnerXml += "<add name=\"Print\" description=\"Print\" type=\"Cybevex.Action.PrintAction, Cybevex.Action\" />";
                // Each of printerName, copies, trayName and duplex is moved the same way when
                // present; a missing attribute is simply skipped and the action entry gets only
                // the ones found.
                if (providerElement.HasAttribute("printerName"))
                {
                    providerItem = providerElement.Attributes["printerName"];
                    providerItem.OwnerElement.Attributes.Remove(providerItem);
                    configXml.DocumentElement.SelectSingleNode("action/providers/add[@type='Cybevex.Action.PrintAction, Cybevex.Action']").Attributes.Append(providerItem);
                }
                if (providerElement.HasAttribute("copies"))
                {
                    providerItem = providerElement.Attributes["copies"];
                    providerItem.OwnerElement.Attributes.Remove(providerItem);
                    configXml.DocumentElement.SelectSingleNode("action/providers/add[@type='Cybevex.Action.PrintAction, Cybevex.Action']").Attributes.Append(providerItem);
                }
                if (providerElement.HasAttribute("trayName"))
                {
                    providerItem = providerElement.Attributes["trayName"];
                    providerItem.OwnerElement.Attributes.Remove(providerItem);
                    configXml.DocumentElement.SelectSingleNode("action/providers/add[@type='Cybevex.Action.PrintAction, Cybevex.Action']").Attributes.Append(providerItem);
                }
                if (providerElement.HasAttribute("duplex"))
                {
                    providerItem = providerElement.Attributes["duplex"];
                    providerItem.OwnerElement.Attributes.Remove(providerItem);
                    configXml.DocumentElement.SelectSingleNode("action/providers/add[@type='Cybevex.Action.PrintAction, Cybevex.Action']").Attributes.Append(providerItem);
                }
                // Removed whether or not any attributes were moved, so a printer provider with no
                // settings still disappears from the delivery list.
                providerElement.ParentNode.RemoveChild(providerElement);
            }
            providerElement = (XmlElement)configXml.DocumentElement.SelectSingleNode("delivery/providers/add[@type='Cybevex.Delivery.SharepointDeliveryProvider, Cybevex.Delivery']");
            if (providerElement != null)
            {
                // The new entry uses a short type name; MapKnownActionTypes later recognises this
                // exact text (after lower-casing and dropping spaces) and turns it into the full
                // SharePoint action type.
                configXml.DocumentElement.SelectSingleNode("action/providers").InnerXml += "<add name=\"SharePoint\" description=\"SharePoint\" type=\"SharepointAction, Cybevex.Connector.SharePoint\" />";
                // username, password and domain are each moved onto the SharePoint action entry
                // unchanged when present.
                if (providerElement.HasAttribute("username"))
                {
                    providerItem = providerElement.Attributes["username"];
                    providerItem.OwnerElement.Attributes.Remove(providerItem);
                    configXml.DocumentElement.SelectSingleNode("action/providers/add[@type='SharepointAction, Cybevex.Connector.SharePoint']").Attributes.Append(providerItem);
                }
                if (providerElement.HasAttribute("password"))
                {
                    providerItem = providerElement.Attributes["password"];
                    providerItem.OwnerElement.Attributes.Remove(providerItem);
                    configXml.DocumentElement.SelectSingleNode("action/providers/add[@type='SharepointAction, Cybevex.Connector.SharePoint']").Attributes.Append(providerItem);
                }
                if (providerElement.HasAttribute("domain"))
                {
                    providerItem = providerElement.Attributes["domain"];
                    providerItem.OwnerElement.Attributes.Remove(providerItem);
                    configXml.DocumentElement.SelectSingleNode("action/providers/add[@type='SharepointAction, Cybevex.Connector.SharePoint']").Attributes.Append(providerItem);
                }
                providerElement.ParentNode.RemoveChild(providerElement);
            }

            // Only the type attribute of the library provider is rewritten; its name and any other
            // attributes stay as they were, and the element stays in place.
            providerElement = (XmlElement)configXml.DocumentElement.SelectSingleNode("library/providers/add[@type='Cybevex.Library.SharepointLibraryProvider, Cybevex.Library']");
            if (providerElement != null)
            {
                providerElement.Attributes["type"].Value = "SharepointLibraryProvider, Cybevex.Connector.SharePoint";
            }


            // The delivery section is removed only when its providers element exists and has no
            // child nodes at all; a leftover provider, a comment or a whitespace node keeps the
            // whole section.
            if (configXml.DocumentElement.SelectSingleNode("delivery/providers") != null && !configXml.DocumentElement.SelectSingleNode("delivery/providers").HasChildNodes)
            {
                configXml.DocumentElement.RemoveChild(configXml.DocumentElement.SelectSingleNode("delivery"));
                // Its configSections registration is removed together with the section, and only
                // when a matching section entry is found, so a file without the registration does
                // not fail here.
                if (configXml.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.Delivery.DeliverySection, Cybevex.Delivery']") != null)
                {
                    configXml.DocumentElement.SelectSingleNode("configSections").RemoveChild(configXml.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.Delivery.DeliverySection, Cybevex.Delivery']"));
                }
            }

            // Same rule as for delivery: an existing but empty submission/providers element lets
            // the submission section and its registration go; this method never removes submission
            // providers itself, so it only acts on lists that were already empty.
            if (configXml.DocumentElement.SelectSingleNode("submission/providers") != null && !configXml.DocumentElement.SelectSingleNode("submission/providers").HasChildNodes)
            {
                configXml.DocumentElement.RemoveChild(configXml.DocumentElement.SelectSingleNode("submission"));
                if (configXml.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.Submission.SubmissionSection, Cybevex.Submission']") != null)
                {
                    configXml.DocumentElement.SelectSingleNode("configSections").RemoveChild(configXml.DocumentElement.SelectSingleNode("configSections/section[@type='Cybevex.Submission.SubmissionSection, Cybevex.Submission']"));
                }
            }
        }

        /// <summary>
        /// Drives the JSON migration. systemWebPath is an XPath prefix under the root element used
        /// to find the web settings section, and product picks which steps run: for "director" the
        /// action, custom question, escalation and state migrations and the extra built-in
        /// extensions are skipped and styles are added instead. The order of the calls below
        /// matters because later steps rely on what earlier ones put into the shared JSON object.
        /// </summary>
        public static void UpgradeConfig(XmlDocument configXml, string systemWebPath, string product)
        {
            // The JSON file is looked for one directory above the folder holding the executing
            // assembly; for example, an assembly in C:\app\bin leads to C:\app\appsettings.json.
            string appSettingsFile = Path.Combine(Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), ".."), "appsettings.json");
            JObject configRoot;

            // Existing JSON is kept and merged into, so sections already present, such as Styles,
            // are left as they are; a missing file starts an empty object that is created on
            // write.
            if (File.Exists(appSettingsFile))
                configRoot = JObject.Parse(File.ReadAllText(appSettingsFile));
            else
                configRoot = new JObject();

            // App settings go first; each step reads and writes its own top-level key in the
            // shared object.
            UpgradeAppSettings(configRoot, configXml, systemWebPath);
            // UpgradeExtensions must run before AddExtensions, because it is what makes sure
            // configRoot holds an Extensions array; AddExtensions reads that array without a null
            // check.
            UpgradeExtensions(configRoot, configXml, product);
            AddExtensions(configRoot, product);
            // Authentication runs after the extension steps so the identity extension it may add
            // is appended after the default and legacy entries.
            UpgradeAuthentication(configRoot, configXml, systemWebPath, product);

            if (product == "director")
                UpgradeStyles(configRoot);

            // The whole object is serialised with JObject.ToString, which indents it, and
            // overwrites the file as UTF-8.
            File.WriteAllText(appSettingsFile, configRoot.ToString(), System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Adds the default style set only when the Styles key is absent, so styles a user has
        /// already defined are never replaced.
        /// </summary>
        private static void UpgradeStyles(JObject configRoot)
        {
            if (configRoot["Styles"] == null)
            {
                configRoot["Styles"] = CreateDefaultStyles();
            }
        }

        /// <summary>
        /// Moves forms and membership settings from the XML web section into an Authentication
        /// object with a Settings child, may add an identity extension class to Extensions, and
        /// deletes many legacy location elements. The Authentication object is stored back into
        /// configRoot only at the end, so a newly created one is written there even if nothing was
        /// migrated.
        /// </summary>
        private static void UpgradeAuthentication(JObject configRoot, XmlDocument configXml, string systemWebPath, string product)
        {
            // A missing or non-object Authentication value gives a fresh object; the same object
            // is edited below and assigned back at the end.
            var authSection = configRoot["Authentication"] as JObject;
            if (authSection == null)
                authSection = new JObject();

            // Settings is attached to authSection immediately, so later writes through
            // authSettings land in the saved structure.
            var authSettings = authSection["Settings"] as JObject;
            if (authSettings == null)
            {
                authSettings = new JObject();
                authSection["Settings"] = authSettings;
            }

            // The authentication element is looked up under the path given by the caller; when it
            // is absent, both the forms migration and the mode change are skipped.
            XmlNode authNode = configXml.DocumentElement.SelectSingleNode(systemWebPath + "/authentication");
            if (authNode != null)
            {
                // Forms mode is switched to None; any other mode is left as it is. The mode
                // attribute is read directly, so the element is expected to carry one.
                if (authNode.Attributes["mode"].Value == "Forms")
                    authNode.Attributes["mode"].Value = "None";

                // The forms child supplies the cookie and timeout settings before it is deleted.
                XmlNode formsNode = authNode.SelectSingleNode("forms");
                if (formsNode != null)
                {
                    var nameAttr = formsNode.Attributes["name"];
                    if (nameAttr != null)
                    {
                        var oldFormsName = nameAttr.Value;
                        // The comparison is exact and case-sensitive: only this one legacy cookie
                        // name is swapped for a fixed prefix, and any other name is copied
                        // unchanged into CookiePrefix.
                        if (String.Equals(oldFormsName, "mirarelAuth"))
                            authSettings["CookiePrefix"] = "infiniti";
                        else
                            authSettings["CookiePrefix"] = oldFormsName;
                    }

                    // The timeout is stored as the string found in the attribute, not as a number,
                    // so "30" in the XML becomes "30" in the JSON.
                    var timeoutAttr = formsNode.Attributes["timeout"];
                    if (timeoutAttr != null)
                        authSettings["Timeout"] = timeoutAttr.Value;

                    // The forms element is removed even when it had neither a name nor a timeout
                    // attribute.
                    formsNode.ParentNode.RemoveChild(formsNode);
                }
            }


            // Membership migration only acts when the element has a defaultProvider attribute;
            // without one, its providers are left untouched.
            XmlNode membershipNode = configXml.DocumentElement.SelectSingleNode(systemWebPath + "/membership");

            if (membershipNode != null)
            {                
                var defaultProviderAttr = membershipNode.Attributes["defaultProvider"];
                if (defaultProviderAttr != null)
                {
                    var defaultProviderName = defaultProviderAttr.Value;
                    // Every providers/add entry is looked at: the one named by defaultProvider is
                    // migrated and all the others are removed from the XML.
                    foreach (XmlNode providerNode in membershipNode.SelectNodes("providers/add"))
                    {
                        // Names are compared ignoring case, and an entry with no name attribute
                        // compares as null and so counts as a non-default entry that is removed.
                        if (String.Equals(providerNode.Attributes["name"]?.Value, defaultProviderName, StringComparison.OrdinalIgnoreCase))
                        {
                            // Spaces are removed before the type checks below, so "X.Provider, X"
                            // and "X.Provider,X" match the same case; each check accepts the type
                            // with or without its assembly part, ignoring case.
                            var providerTypeString = providerNode.Attributes["type"].Value.Replace(" ", "");
                            // The forms provider has no JSON counterpart: its entry is deleted and
                            // all attributes of the membership element, including defaultProvider,
                            // are cleared.
                            if (providerTypeString.Equals("Cybevex.MembershipSecurity.FormsMembershipProvider", StringComparison.OrdinalIgnoreCase) ||
                                providerTypeString.Equals("Cybevex.MembershipSecurity.FormsMembershipProvider,Cybevex.MembershipSecurity", StringComparison.OrdinalIgnoreCase)
                                )
                            {
                                //remove forms auth - redundant
                                providerNode.ParentNode.RemoveChild(providerNode);
                                membershipNode.Attributes.RemoveAll();
                            }
                            else
                            {
                                // These three values decide what happens below:
                                // providerSettingName picks the Authentication key for the
                                // provider's settings, basicAuthentication adds a Basic flag, and
                                // identityProviderClass is the extension type to register.
                                string providerSettingName = null;
                                bool basicAuthentication = false;
                                string identityProviderClass = null;

                                // Windows provider: settings go under Authentication.Windows, and
                                // an identity extension is registered only when product is
                                // "service".
                                if (providerTypeString.Equals("Cybevex.MembershipSecurity.WindowsMembershipProvider", StringComparison.OrdinalIgnoreCase) ||
                                    providerTypeString.Equals("Cybevex.MembershipSecurity.WindowsMembershipProvider,Cybevex.MembershipSecurity", StringComparison.OrdinalIgnoreCase)
                                    )
                                {
                                    providerSettingName = "Windows";
                                    if (product == "service")                                    
                                        identityProviderClass = "Cybevex.Extension.IdentityBuiltin.WindowsIdentity, Cybevex.Extension.IdentityBuiltin";                                    
                                }
                                else if (providerTypeString.Equals("Cybevex.MembershipSecurity.BasicWindowsMembershipProvider", StringComparison.OrdinalIgnoreCase) ||
                                    providerTypeString.Equals("Cybevex.MembershipSecurity.BasicWindowsMembershipProvider,Cybevex.MembershipSecurity", StringComparison.OrdinalIgnoreCase)
                                    )
                                {
                                    // The basic Windows provider shares the Windows key and adds
                                    // "Basic": "True" to it, with the same service-only identity
                                    // extension.
                                    providerSettingName = "Windows";
                                    basicAuthentication = true;
                                    if (product == "service")
                                        identityProviderClass = "Cybevex.Extension.IdentityBuiltin.WindowsIdentity, Cybevex.Extension.IdentityBuiltin";
                                }
                                else if (providerTypeString.Equals("Cybevex.MembershipSecurity.LDAPMembershipProvider", StringComparison.OrdinalIgnoreCase) ||
                                        providerTypeString.Equals("Cybevex.MembershipSecurity.LDAPMembershipProvider,Cybevex.MembershipSecurity", StringComparison.OrdinalIgnoreCase)
                                        )
                                {
                                    // LDAP settings go under Authentication.LDAP, and the LDAP
                                    // identity extension is registered for every product.
                                    providerSettingName = "LDAP";
                                    identityProviderClass = "Cybevex.Extension.IdentityBuiltin.LDAPIdentity, Cybevex.Extension.IdentityBuiltin";
                                }
                                else
                                {
                                    // Any other type gets a generic identity class, and because
                                    // providerSettingName stays null its provider entry and the
                                    // membership element's attributes are kept in the XML.
                                    identityProviderClass = "Cybevex.MembershipSecurity.MembershipProviderIdentity, Cybevex.MembershipSecurity";
                                }

                                // Runs only for the Windows, basic Windows and LDAP types.
                                if (!String.IsNullOrEmpty(providerSettingName))
                                {
                                    JObject newProviderSettings = new JObject();
                                    // All attributes except name and type are copied as strings
                                    // under their own names; for example, an entry with name, type
                                    // and connectionStringName yields {"connectionStringName":
                                    // "..."}.
                                    foreach (XmlAttribute attr in providerNode.Attributes)
                                    {
                                        if (attr.Name != "name" && attr.Name != "type")
                                            newProviderSettings[attr.Name] = attr.Value;
                                    }

                                    if (basicAuthentication)
                                        newProviderSettings["Basic"] = "True";

                                    // Any earlier object under the same key is replaced, not
                                    // merged.
                                    authSection[providerSettingName] = newProviderSettings;
                                    providerNode.ParentNode.RemoveChild(providerNode);

                                    //Remove legacy auth nodes
                                    membershipNode.Attributes.RemoveAll();
                                }

                                // Skipped for Windows types when product is not "service"; every
                                // other case reaching here has a class to register.
                                if (!String.IsNullOrEmpty(identityProviderClass))
                                {
                                    // Extensions is created here when it is missing or is not an
                                    // array, so this step also works when called without the
                                    // extension steps before it.
                                    var extensionsArray = configRoot["Extensions"] as JArray;
                                    if (extensionsArray == null)
                                    {
                                        extensionsArray = new JArray();
                                        configRoot["Extensions"] = extensionsArray;
                                    }

                                    // Appended without a duplicate check, so each run that finds a
                                    // matching default provider adds the class again.
                                    extensionsArray.Add(identityProviderClass);
                                }
                            }
                        }
                        else
                        {
                            // Non-default membership entries are dropped, because only the default
                            // provider is carried into the JSON.
                            providerNode.ParentNode.RemoveChild(providerNode);
                        }
                    }
                }
            }

            // The authorization element is removed whole, with its rules, and its contents are not
            // copied anywhere.
            XmlNode authorizationNode = configXml.DocumentElement.SelectSingleNode(systemWebPath + "/authorization");
            if (authorizationNode != null)
            {
                authorizationNode.ParentNode.RemoveChild(authorizationNode);
            }

            // Each location element for the paths listed below is deleted if present; only the
            // first match for a path is removed, so a second element with the same path attribute
            // would remain.
            XmlNode locationNode = configXml.DocumentElement.SelectSingleNode("location[@path='Base.css']");
            if (locationNode != null)
            {
                locationNode.ParentNode.RemoveChild(locationNode);
            }

            locationNode = configXml.DocumentElement.SelectSingleNode("location[@path='StyleSheet.css']");
            if (locationNode != null)
            {
                locationNode.ParentNode.RemoveChild(locationNode);
            }

            locationNode = configXml.DocumentElement.SelectSingleNode("location[@path='favicon.ico']");
            if (locationNode != null)
            {
                locationNode.ParentNode.RemoveChild(locationNode);
            }

            locationNode = configXml.DocumentElement.SelectSingleNode("location[@path='RedirectInvalidLicense.htm']");
            if (locationNode != null)
            {
                locationNode.ParentNode.RemoveChild(locationNode);
            }

            locationNode = configXml.DocumentElement.SelectSingleNode("location[@path='Images']");
            if (locationNode != null)
            {
                locationNode.ParentNode.RemoveChild(locationNode);
            }

            locationNode = configXml.DocumentElement.SelectSingleNode("location[@path='WebLogin.aspx']");
            if (locationNode != null)
            {
                locationNode.ParentNode.RemoveChild(locationNode);
            }

            locationNode = configXml.DocumentElement.SelectSingleNode("location[@path='Account/SamlLogin']");
            if (locationNode != null)
            {
                locationNode.ParentNode.RemoveChild(locationNode);
            }

            locationNode = configXml.DocumentElement.SelectSingleNode("location[@path='Account/SamlAuthenticate']");
            if (locationNode != null)
            {
                locationNode.ParentNode.RemoveChild(locationNode);
            }

            locationNode = configXml.DocumentElement.SelectSingleNode("location[@path='samlauthenticate.aspx']");
            if (locationNode != null)
            {
                locationNode.ParentNode.RemoveChild(locationNode);
            }

            locationNode = configXml.DocumentElement.SelectSingleNode("location[@path='Account/ChangePassword']");
            if (locationNode != null)
            {
                locationNode.ParentNode.RemoveChild(locationNode);
            }

            locationNode = configXml.DocumentElement.SelectSingleNode("location[@path='Account/Eula']");
            if (locationNode != null)
            {
                locationNode.ParentNode.RemoveChild(locationNode);
            }

            locationNode = configXml.DocumentElement.SelectSingleNode("location[@path='Account/LogOff']");
            if (locationNode != null)
            {
                locationNode.ParentNode.RemoveChild(locationNode);
            }

            locationNode = configXml.DocumentElement.SelectSingleNode("location[@path='Account/SendCode']");
            if (locationNode != null)
            {
                locationNode.ParentNode.RemoveChild(locationNode);
            }

            locationNode = configXml.DocumentElement.SelectSingleNode("location[@path='Account/ResetPassword']");
            if (locationNode != null)
            {
                locationNode.ParentNode.RemoveChild(locationNode);
            }

            locationNode = configXml.DocumentElement.SelectSingleNode("location[@path='Account/ForgotPassword']");
            if (locationNode != null)
            {
                locationNode.ParentNode.RemoveChild(locationNode);
            }

            locationNode = configXml.DocumentElement.SelectSingleNode("location[@path='api']");
            if (locationNode != null)
            {
                locationNode.ParentNode.RemoveChild(locationNode);
            }

            locationNode = configXml.DocumentElement.SelectSingleNode("location[@path='ForgotPassword.aspx']");
            if (locationNode != null)
            {
                locationNode.ParentNode.RemoveChild(locationNode);
            }

            locationNode = configXml.DocumentElement.SelectSingleNode("location[@path='ResetPassword.aspx']");
            if (locationNode != null)
            {
                locationNode.ParentNode.RemoveChild(locationNode);
            }

            locationNode = configXml.DocumentElement.SelectSingleNode("location[@path='PreLogin.aspx']");
            if (locationNode != null)
            {
                locationNode.ParentNode.RemoveChild(locationNode);
            }

            // Stored last so that everything written into authSection and its Settings child above
            // is in configRoot, whether the object was found or newly created.
            configRoot["Authentication"] = authSection;
        }

        /// <summary>
        /// Moves a fixed set of appSettings keys into the AppSettings JSON object, drops another
        /// fixed set without copying it, and moves the theme attribute of the pages element under
        /// systemWebPath into AppSettings.Theme. Keys not listed stay in the XML.
        /// </summary>
        private static void UpgradeAppSettings(JObject configRoot, XmlDocument configXml, string systemWebPath)
        {
            // A missing or non-object AppSettings value gives a new object, which is assigned back
            // to configRoot at the end.
            var appSettings = configRoot["AppSettings"] as JObject;
            if (appSettings == null)
                appSettings = new JObject();

            // Elements are collected first and removed after the loop, so the node list being
            // walked is not changed during the walk.
            List<XmlElement> removeItem = new List<XmlElement>();
            foreach (XmlElement element in configXml.DocumentElement.SelectNodes("appSettings/add"))
            {
                // Keys are matched ignoring case because the key is lower-cased before the switch.
                switch (element.GetAttribute("key").ToLowerInvariant())
                {
                    case "useoldformatforhtmlinsert":
                    case "portalurl":
                    case "portal":
                    case "portalsave":
                    case "wizardmode":
                    case "defaultpageurl":
                    case "customdictionary":
                        // These keys are stored under their lower-cased names; for example, key
                        // "PortalURL" with value "x" becomes "portalurl": "x" in AppSettings.
                        appSettings[element.GetAttribute("key").ToLowerInvariant().Replace(":", "")] = element.GetAttribute("value");
                        removeItem.Add(element);
                        break;
                    // Two keys are renamed on the way: directorurl becomes ManageURL and
                    // producerurl becomes ProduceURL, with their values copied unchanged.
                    case "directorurl":
                        appSettings["ManageURL"] = element.GetAttribute("value");
                        removeItem.Add(element);
                        break;
                    case "producerurl":
                        appSettings["ProduceURL"] = element.GetAttribute("value");
                        removeItem.Add(element);
                        break;
                    // These keys are deleted from the XML with no JSON counterpart.
                    case "feature:webdesign":
                    case "feature:windesign":
                    case "feature:fragment":
                    case "autoemailerror":
                    case "databasetype":
                    case "designautologin":
                        removeItem.Add(element);
                        break;
                    default:
                        break;
                }
            }

            foreach (XmlElement node in removeItem)
            {
                node.ParentNode.RemoveChild(node);
            }

            // The XPath selects the theme attribute itself, so the result is cast to XmlAttribute;
            // the pages element is looked up again to remove it.
            XmlAttribute themeAttr = (XmlAttribute)configXml.DocumentElement.SelectSingleNode(systemWebPath + "/pages/@theme");
            if (themeAttr != null)
            {
                appSettings["Theme"] = themeAttr.Value;
                configXml.DocumentElement.SelectSingleNode(systemWebPath + "/pages").Attributes.RemoveNamedItem("theme");
            }

            // Written back even when nothing was moved, so AppSettings always exists in the JSON
            // after this step.
            configRoot["AppSettings"] = appSettings;
        }

        /// <summary>
        /// Converts the add entries of the datasource, action, custom question, escalation and
        /// state provider lists into entries in the Extensions array, keeping their settings under
        /// Legacy* keys or, for two actions, under Actions. Each converted add element is removed
        /// from the XML; other child nodes of the lists stay. For the "director" product only the
        /// datasource list is converted.
        /// </summary>
        private static void UpgradeExtensions(JObject configRoot, XmlDocument configXml, string product)
        {
            // A missing Extensions array is replaced with the default datasource list, which is
            // also stored into configRoot, so AddExtensions can rely on it afterwards.
            var extensionsArray = configRoot["Extensions"] as JArray;
            if (extensionsArray == null)
                extensionsArray = CreateDefaultExtensions(configRoot);

            XmlElement datasourceProvidersElement = (XmlElement)configXml.DocumentElement.SelectSingleNode("datasource/providers");
            if (datasourceProvidersElement != null)
            {
                // The count is taken once because children are removed inside the loop.
                int nodeCount = datasourceProvidersElement.ChildNodes.Count;
                if (nodeCount > 0)
                {
                    // Unlike the other lists, LegacyDatasources is attached to configRoot as soon
                    // as the list has any child node, so it can appear as an empty object when no
                    // add entries were found.
                    var legacyDatasources = configRoot["LegacyDatasources"] as JObject;
                    if (legacyDatasources == null)
                    {
                        legacyDatasources = new JObject();
                        configRoot["LegacyDatasources"] = legacyDatasources;
                    }

                    // The loop walks backwards so that removing child i does not shift the
                    // positions of children not yet visited; walking forwards would skip the node
                    // after each removal.
                    for (int i = (nodeCount - 1); i >= 0; i--)
                    {
                        XmlNode node = datasourceProvidersElement.ChildNodes[i];
                        // Only add elements are converted; comments, whitespace or other elements
                        // in the list are left in the XML.
                        if (node.Name == "add")
                        {
                            string type = "";
                            JObject providerSettings = new JObject();
                            // Every attribute other than type, including name, becomes a string
                            // setting of the datasource.
                            foreach (XmlAttribute attr in node.Attributes)
                            {
                                if (attr.Name == "type")
                                    type = attr.Value;
                                else
                                    providerSettings[attr.Name] = attr.Value;
                            }

                            // Settings are keyed by the full type string, so two entries with the
                            // same type keep only the settings of the one seen last, which is the
                            // earlier one in document order because the loop runs backwards.
                            legacyDatasources[type] = providerSettings;
                            // Wraps the old type in a generic legacy adapter. For example, type
                            // "X.Y, Z" becomes "Cybevex.Datasource.LegacyDatasource`1[[X.Y, Z]],
                            // Cybevex.Datasource".
                            extensionsArray.Add("Cybevex.Datasource.LegacyDatasource`1[[" + type + "]], Cybevex.Datasource");
                            // The XML entry is removed only after its data has been copied into
                            // the JSON.
                            datasourceProvidersElement.RemoveChild(node);
                        }
                    }
                }
            }

            // Actions are migrated for every product except "director".
            if (product != "director")
            {
                XmlElement actionProvidersElement = (XmlElement)configXml.DocumentElement.SelectSingleNode("action/providers");
                if (actionProvidersElement != null)
                {
                    int nodeCount = actionProvidersElement.ChildNodes.Count;
                    if (nodeCount > 0)
                    {
                        // Not attached to configRoot until after the loop, and then only when it
                        // holds at least one entry.
                        var legacyActions = configRoot["LegacyActions"] as JObject;
                        if (legacyActions == null)
                            legacyActions = new JObject();

                        for (int i = (nodeCount - 1); i >= 0; i--)
                        {
                            XmlNode node = actionProvidersElement.ChildNodes[i];
                            if (node.Name == "add")
                            {
                                string type = "";
                                JObject providerSettings = new JObject();
                                // Unlike datasources, the name attribute is dropped here and is
                                // not copied into the settings.
                                foreach (XmlAttribute attr in node.Attributes)
                                {
                                    if (attr.Name == "type")
                                        type = attr.Value;
                                    else if (attr.Name == "name")
                                        continue;
                                    else
                                        providerSettings[attr.Name] = attr.Value;
                                }

                                // Known action types get a built-in replacement; unknown ones fall
                                // back to the generic legacy wrapper below.
                                string newActionType = MapKnownActionTypes(type);

                                // Unmapped types keep their settings under LegacyActions, and only
                                // when there is at least one setting besides name and type; for
                                // example, an action whose only other attribute is description is
                                // stored as {"description": ...} under its type.
                                if (String.IsNullOrEmpty(newActionType))
                                {
                                    if (providerSettings.HasValues)
                                        legacyActions[type] = providerSettings;

                                    extensionsArray.Add("Cybevex.Action.LegacyAction`1[[" + type + "]], Cybevex.Action");
                                }
                                else
                                {
                                    // Settings of a mapped action are kept only for the SharePoint
                                    // and Print replacements, under Actions.SharePoint and
                                    // Actions.Print; settings of other mapped actions, such as a
                                    // description, are not carried into the JSON.
                                    if (providerSettings.HasValues)
                                    {
                                        if (newActionType == "Cybevex.Connector.SharePoint.SharePointAction, Cybevex.Connector.SharePoint")
                                        {
                                            var actionSettings = configRoot["Actions"] as JObject;
                                            if (actionSettings == null)
                                            {
                                                actionSettings = new JObject();
                                                configRoot["Actions"] = actionSettings;
                                            }

                                            actionSettings["SharePoint"] = providerSettings;
                                        }
                                        else if (newActionType == "Cybevex.Extension.ActionBuiltin.PrintAction, Cybevex.Extension.ActionBuiltin")
                                        {
                                            var actionSettings = configRoot["Actions"] as JObject;
                                            if (actionSettings == null)
                                            {
                                                actionSettings = new JObject();
                                                configRoot["Actions"] = actionSettings;
                                            }

                                            actionSettings["Print"] = providerSettings;
                                        }
                                    }

                                    // The mapped type is added even when its settings were
                                    // dropped, and without a duplicate check.
                                    extensionsArray.Add(newActionType);
                                }

                                // Removed whether it was mapped or wrapped, so no add entry is
                                // left in action/providers.
                                actionProvidersElement.RemoveChild(node);
                            }
                        }

                        // Checked after the loop, so a list where no unmapped action carried
                        // settings leaves no LegacyActions key.
                        if (legacyActions.HasValues)
                            configRoot["LegacyActions"] = legacyActions;
                    }
                }
            }

            if (product != "director")
            {
                // Custom questions have no mapping table: every add entry is wrapped in the
                // generic legacy custom question type.
                XmlElement customQuestionProvidersElement = (XmlElement)configXml.DocumentElement.SelectSingleNode("customquestion/providers");
                if (customQuestionProvidersElement != null)
                {
                    int nodeCount = customQuestionProvidersElement.ChildNodes.Count;
                    if (nodeCount > 0)
                    {
                        var legacyCustomQuestion = configRoot["LegacyCustomQuestions"] as JObject;
                        if (legacyCustomQuestion == null)
                            legacyCustomQuestion = new JObject();

                        for (int i = (nodeCount - 1); i >= 0; i--)
                        {
                            XmlNode node = customQuestionProvidersElement.ChildNodes[i];
                            if (node.Name == "add")
                            {
                                string type = "";
                                JObject providerSettings = new JObject();
                                foreach (XmlAttribute attr in node.Attributes)
                                {
                                    if (attr.Name == "type")
                                        type = attr.Value;
                                    else if (attr.Name == "name")
                                        continue;
                                    else
                                        providerSettings[attr.Name] = attr.Value;
                                }

                                // As for actions, name and type are not settings, so an entry with
                                // only those two attributes stores nothing under
                                // LegacyCustomQuestions.
                                if (providerSettings.HasValues)
                                    legacyCustomQuestion[type] = providerSettings;

                                // The old type text is embedded as the generic argument, so "A.B,
                                // C" gives "Cybevex.CustomQuestion.LegacyCustomQuestion`1[[A.B,
                                // C]], Cybevex.CustomQuestion".
                                extensionsArray.Add("Cybevex.CustomQuestion.LegacyCustomQuestion`1[[" + type + "]], Cybevex.CustomQuestion");
                                customQuestionProvidersElement.RemoveChild(node);
                            }
                        }

                        if (legacyCustomQuestion.HasValues)
                            configRoot["LegacyCustomQuestions"] = legacyCustomQuestion;
                    }
                }
            }

            // Escalations follow the action pattern: known types map to built-in ones and the rest
            // are wrapped as legacy escalations.
            if (product != "director")
            {
                XmlElement escalationProvidersElement = (XmlElement)configXml.DocumentElement.SelectSingleNode("escalation/providers");
                if (escalationProvidersElement != null)
                {
                    int nodeCount = escalationProvidersElement.ChildNodes.Count;
                    if (nodeCount > 0)
                    {
                        var legacyEscalations = configRoot["LegacyEscalations"] as JObject;
                        if (legacyEscalations == null)
                            legacyEscalations = new JObject();

                        for (int i = (nodeCount - 1); i >= 0; i--)
                        {
                            XmlNode node = escalationProvidersElement.ChildNodes[i];
                            if (node.Name == "add")
                            {
                                string type = "";
                                JObject providerSettings = new JObject();
                                foreach (XmlAttribute attr in node.Attributes)
                                {
                                    if (attr.Name == "type")
                                        type = attr.Value;
                                    else if (attr.Name == "name")
                                        continue;
                                    else
                                        providerSettings[attr.Name] = attr.Value;
                                }

                                // Only unmapped escalation types keep their settings; the settings
                                // of a mapped escalation are not carried over.
                                string newEscalationType = MapKnownEscalationTypes(type);

                                if (String.IsNullOrEmpty(newEscalationType))
                                {
                                    if (providerSettings.HasValues)
                                        legacyEscalations[type] = providerSettings;

                                    extensionsArray.Add("Cybevex.Escalation.LegacyEscalation`1[[" + type + "]], Cybevex.Escalation");
                                }
                                else
                                {
                                    // For example, an entry of type
                                    // "Cybevex.Escalation.EmailEscalation, Cybevex.Escalation"
                                    // adds the built-in email escalation type here and leaves
                                    // nothing in LegacyEscalations.
                                    extensionsArray.Add(newEscalationType);
                                }

                                escalationProvidersElement.RemoveChild(node);
                            }
                        }

                        if (legacyEscalations.HasValues)
                            configRoot["LegacyEscalations"] = legacyEscalations;
                    }
                }
            }

            // State providers follow the custom question pattern: every add entry is wrapped, with
            // no mapping table.
            if (product != "director")
            {
                XmlElement stateProvidersElement = (XmlElement)configXml.DocumentElement.SelectSingleNode("state/providers");
                if (stateProvidersElement != null)
                {
                    int nodeCount = stateProvidersElement.ChildNodes.Count;
                    if (nodeCount > 0)
                    {
                        var legacyState = configRoot["LegacyStates"] as JObject;
                        if (legacyState == null)
                            legacyState = new JObject();

                        for (int i = (nodeCount - 1); i >= 0; i--)
                        {
                            XmlNode node = stateProvidersElement.ChildNodes[i];
                            if (node.Name == "add")
                            {
                                string type = "";
                                JObject providerSettings = new JObject();
                                foreach (XmlAttribute attr in node.Attributes)
                                {
                                    if (attr.Name == "type")
                                        type = attr.Value;
                                    else if (attr.Name == "name")
                                        continue;
                                    else
                                        providerSettings[attr.Name] = attr.Value;
                                }

                                if (providerSettings.HasValues)
                                    legacyState[type] = providerSettings;

                                // Each entry adds one wrapped type, so two entries with the same
                                // type add the same string twice.
                                extensionsArray.Add("Cybevex.State.LegacyState`1[[" + type + "]], Cybevex.State");
                                stateProvidersElement.RemoveChild(node);
                            }
                        }

                        if (legacyState.HasValues)
                            configRoot["LegacyStates"] = legacyState;
                    }
                }
            }
        }

        /// <summary>
        /// Adds the built-in action and escalation extensions that non-director products need, each
        /// only when its exact string is not already in Extensions, so running the step again adds
        /// nothing new. It expects Extensions to be an array, which UpgradeExtensions makes sure
        /// of.
        /// </summary>
        private static void AddExtensions(JObject configRoot, string product)
        {
            if (product != "director")
            {
                var extensionsArray = configRoot["Extensions"] as JArray;
                // The list is a snapshot taken before any additions; this is enough because the
                // strings checked below are all different, so none can be added twice in one call.
                var extensions = extensionsArray.ToObject<List<string>>();

                // The check is an exact, case-sensitive string match, so the same type written
                // with other spacing or casing would still be added.
                if (!extensions.Contains("Cybevex.Extension.ActionBuiltin.SQLProjectResultsAction, Cybevex.Extension.ActionBuiltin"))
                    extensionsArray.Add("Cybevex.Extension.ActionBuiltin.SQLProjectResultsAction, Cybevex.Extension.ActionBuiltin");
                if (!extensions.Contains("Cybevex.Extension.ActionBuiltin.LogMessageAction, Cybevex.Extension.ActionBuiltin"))
                    extensionsArray.Add("Cybevex.Extension.ActionBuiltin.LogMessageAction, Cybevex.Extension.ActionBuiltin");
                if (!extensions.Contains("Cybevex.Extension.ActionBuiltin.SummaryAction, Cybevex.Extension.ActionBuiltin"))
                    extensionsArray.Add("Cybevex.Extension.ActionBuiltin.SummaryAction, Cybevex.Extension.ActionBuiltin");
                if (!extensions.Contains("Cybevex.Extension.ActionBuiltin.PDFStitchAction, Cybevex.Extension.ActionBuiltin"))
                    extensionsArray.Add("Cybevex.Extension.ActionBuiltin.PDFStitchAction, Cybevex.Extension.ActionBuiltin");
                if (!extensions.Contains("Cybevex.Extension.ActionBuiltin.ProjectPropertyAction, Cybevex.Extension.ActionBuiltin"))
                    extensionsArray.Add("Cybevex.Extension.ActionBuiltin.ProjectPropertyAction, Cybevex.Extension.ActionBuiltin");

                // The escalation extension is checked and added the same way as the actions above.
                if (!extensions.Contains("Cybevex.Extension.EscalationBuiltin.TerminateWorkflowEscalation, Cybevex.Extension.EscalationBuiltin"))
                    extensionsArray.Add("Cybevex.Extension.EscalationBuiltin.TerminateWorkflowEscalation, Cybevex.Extension.EscalationBuiltin");
            }
        }

        /// <summary>
        /// Add binding redirects for all DLL's found in the DLL path
        /// </summary>
        /// <param name="configXml">Config file to write to</param>
        /// <param name="filesInBin">True if the files are in a BIN folder</param>
        public static void BindingRedirects(XmlDocument configXml, bool filesInBin)
        {
            // The runtime element is taken from directly under the root and created when absent,
            // so the assemblyBinding lookup below has a parent to attach to.
            XmlNode runtimeNode = configXml.DocumentElement.SelectSingleNode("runtime");
            // The binding elements live in the assembly binding namespace, so XPath queries need a
            // prefix bound to it; the asm prefix used in the queries here and in
            // BindingRedirectAssembly refers to this mapping.
            XmlNamespaceManager ns = new XmlNamespaceManager(configXml.NameTable);
            ns.AddNamespace("asm", "urn:schemas-microsoft-com:asm.v1");
            if (runtimeNode == null)
            {
                runtimeNode = configXml.CreateElement("runtime");
                configXml.DocumentElement.AppendChild(runtimeNode);
            }
            // An existing assemblyBinding is reused, so redirects already in the file stay and are
            // updated rather than duplicated.
            XmlNode bindingNode = configXml.DocumentElement.SelectSingleNode("runtime/asm:assemblyBinding", ns);
            if (bindingNode == null)
            {
                // Created in the binding namespace so the asm-prefixed lookups find it and its
                // children later.
                bindingNode = configXml.CreateElement("assemblyBinding", "urn:schemas-microsoft-com:asm.v1");
                runtimeNode.AppendChild(bindingNode);
            }
            // The DLL folder is worked out from the executing assembly's own folder, not from the
            // XML file's location.
            string path = Assembly.GetExecutingAssembly().Location;
            path = Path.GetDirectoryName(path);
            if (filesInBin)
            {
                // With filesInBin the DLLs are looked for in a bin folder next to this assembly's
                // folder; otherwise in the parent folder itself. The backslash separator makes the
                // bin path Windows-style.
                path = Path.Combine(path, "..\\bin");
            }
            else
            {
                path = Path.Combine(path, "..");
            }

            // Each listed assembly is handled only if its DLL exists in the chosen folder; the
            // token and culture strings are written into a new identity element and are not
            // checked against the file.
            BindingRedirectAssembly(ns, bindingNode, "Aspose.Words", "716fcc553a201e56", "neutral", Path.Combine(path, "Aspose.Words.dll"));
            BindingRedirectAssembly(ns, bindingNode, "Aspose.Slides", "716fcc553a201e56", "neutral", Path.Combine(path, "Aspose.Slides.dll"));
            BindingRedirectAssembly(ns, bindingNode, "Aspose.Email", "ad504e9f0d34714a", "neutral", Path.Combine(path, "Aspose.Email.dll"));
            BindingRedirectAssembly(ns, bindingNode, "Aspose.Cells", "716fcc553a201e56", "neutral", Path.Combine(path, "Aspose.Cells.dll"));
            BindingRedirectAssembly(ns, bindingNode, "Aspose.Pdf", "6947866647e416ec", "neutral", Path.Combine(path, "Aspose.Pdf.dll"));
            BindingRedirectAssembly(ns, bindingNode, "EntityFramework", "b77a5c561934e089", "neutral", Path.Combine(path, "EntityFramework.dll"));
            BindingRedirectAssembly(ns, bindingNode, "Newtonsoft.Json", "30ad4fe6b2a6aeed", "neutral", Path.Combine(path, "Newtonsoft.Json.dll"));
            BindingRedirectAssembly(ns, bindingNode, "System.Runtime", "b03f5f7f11d50a3a", "neutral", Path.Combine(path, "System.Runtime.dll"));
            BindingRedirectAssembly(ns, bindingNode, "System.Threading.Tasks", "b03f5f7f11d50a3a", "neutral", Path.Combine(path, "System.Threading.Tasks.dll"));
            BindingRedirectAssembly(ns, bindingNode, "System.Web.Mvc", "31bf3856ad364e35", "neutral", Path.Combine(path, "System.Web.Mvc.dll"));
            BindingRedirectAssembly(ns, bindingNode, "System.Web.Http", "31bf3856ad364e35", "neutral", Path.Combine(path, "System.Web.Http.dll"));
            BindingRedirectAssembly(ns, bindingNode, "Microsoft.WindowsAzure.Storage", "31BF3856AD364E35", "neutral", Path.Combine(path, "Microsoft.WindowsAzure.Storage.dll"));
            BindingRedirectAssembly(ns, bindingNode, "Microsoft.Data.Edm", "31bf3856ad364e35", "neutral", Path.Combine(path, "Microsoft.Data.Edm.dll"));
            BindingRedirectAssembly(ns, bindingNode, "Microsoft.Data.Services.Client", "31bf3856ad364e35", "neutral", Path.Combine(path, "Microsoft.Data.Services.Client.dll"));
            BindingRedirectAssembly(ns, bindingNode, "Microsoft.Data.OData", "31bf3856ad364e35", "neutral", Path.Combine(path, "Microsoft.Data.OData.dll"));
            BindingRedirectAssembly(ns, bindingNode, "AjaxMin", "21ef50ce11b5d80f", "neutral", Path.Combine(path, "AjaxMin.dll"));
            BindingRedirectAssembly(ns, bindingNode, "System.Net.Http.Primitives", "b03f5f7f11d50a3a", "neutral", Path.Combine(path, "System.Net.Http.Primitives.dll"));
            BindingRedirectAssembly(ns, bindingNode, "System.Net.Http.Formatting", "31bf3856ad364e35", "neutral", Path.Combine(path, "System.Net.Http.Formatting.dll"));
            BindingRedirectAssembly(ns, bindingNode, "Microsoft.Owin", "31bf3856ad364e35", "neutral", Path.Combine(path, "Microsoft.Owin.dll"));
            BindingRedirectAssembly(ns, bindingNode, "Microsoft.Owin.Security", "31bf3856ad364e35", "neutral", Path.Combine(path, "Microsoft.Owin.Security.dll"));
            BindingRedirectAssembly(ns, bindingNode, "Microsoft.Owin.Security.Cookies", "31bf3856ad364e35", "neutral", Path.Combine(path, "Microsoft.Owin.Security.Cookies.dll"));
            BindingRedirectAssembly(ns, bindingNode, "Microsoft.Owin.Security.OAuth", "31bf3856ad364e35", "neutral", Path.Combine(path, "Microsoft.Owin.Security.OAuth.dll"));
            BindingRedirectAssembly(ns, bindingNode, "System.IdentityModel.Tokens.Jwt", "31bf3856ad364e35", "neutral", Path.Combine(path, "System.IdentityModel.Tokens.Jwt.dll"));
            BindingRedirectAssembly(ns, bindingNode, "Microsoft.IdentityModel.Protocol.Extensions", "31bf3856ad364e35", "neutral", Path.Combine(path, "Microsoft.IdentityModel.Protocol.Extensions.dll"));
        }

        private static void BindingRedirectAssembly(XmlNamespaceManager ns, XmlNode bindingNode, string name, string token, string culture, string filename)
        {
            XmlNode identityNode = null;
            XmlNode dependentNode = null;
            XmlNode bindingRedirectNode = null;
            // A missing DLL leaves the binding section unchanged, including any existing redirect
            // for that name.
            if (File.Exists(filename))
            {
                // The name is put straight into the XPath, so a name containing a quote would
                // break the query; the names passed in here contain none.
                identityNode = bindingNode.SelectSingleNode("asm:dependentAssembly/asm:assemblyIdentity[@name='" + name + "']", ns);
                if (identityNode == null)
                {
                    // A new entry is built as dependentAssembly holding assemblyIdentity and
                    // bindingRedirect, all in the binding namespace.
                    dependentNode = bindingNode.OwnerDocument.CreateElement("dependentAssembly", "urn:schemas-microsoft-com:asm.v1");
                    bindingNode.AppendChild(dependentNode);
                    identityNode = bindingNode.OwnerDocument.CreateElement("assemblyIdentity", "urn:schemas-microsoft-com:asm.v1");
                    dependentNode.AppendChild(identityNode);
                    // The identity attributes are created without a namespace, which is how the
                    // binding format expects them.
                    identityNode.Attributes.Append(bindingNode.OwnerDocument.CreateAttribute("name"));
                    identityNode.Attributes["name"].Value = name;
                    // publicKeyToken and culture are written only when given, so an unsigned
                    // assembly can be passed an empty token to leave it out.
                    if (!String.IsNullOrEmpty(token))
                    {
                        identityNode.Attributes.Append(bindingNode.OwnerDocument.CreateAttribute("publicKeyToken"));
                        identityNode.Attributes["publicKeyToken"].Value = token;
                    }
                    if (!String.IsNullOrEmpty(culture))
                    {
                        identityNode.Attributes.Append(bindingNode.OwnerDocument.CreateAttribute("culture"));
                        identityNode.Attributes["culture"].Value = culture;
                    }
                    bindingRedirectNode = bindingNode.OwnerDocument.CreateElement("bindingRedirect", "urn:schemas-microsoft-com:asm.v1");
                    dependentNode.AppendChild(bindingRedirectNode);
                    // oldVersion and newVersion are created empty here and filled in from the DLL
                    // below.
                    bindingRedirectNode.Attributes.Append(bindingNode.OwnerDocument.CreateAttribute("oldVersion"));
                    bindingRedirectNode.Attributes.Append(bindingNode.OwnerDocument.CreateAttribute("newVersion"));
                }
                else
                {
                    // For an existing entry the parent dependentAssembly is reused, and a
                    // bindingRedirect is added only when it has none.
                    dependentNode = identityNode.ParentNode;
                    bindingRedirectNode = dependentNode.SelectSingleNode("asm:bindingRedirect", ns);
                    if (bindingRedirectNode == null)
                        bindingRedirectNode = dependentNode.AppendChild(bindingNode.OwnerDocument.CreateElement("bindingRedirect", "urn:schemas-microsoft-com:asm.v1"));
                }

                try
                {
                    string version = AssemblyName.GetAssemblyName(filename).Version.ToString();
                    ((XmlElement)bindingRedirectNode).SetAttribute("oldVersion", "0.0.0.0-" + version);
                    ((XmlElement)bindingRedirectNode).SetAttribute("newVersion", version);
                }
                catch
                {
                    //Not a .NET assembly
                }
            }
        }

        #region Helpers

        /// <summary>
        /// Builds the built-in datasource extension list used when the JSON has no Extensions
        /// array, and stores it in configRoot before returning it.
        /// </summary>
        private static JArray CreateDefaultExtensions(JObject configRoot)
        {
            var extensionsArray = new JArray(
                "Cybevex.Extension.DatasourceBuiltin.OleDbDatasource, Cybevex.Extension.DatasourceBuiltin",
                "Cybevex.Extension.DatasourceBuiltin.SqlServerDatasource, Cybevex.Extension.DatasourceBuiltin",
                "Cybevex.Extension.DatasourceBuiltin.CsvDatasource, Cybevex.Extension.DatasourceBuiltin",
                "Cybevex.Extension.DatasourceBuiltin.OdbcDatasource, Cybevex.Extension.DatasourceBuiltin",
                "Cybevex.Extension.DatasourceBuiltin.RSSDatasource, Cybevex.Extension.DatasourceBuiltin",
                "Cybevex.Extension.DatasourceBuiltin.WebserviceDatasource, Cybevex.Extension.DatasourceBuiltin",
                "Cybevex.Extension.DatasourceBuiltin.XmlDatasource, Cybevex.Extension.DatasourceBuiltin",
                "Cybevex.Extension.DatasourceBuiltin.InfinitiDatasource, Cybevex.Extension.DatasourceBuiltin",
                "Cybevex.Extension.DatasourceBuiltin.JsonDatasource, Cybevex.Extension.DatasourceBuiltin",
                "Cybevex.Extension.DatasourceBuiltin.RestDatasource, Cybevex.Extension.DatasourceBuiltin"
            );

            // Stored before returning so that items later added to the returned array also appear
            // in configRoot, since both refer to the same JArray.
            configRoot["Extensions"] = extensionsArray;

            return extensionsArray;
        }

        /// <summary>
        /// Builds the default style set: twelve entries keyed by display name, each with an
        /// appliesto list and a CSS class string. Alert-type styles apply to both questions and
        /// layouts, labels only to questions.
        /// </summary>
        public static JObject CreateDefaultStyles()
        {
            var stylesObj = new JObject();

            // Each style is a small object whose appliesto value is a comma-separated list of the
            // element kinds it can be used on.
            var wellObj = new JObject();
            wellObj["appliesto"] = "question,layout";
            wellObj["class"] = "well";
            stylesObj["Well"] = wellObj;

            var jumbotronObj = new JObject();
            jumbotronObj["appliesto"] = "question,layout";
            jumbotronObj["class"] = "jumbotron";
            stylesObj["Jumbotron"] = jumbotronObj;

            var successObj = new JObject();
            successObj["appliesto"] = "question,layout";
            successObj["class"] = "alert alert-success";
            stylesObj["Alert (success)"] = successObj;

            var infoObj = new JObject();
            infoObj["appliesto"] = "question,layout";
            infoObj["class"] = "alert alert-info";
            stylesObj["Alert (info)"] = infoObj;

            var warningObj = new JObject();
            warningObj["appliesto"] = "question,layout";
            warningObj["class"] = "alert alert-warning";
            stylesObj["Alert (warning)"] = warningObj;

            var errorObj = new JObject();
            errorObj["appliesto"] = "question,layout";
            errorObj["class"] = "alert alert-danger";
            stylesObj["Alert (error)"] = errorObj;

            // The label styles pair a common labelIx class with a variant class, so "Label
            // (primary)" gets "labelIx label-primary".
            var defaultLabelObj = new JObject();
            defaultLabelObj["appliesto"] = "question";
            defaultLabelObj["class"] = "labelIx label-default";
            stylesObj["Label (default)"] = defaultLabelObj;

            var primaryLabelObj = new JObject();
            primaryLabelObj["appliesto"] = "question";
            primaryLabelObj["class"] = "labelIx label-primary";
            stylesObj["Label (primary)"] = primaryLabelObj;

            var successLabelObj = new JObject();
            successLabelObj["appliesto"] = "question";
            successLabelObj["class"] = "labelIx label-success";
            stylesObj["Label (success)"] = successLabelObj;

            var infoLabelObj = new JObject();
            infoLabelObj["appliesto"] = "question";
            infoLabelObj["class"] = "labelIx label-info";
            stylesObj["Label (info)"] = infoLabelObj;

            var warningLabelObj = new JObject();
            warningLabelObj["appliesto"] = "question";
            warningLabelObj["class"] = "labelIx label-warning";
            stylesObj["Label (warning)"] = warningLabelObj;

            var dangerLabelObj = new JObject();
            dangerLabelObj["appliesto"] = "question";
            dangerLabelObj["class"] = "labelIx label-danger";
            stylesObj["Label (error)"] = dangerLabelObj;

            // A new object is built on every call, so callers can change the result without
            // affecting later calls.
            return stylesObj;
        }

        /// <summary>
        /// Maps a legacy action type to its built-in replacement, or returns null when there is
        /// none. Spaces are removed and the text is lower-cased first, so
        /// "Cybevex.Action.EmailAction, Cybevex.Action" matches
        /// "cybevex.action.emailaction,cybevex.action".
        /// </summary>
        private static string MapKnownActionTypes(string oldActionType)
        {
            oldActionType = oldActionType.Replace(" ", "").ToLowerInvariant();

            switch (oldActionType)
            {
                case "cybevex.action.emailaction,cybevex.action":
                    return "Cybevex.Extension.ActionBuiltin.EmailAction, Cybevex.Extension.ActionBuiltin";
                case "cybevex.action.sqlserveraction,cybevex.action":
                    return "Cybevex.Extension.ActionBuiltin.SQLServerAction, Cybevex.Extension.ActionBuiltin";
                case "cybevex.action.oracleaction,cybevex.action":
                    return "Cybevex.Extension.ActionBuiltin.OracleAction, Cybevex.Extension.ActionBuiltin";
                case "cybevex.action.downloadpagemessageaction,cybevex.action":
                    return "Cybevex.Extension.ActionBuiltin.DownloadPageMessageAction, Cybevex.Extension.ActionBuiltin";
                case "cybevex.action.printaction,cybevex.action":
                    return "Cybevex.Extension.ActionBuiltin.PrintAction, Cybevex.Extension.ActionBuiltin";
                case "cybevex.action.redirectaction,cybevex.action":
                    return "Cybevex.Extension.ActionBuiltin.RedirectAction, Cybevex.Extension.ActionBuiltin";
                case "cybevex.action.fileaction,cybevex.action":
                    return "Cybevex.Extension.ActionBuiltin.FileAction, Cybevex.Extension.ActionBuiltin";
                case "cybevex.action.useraction,cybevex.action":
                    return "Cybevex.Extension.ActionBuiltin.UserAction, Cybevex.Extension.ActionBuiltin";
                case "cybevex.action.webhookaction,cybevex.action":
                    return "Cybevex.Extension.ActionBuiltin.WebhookAction, Cybevex.Extension.ActionBuiltin";
                case "cybevex.action.restaction,cybevex.action":
                    return "Cybevex.Extension.ActionBuiltin.RESTAction, Cybevex.Extension.ActionBuiltin";
                case "cybevex.action.pushnotificationaction,cybevex.action":
                    return "Cybevex.Extension.ActionBuiltin.PushNotificationAction, Cybevex.Extension.ActionBuiltin";
                case "sharepointaction,cybevex.connector.sharepoint":
                    return "Cybevex.Connector.SharePoint.SharePointAction, Cybevex.Connector.SharePoint";
                // Types not listed return null, which UpgradeExtensions treats as a cue to wrap
                // the old type in the legacy action adapter.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Maps a legacy escalation type to its built-in replacement, or returns null when there is
        /// none, which UpgradeExtensions turns into a legacy escalation wrapper.
        /// </summary>
        private static string MapKnownEscalationTypes(string oldEscalationType)
        {
            // Normalised the same way as action types: spaces are removed and the text is
            // lower-cased, so "Cybevex.Escalation.EmailEscalation, Cybevex.Escalation" matches the
            // first case.
            oldEscalationType = oldEscalationType.Replace(" ", "").ToLowerInvariant();

            switch (oldEscalationType)
            {
                // Case labels must stay lower-case with no spaces, because they are compared with
                // the normalised text.
                case "cybevex.escalation.emailescalation,cybevex.escalation":
                    return "Cybevex.Extension.EscalationBuiltin.EmailEscalation, Cybevex.Extension.EscalationBuiltin";
                case "cybevex.escalation.reassignmentescalation,cybevex.escalation":
                    return "Cybevex.Extension.EscalationBuiltin.ReassignmentEscalation, Cybevex.Extension.EscalationBuiltin";
                case "cybevex.escalation.pushnotificationescalation,cybevex.escalation":
                    return "Cybevex.Extension.EscalationBuiltin.PushNotificationEscalation, Cybevex.Extension.EscalationBuiltin";
                // Null means no built-in replacement exists for this type.
                default:
                    return null;
            }
        }

        #endregion
    }
}
