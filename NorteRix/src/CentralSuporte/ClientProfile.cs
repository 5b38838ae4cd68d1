/*
 * Builds the branding and device identity the support client runs with. ClientProfile starts from
 * built-in defaults and then overlays the cliente.json found beside the executable.
 * ApplyRemoteBrand can overlay it again, and GetText and ParseColor turn loose dictionary values
 * into strings and colours with a fallback. DeviceCredential keeps a 64-character lowercase hex
 * token in device.dat, protected with DPAPI for the current Windows user. DesktopIdentity hashes
 * the machine id together with the Windows user SID, so different users on one machine get
 * different ids.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;

namespace CentralSuporte
{
    sealed class ClientProfile
    {
        public string Slug { get; private set; }
        public string Name { get; private set; }
        public string SupportText { get; private set; }
        public string LogoPath { get; private set; }
        public string DeviceKey { get; private set; }
        public string ClientToken { get; private set; }
        /// <summary>
        /// True when either the token from device.dat or the key from the JSON is non-blank;
        /// whitespace-only values count as absent.
        /// </summary>
        public bool HasDeviceCredential
        {
            get { return !string.IsNullOrWhiteSpace(ClientToken) || !string.IsNullOrWhiteSpace(DeviceKey); }
        }
        public Color PrimaryColor { get; private set; }
        public Color AccentColor { get; private set; }

        /// <summary>
        /// Strings start empty rather than null, so a missing or unreadable config still yields a
        /// profile that callers can test with IsNullOrWhiteSpace.
        /// </summary>
        private ClientProfile()
        {
            Slug = "generic";
            Name = "Central de Suporte";
            SupportText = "Atendimento de tecnologia";
            PrimaryColor = Color.FromArgb(23, 50, 77);
            AccentColor = Color.FromArgb(47, 103, 232);
            LogoPath = string.Empty;
            DeviceKey = string.Empty;
            ClientToken = string.Empty;
        }

        /// <summary>
        /// Fields are assigned one at a time, so if a later step throws, the values set before it
        /// stay and the rest keep their defaults. A file whose whole text is the JSON null
        /// deserializes to null, which GetText turns into the fallbacks.
        /// </summary>
        public static ClientProfile Load()
        {
            var profile = new ClientProfile();
            var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cliente.json");
            if (!File.Exists(configPath))
            {
                return profile;
            }
            try
            {
                var text = File.ReadAllText(configPath);
                var serializer = new JavaScriptSerializer();
                var data = serializer.Deserialize<Dictionary<string, object>>(text);
                profile.Slug = GetText(data, "slug", profile.Slug);
                profile.Name = GetText(data, "nome", profile.Name);
                profile.SupportText = GetText(data, "texto_suporte", profile.SupportText);
                profile.DeviceKey = GetText(data, "chave_dispositivo", profile.DeviceKey);
                // The token comes from device.dat, not from JSON. If it fails to unprotect or
                // validate, the token stays empty and the colours and logo below still apply.
                try
                {
                    profile.ClientToken = DeviceCredential.Load(AppDomain.CurrentDomain.BaseDirectory);
                }
                catch
                {
                }
                profile.PrimaryColor = ParseColor(GetText(data, "cor_primaria", string.Empty), profile.PrimaryColor);
                profile.AccentColor = ParseColor(GetText(data, "cor_destaque", string.Empty), profile.AccentColor);
                var logoName = GetText(data, "logo", string.Empty);
                // The logo is kept only when the named file exists under the base directory;
                // otherwise LogoPath stays empty.
                if (!string.IsNullOrWhiteSpace(logoName))
                {
                    var logoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, logoName);
                    if (File.Exists(logoPath))
                    {
                        profile.LogoPath = logoPath;
                    }
                }
            }
            catch
            {
                // Valores locais seguros devem continuar disponíveis mesmo se houver erro no arquivo .json.
            }
            return profile;
        }

        /// <summary>
        /// Server branding can change only the name, the support text and the colours; slug, logo
        /// and credentials stay as Load set them, and missing keys keep the current values.
        /// </summary>
        public void ApplyRemoteBrand(Dictionary<string, object> brand)
        {
            if (brand == null)
            {
                return;
            }
            Name = GetText(brand, "nome", Name);
            SupportText = GetText(brand, "texto_suporte", SupportText);
            PrimaryColor = ParseColor(GetText(brand, "cor_primaria", string.Empty), PrimaryColor);
            AccentColor = ParseColor(GetText(brand, "cor_destaque", string.Empty), AccentColor);
        }

        /// <summary>
        /// Accepts what ColorTranslator.FromHtml accepts, such as "#336699"; blank input, or a
        /// value FromHtml rejects by throwing, returns fallback.
        /// </summary>
        public static Color ParseColor(string value, Color fallback)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return ColorTranslator.FromHtml(value);
                }
            }
            catch
            {
            }
            return fallback;
        }

        /// <summary>
        /// Non-string values are converted to text, so a JSON number 5 becomes "5". A missing key
        /// or a null value returns fallback, while an empty string is returned unchanged.
        /// </summary>
        public static string GetText(Dictionary<string, object> data, string key, string fallback)
        {
            object value;
            if (data == null || !data.TryGetValue(key, out value) || value == null)
            {
                return fallback;
            }
            return Convert.ToString(value);
        }
    }

    static class DeviceCredential
    {
        /// <summary>
        /// Only a missing file leads to a new token. A file that fails to unprotect or validate
        /// throws from Load, so an existing credential is not silently replaced.
        /// </summary>
        internal static string LoadOrCreate(string directory)
        {
            string existing = Load(directory);
            if (!string.IsNullOrEmpty(existing))
            {
                return existing;
            }
            string created = Generate();
            Save(directory, created);
            return created;
        }

        internal static string Generate()
        {
            var bytes = new byte[32];
            using (var random = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            // 32 random bytes become 64 lowercase hex characters, the exact shape Validate
            // requires.
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }

        internal static string Load(string directory)
        {
            string path = Path.Combine(directory, "device.dat");
            if (!File.Exists(path))
            {
                return string.Empty;
            }
            // With CurrentUser scope, a file written by another Windows user cannot be unprotected
            // and throws here.
            string token = System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(path), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            Validate(token);
            return token;
        }

        internal static void Save(string directory, string token)
        {
            Validate(token);
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "device.dat");
            string temp = path + ".tmp";
            byte[] protectedBytes = System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(token), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            // The token is written to a side file first and then swapped in, so a write that fails
            // leaves the previous device.dat in place.
            File.WriteAllBytes(temp, protectedBytes);
            if (File.Exists(path))
            {
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }
        }

        internal static void Validate(string token)
        {
            // \A and \z anchor the whole string, so a trailing newline or uppercase hex fails.
            if (token == null || !System.Text.RegularExpressions.Regex.IsMatch(token, "\\A[a-f0-9]{64}\\z"))
            {
                throw new InvalidDataException("Credencial da instalação inválida.");
            }
        }
    }

    static class DesktopIdentity
    {
        internal static string InstallationId()
        {
            using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
            {
                if (identity.User == null)
                {
                    throw new InvalidOperationException("Usuário Windows não identificado.");
                }
                return Build(MachineInfo.BuildInstallationId(), identity.User.Value);
            }
        }

        /// <summary>
        /// The fixed prefix, machine id and SID are joined with '|' and hashed into 64 lowercase
        /// hex characters; blank input throws instead of producing a hash.
        /// </summary>
        internal static string Build(string machineId, string userSid)
        {
            if (string.IsNullOrWhiteSpace(machineId) || string.IsNullOrWhiteSpace(userSid))
            {
                throw new InvalidOperationException("Instalação Windows não identificada.");
            }
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("SYSATRO-DESKTOP-V1|" + machineId + "|" + userSid)))
                    .Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
