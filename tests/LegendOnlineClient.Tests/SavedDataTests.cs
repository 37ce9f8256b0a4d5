/*
 * Checks that the client's saved data comes back intact. An account profile's password must not
 * appear as plain text in accounts.json, yet it must load back unchanged. A corrupted protected
 * password must fail with an exception type that callers catch, and rendering settings must
 * persist. The tests share on-disk user data, so they reset it afterwards by saving an empty list
 * or default settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace LegendOnlineClient.Tests
{
    public class SavedDataTests
    {
        [Fact]
        public void ProfilePasswordIsKeptProtectedAndComesBack()
        {
            AccountStore.Save(new List<AccountProfile> { new AccountProfile { Name = "Principal", Username = "ana", ServerId = "12", Password = "s3nh4-secreta" } });
            try
            {
                Assert.DoesNotContain("s3nh4-secreta", File.ReadAllText(Path.Combine(AppPaths.UserDataDir, "accounts.json")));
                AccountProfile loaded = Assert.Single(AccountStore.Load());
                Assert.Equal(("Principal", "ana", "12", "s3nh4-secreta"), (loaded.Name, loaded.Username, loaded.ServerId, loaded.Password));
            }
            finally
            {
                // Saving an empty list overwrites the shared accounts file, so other tests and
                // later runs start with no profiles.
                AccountStore.Save(new List<AccountProfile>());
            }
        }

        [Fact]
        public void DamagedPasswordThrowsWhatCallersCatch()
        {
            var profile = new AccountProfile { Password = "s3nh4" };
            string valid = profile.ProtectedPassword;
            // The second value swaps the last eight characters for a base64-shaped tail of the
            // same length, so it still parses while the protected bytes change.
            foreach (string damaged in new[] { "não é base64", valid.Substring(0, valid.Length - 8) + "AAAAAAA=" })
            {
                profile.ProtectedPassword = damaged;
                Exception ex = Record.Exception(() => profile.Password);
                // The message shows the exception's type name, or "no exception" when the getter
                // returned a value instead of throwing.
                Assert.True(ex is CryptographicException || ex is FormatException, ex?.GetType().Name ?? "no exception");
            }
        }

        [Fact]
        public void RenderingSettingsSurviveSaveAndLoad()
        {
            new AppSettings { Quality = "low", WMode = "gpu" }.Save();
            AppSettings loaded = AppSettings.Load();
            Assert.Equal(("low", "gpu"), (loaded.Quality, loaded.WMode));
            // Saving default settings resets the shared settings file for other tests.
            new AppSettings().Save();
        }
    }
}
