// Replacement for the maker's GalleniaUtilsNET library, which can't be had here: only the
// members that SelfUpdater calls. The two Vector folders come from settings in the environment
// instead of the product's own installation.
using System;
using System.IO;
using System.Reflection;

namespace GalleniaUtilsNET
{
    public static class GalleniaUtils
    {
        /// <summary>
        /// The folder that holds the running program.
        /// </summary>
        public static string GetRunningFolder()
        {
            return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        }

        /// <summary>
        /// Where the Vector product keeps its updates: the VECTOR_UPDATES_FOLDER setting, or null.
        /// </summary>
        public static string GetVectorUpdatesFolder()
        {
            return Environment.GetEnvironmentVariable("VECTOR_UPDATES_FOLDER");
        }

        /// <summary>
        /// Where the Asset Management Client (luclient.ini) is installed: the
        /// VECTOR_ASSET_MANAGEMENT_CLIENT_FOLDER setting, or null.
        /// </summary>
        public static string GetVectorAssetManagementClientFolder()
        {
            return Environment.GetEnvironmentVariable("VECTOR_ASSET_MANAGEMENT_CLIENT_FOLDER");
        }

        public static string DoubleQuoteString(string s)
        {
            return "\"" + s + "\"";
        }
    }
}
