/*
 * Signs a "version|hash|size" string with the private half of UpdateTrust's key pair and checks
 * that Verify accepts only the exact signed triple. The assembly attribute turns off parallel runs
 * for every test class in this assembly. That keeps the rewrites of shared output-folder files,
 * the single UI thread and company 90's installation from overlapping.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using CentralSuporte;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CentralSuporte.Tests
{
    public class UpdateTrustTests
    {
        // The private half of UpdateTrust's key: only the tests hold it, to sign as the publisher does.
        private const string PrivateKey = "<RSAKeyValue><Modulus>6371UDTvEqxrzTDDj1Z1K5Yfp73y3V/gRiV9cw/bD98L3XWSu46R2iz1LFuBglzD0BKDuRh6ZKRaoJYBeT4Kog7jhJtkXeEPC1cShIZdIvitMaO3OMjsZQ+ZXfgWp7cM6MiHjBG8wZz4WHG4MginkeouN2iRV+20Q9qsDu7/ITkTjAFv/4wPGzlzSBWK9T3r+vDEXISDz+feIb+0wkOiWAMEPviT3LEgjPBEKxb4MhTWCLms+3B/JILZrUd2EHz1gSFYBDdMuLnfSh85/h5BfnRlO+pbBrW9jh0EsBzCGwWBaqoVs1Ps8+1aePFG9283qmxOKyAIH2syoTtIsJH9Jw==</Modulus><Exponent>AQAB</Exponent><P>/to3EltHt/OpFCcFkoDu4zwDoWctqkkeXZ+lbvbxCPOKYd+YrU+rYMDKeV1MAHJeTXEWUxl1mTEEoMCeuMmmop2zB9R3gpjUJnKX+Fr1j2zLQOZBc/IofClEX0skAeZ2aQfleSXTUn1rM2u1VrZAskdNu8J2JGfCot5HUUUvp4k=</P><Q>7I5t/vfBMM1u0C28+eByBmJvBBBKfqH9EjXVWhABKmy4g11qfZ3Ns4th67pgDLxFhGVrQ7UZU9GpLK4q1NgQ1NCFL+2Piyttr0ENNpI6XUjI2yl4Qe5amLhWNYtp9NrBAkuO3oeBegtx/rfS0M5ZHRvJxJkwCta6oKeDDgx2oy8=</Q><DP>GiTCj4SDp/A8ARA7txq45uCqMq2F9rkHf204KFj2wwdQw9ePLwBEQWmlm6uhd05ENEeMlbu/35YytlbsMWKmUHpC+mOmWuRYpxUMV/Lky/DKLP8x6bYGxy3okKoBqJw+u2mO9c2WjxjEnYLIGHwbyO4doExDmFp4kgKhaEnjqJk=</DP><DQ>64uzOWOnyZl1UvOILWPxBixzkJ9MHiXcYYqbI++1yXGylJOrGuPL1JDgcyIEzAmYSwnVsfic/JpTEvtmCMQQlmf/hsbM3O3kbNKgfotCdGqqHZiAd14IdfNvXCey3K4J6+ginbBeG5FT9CdEUsh1cYee9BT5AoHoGVpTI+UDKN8=</DQ><InverseQ>WsWZZvdZRNIPcnI6DP2TaYE/i85iw/PASuA1zE0hmSgbxZetMcMEd424cjZXnhBytYfVX+IG9/PQlWtfO0D3HZzuTiTVPJHs+rKYy+/VDRxHvXPz5GcCQ0OeoDeCtUZv9uzr2vduQ39FeuCwWQak01QoEeKUIUb+l4ApAsZ/0Ac=</InverseQ><D>DVdAjRin6oY7XSvECFy81TPzUHdhnh+OVFWks7NUP6PtHNCforcYQCSH3HQansij4dJgBUkDtgExjnixAK3+auEuYRbEgCT9yzCq6zhevQUaxVMhpWU3Lx/LxRexgN1318AfHapA5979RVVmj+m5mc81wGHQygsR8+jGvS8rjjV9Cp5y++bkx0+wtMwg1pOQogNrEKK7NiGhUKTJje+2ZPFMpbnCBhCbcRfSOAa4kECuHNeHOhJVSvayHjWCc16wyQrNObKt/lTGhkXHrAqJtw+DAFkzzI7WILUK97zafENBMR4USRauPs0dhn58D5n+Bvx2Oai3cUFJaGPkdJd5oQ==</D></RSAKeyValue>";

        /// <summary>
        /// Uses the same UTF-8 bytes, SHA-256 and PKCS#1 v1.5 padding as Verify, and returns the
        /// signature as base64.
        /// </summary>
        private static string Sign(string text)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(PrivateKey);
                return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }

        [Fact]
        public void OnlyTheSignedVersionHashAndSizePass()
        {
            // Sixty-four lowercase hex characters, the length of a SHA-256 hash written in hex.
            string hash = new string('a', 64);
            string signature = Sign("1.4.2|" + hash + "|1048576");

            // Passes although the hash is uppercase, because Verify lowercases the hash before
            // rebuilding the signed text.
            Assert.True(UpdateTrust.Verify("1.4.2", hash.ToUpperInvariant(), 1048576, signature));
            // Each of the next three cases changes one field alone, such as version 1.4.3 or size
            // 1048577, and each is rejected.
            Assert.False(UpdateTrust.Verify("1.4.3", hash, 1048576, signature));
            Assert.False(UpdateTrust.Verify("1.4.2", new string('b', 64), 1048576, signature));
            Assert.False(UpdateTrust.Verify("1.4.2", hash, 1048577, signature));
            // Convert.FromBase64String throws FormatException, and Verify's catch turns it into
            // false.
            Assert.False(UpdateTrust.Verify("1.4.2", hash, 1048576, "não é base64"));
            // A null signature throws ArgumentNullException inside Verify, and that also becomes
            // false.
            Assert.False(UpdateTrust.Verify("1.4.2", hash, 1048576, null));
        }
    }
}
