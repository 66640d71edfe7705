/*
 * Dispatches a ten-argument command line: "service" goes to AppConfig, any other first argument to
 * WebConfig.UpdateWebConfig.
 */
namespace QuadaNix
{
    internal static class MainModule
    {
        /// <summary>
        /// Both branches read index 9, so fewer than ten arguments throws IndexOutOfRangeException
        /// before any file is touched.
        /// </summary>
        const int AppType = 0;
        const int DbServer = 1;
        const int DbName = 2;
        const int DboUserName = 3;
        const int DboPassword = 4;
        const int DboWinAuth = 5;
        const int DbAuth = 6;
        const int StandardUserName = 7;
        const int StandardPassword = 8;
        const int StandardWinAuth = 9;

        public static void Main(string[] args)
        {
            if (args[AppType] == "service")
            {
                // The database-owner credentials at positions 3 to 5 are not passed here.
                AppConfig.UpdateAppConfig(args[AppType], args[DbServer], args[DbName], args[StandardUserName],
                    args[StandardPassword], args[StandardWinAuth], args[DbAuth]);
            }
            else
            {
                WebConfig.UpdateWebConfig(args[AppType], args[DbServer], args[DbName], args[DboUserName],
                    args[DboPassword], args[DboWinAuth], args[DbAuth], args[StandardUserName], args[StandardPassword],
                    args[StandardWinAuth]);
            }
        }
    }
}
