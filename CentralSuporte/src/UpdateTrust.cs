using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CentralSuporte
{
    /// <summary>
    /// Checks the publisher's RSA signature (SHA-256, PKCS#1 v1.5, base64) over an update's
    /// version, hash and size. Only the public key is held here.
    /// </summary>
    internal static class UpdateTrust
    {
        private const string PublicKey =
            "<RSAKeyValue><Modulus>6371UDTvEqxrzTDDj1Z1K5Yfp73y3V/gRiV9cw/bD98L3XWSu46R2iz1LFuBglzD0BKDuRh6ZKRaoJYBeT4Kog7jhJtkXeEPC1cShIZdIvitMaO3OMjsZQ+ZXfgWp7cM6MiHjBG8wZz4WHG4MginkeouN2iRV+20Q9qsDu7/ITkTjAFv/4wPGzlzSBWK9T3r+vDEXISDz+feIb+0wkOiWAMEPviT3LEgjPBEKxb4MhTWCLms+3B/JILZrUd2EHz1gSFYBDdMuLnfSh85/h5BfnRlO+pbBrW9jh0EsBzCGwWBaqoVs1Ps8+1aePFG9283qmxOKyAIH2syoTtIsJH9Jw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// The signed text is "version|sha256|size", with the hash in lowercase and the size in
        /// invariant digits. Any missing, malformed or non-matching signature gives false.
        /// </summary>
        public static bool Verify(
            string version,
            string expectedSha256,
            long expectedSize,
            string signature)
        {
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(
                    version + "|" +
                    expectedSha256.ToLowerInvariant() + "|" +
                    expectedSize.ToString(CultureInfo.InvariantCulture)
                );
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKey);
                    return rsa.VerifyData(
                        data,
                        Convert.FromBase64String(signature),
                        HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1
                    );
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
