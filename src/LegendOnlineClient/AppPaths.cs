using System;
using System.IO;

namespace LegendOnlineClient
{
    // Pasta de dados do usuário: contas, configurações, cache do navegador, certificado do proxy.
    internal static class AppPaths
    {
        /// <summary>
        /// Resolved on first use of AppPaths, so every path built from it can assume the folder
        /// exists.
        /// </summary>
        public static readonly string UserDataDir = CreateUserDataDir();

        private static string CreateUserDataDir()
        {
            // The Create option makes the roaming application data folder itself if it is missing.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "LegendOnlineClient");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
