/*
 * Writes appsettings.json in the directory above the running assembly, replacing any file already
 * there. A JSON object is built in memory with an AppSettings object, an Extensions array of
 * assembly-qualified type names chosen by product, and fixed Authentication settings. It is then
 * serialized with indentation in one write. A product of "director" gets the ten datasource types
 * plus default Styles; any other value gets those types followed by action and escalation types
 * and a FeatureAsmx flag.
 */
using System.IO;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;

namespace QuadaNix
{
    internal class AppSettings
    {
        /// <summary>
        /// No merge with an existing file takes place: every call rebuilds the whole object, so
        /// hand-added settings in appsettings.json are lost.
        /// </summary>
        public static void CreateAppSettings(string product)
        {
            string settingsjsonfile = Path.Combine(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), ".."), "appsettings.json");
            // For director this object is never filled, giving "AppSettings": {} in the output.
            JObject objConfig = new JObject();
            JObject objAppSettings = new JObject();
            objConfig["AppSettings"] = objAppSettings;

            JArray objExtensions;
            // Exact, case-sensitive match; any other value, including null, takes the longer list.
            if (product == "director")
            {
                // Each entry uses the "Namespace.Type, Assembly" form without version. The ten
                // datasource entries are repeated verbatim in the else branch, so a change to one
                // list does not reach the other.
                objExtensions = new JArray
                {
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
                };


                // Styles is added only for director, with content coming entirely from
                // UpgradeHelper.CreateDefaultStyles.
                objConfig["Styles"] = UpgradeHelper.CreateDefaultStyles();
            }
            else
            {
                // The ten datasource types are followed by sixteen action types and four
                // escalation types, thirty entries in array order.
                objExtensions = new JArray
                {
                    "Cybevex.Extension.DatasourceBuiltin.OleDbDatasource, Cybevex.Extension.DatasourceBuiltin",
                    "Cybevex.Extension.DatasourceBuiltin.SqlServerDatasource, Cybevex.Extension.DatasourceBuiltin",
                    "Cybevex.Extension.DatasourceBuiltin.CsvDatasource, Cybevex.Extension.DatasourceBuiltin",
                    "Cybevex.Extension.DatasourceBuiltin.OdbcDatasource, Cybevex.Extension.DatasourceBuiltin",
                    "Cybevex.Extension.DatasourceBuiltin.RSSDatasource, Cybevex.Extension.DatasourceBuiltin",
                    "Cybevex.Extension.DatasourceBuiltin.WebserviceDatasource, Cybevex.Extension.DatasourceBuiltin",
                    "Cybevex.Extension.DatasourceBuiltin.XmlDatasource, Cybevex.Extension.DatasourceBuiltin",
                    "Cybevex.Extension.DatasourceBuiltin.InfinitiDatasource, Cybevex.Extension.DatasourceBuiltin",
                    "Cybevex.Extension.DatasourceBuiltin.JsonDatasource, Cybevex.Extension.DatasourceBuiltin",
                    "Cybevex.Extension.DatasourceBuiltin.RestDatasource, Cybevex.Extension.DatasourceBuiltin",
                    "Cybevex.Extension.ActionBuiltin.FileAction, Cybevex.Extension.ActionBuiltin",
                    "Cybevex.Extension.ActionBuiltin.SQLServerAction, Cybevex.Extension.ActionBuiltin",
                    "Cybevex.Extension.ActionBuiltin.DownloadPageMessageAction, Cybevex.Extension.ActionBuiltin",
                    "Cybevex.Extension.ActionBuiltin.RedirectAction, Cybevex.Extension.ActionBuiltin",
                    "Cybevex.Extension.ActionBuiltin.EmailAction, Cybevex.Extension.ActionBuiltin",
                    "Cybevex.Extension.ActionBuiltin.PrintAction, Cybevex.Extension.ActionBuiltin",
                    "Cybevex.Extension.ActionBuiltin.UserAction, Cybevex.Extension.ActionBuiltin",
                    "Cybevex.Extension.ActionBuiltin.WebhookAction, Cybevex.Extension.ActionBuiltin",
                    "Cybevex.Extension.ActionBuiltin.RESTAction, Cybevex.Extension.ActionBuiltin",
                    "Cybevex.Extension.ActionBuiltin.OracleAction, Cybevex.Extension.ActionBuiltin",
                    "Cybevex.Extension.ActionBuiltin.PushNotificationAction, Cybevex.Extension.ActionBuiltin",
                    "Cybevex.Extension.ActionBuiltin.SQLProjectResultsAction, Cybevex.Extension.ActionBuiltin",
                    "Cybevex.Extension.ActionBuiltin.LogMessageAction, Cybevex.Extension.ActionBuiltin",
                    "Cybevex.Extension.ActionBuiltin.SummaryAction, Cybevex.Extension.ActionBuiltin",
                    "Cybevex.Extension.ActionBuiltin.PDFStitchAction, Cybevex.Extension.ActionBuiltin",
                    "Cybevex.Extension.ActionBuiltin.ProjectPropertyAction, Cybevex.Extension.ActionBuiltin",
                    "Cybevex.Extension.EscalationBuiltin.EmailEscalation, Cybevex.Extension.EscalationBuiltin",
                    "Cybevex.Extension.EscalationBuiltin.ReassignmentEscalation, Cybevex.Extension.EscalationBuiltin",
                    "Cybevex.Extension.EscalationBuiltin.PushNotificationEscalation, Cybevex.Extension.EscalationBuiltin",
                    "Cybevex.Extension.EscalationBuiltin.TerminateWorkflowEscalation, Cybevex.Extension.EscalationBuiltin"
                };

                // Stored as the string "False", not a JSON boolean.
                objAppSettings["FeatureAsmx"] = "False";
            }

            // Keys appear in assignment order: AppSettings, then Styles for director, then
            // Extensions and Authentication.
            objConfig["Extensions"] = objExtensions;

            JObject objAuthentication = new JObject();
            JObject settings = new JObject
            {
                ["CookiePrefix"] = "infiniti",
                ["Timeout"] = "30"
            };
            objAuthentication["Settings"] = settings;
            objConfig["Authentication"] = objAuthentication;

            // Encoding.UTF8 writes a byte order mark first, and the call replaces any existing
            // file.
            File.WriteAllText(settingsjsonfile, objConfig.ToString(), Encoding.UTF8);
        }
    }
}
