/*
 * Keeps the Flash quality and window mode as indented JSON in settings.json; Load gives fresh
 * all-null settings when the file is absent or holds a JSON null.
 */
using System.IO;
using Newtonsoft.Json;

namespace LegendOnlineClient
{
    // Preferências de renderização do Flash; null deixa o valor da própria página.
    public class AppSettings
    {
        private static readonly string FilePath = Path.Combine(AppPaths.UserDataDir, "settings.json");

        public string Quality { get; set; }
        public string WMode { get; set; }

        public static AppSettings Load()
        {
            if (!File.Exists(FilePath))
            {
                return new AppSettings();
            }
            return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }

        public void Save()
        {
            // WriteAllText throws if the data folder does not exist yet.
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
