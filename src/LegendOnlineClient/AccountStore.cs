using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace LegendOnlineClient
{
    // Conta salva. A senha fica protegida para o usuário atual do Windows (DPAPI); só essa forma vai para o disco.
    public class AccountProfile
    {
        public string Name { get; set; }
        public string Username { get; set; }
        public string ServerId { get; set; }
        public string ProtectedPassword { get; set; }

        // Lança FormatException ou CryptographicException quando a forma protegida está danificada.
        [JsonIgnore]
        public string Password
        {
            get => Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ProtectedPassword), null, DataProtectionScope.CurrentUser));
            set => ProtectedPassword = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
        }
    }

    public static class AccountStore
    {
        private static readonly string FilePath = Path.Combine(AppPaths.UserDataDir, "accounts.json");

        public static List<AccountProfile> Load()
        {
            if (!File.Exists(FilePath))
            {
                return new List<AccountProfile>();
            }
            return JsonConvert.DeserializeObject<List<AccountProfile>>(File.ReadAllText(FilePath)) ?? new List<AccountProfile>();
        }

        public static void Save(List<AccountProfile> profiles)
        {
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(profiles, Formatting.Indented));
        }
    }
}
