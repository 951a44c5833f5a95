/*
 * Finds a certificate by thumbprint in the local machine's personal store and uses its RSA keys to
 * turn UTF-8 text into Base64 ciphertext and back. Both encryption methods return None unless the
 * thumbprint matches exactly one certificate. They dispose the certificate and key before
 * returning.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Peldera.Infra
{
    public static class CertificateUtils
    {
        public static Maybe<X509Certificate2> GetCertificate(string certificateThumbprint)
        {
            Ensure.NotNullOrWhitespace(nameof(certificateThumbprint), certificateThumbprint);

            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // With validOnly set to false, expired or untrusted certificates are returned as well.
            X509Certificate2Collection certificates =
                store.Certificates.Find(
                    X509FindType.FindByThumbprint,
                    certificateThumbprint,
                    validOnly: false);

            X509Certificate2 certificate = null;

            // Zero matches and several matches both leave certificate null, which is returned as
            // None.
            if (certificates.Count == 1)
            {
                certificate = certificates[0];
            }

            store.Close();

            return certificate.ToMaybe();
        }

        public static Maybe<string> EncryptData(string certificateThumbprint, string input)
        {
            Ensure.NotNullOrWhitespace(nameof(certificateThumbprint), certificateThumbprint);
            Ensure.NotNullOrWhitespace(nameof(input), input);

            Maybe<X509Certificate2> certificate = GetCertificate(certificateThumbprint);
            if (!certificate.HasValue)
            {
                return Maybe<string>.None;
            }

            // Both the certificate and the public key are disposed when this block ends.
            using (certificate.Value)
            using (RSA rsaPublicKey = certificate.Value.GetRSAPublicKey())
            {
                byte[] dataToEncrypt = Encoding.UTF8.GetBytes(input);
                // OAEP with SHA-1 limits the input size. With a 2048-bit key the limit is 256 -
                // 2*20 - 2 = 214 bytes of UTF-8, and longer input makes Encrypt throw. DecryptData
                // must use the same padding.
                return Maybe<string>.Set(Convert.ToBase64String(rsaPublicKey.Encrypt(dataToEncrypt, RSAEncryptionPadding.OaepSHA1)));
            }
        }

        public static Maybe<string> DecryptData(string certificateThumbprint, string input)
        {
            Ensure.NotNullOrWhitespace(nameof(certificateThumbprint), certificateThumbprint);
            Ensure.NotNullOrWhitespace(nameof(input), input);

            Maybe<X509Certificate2> certificate = GetCertificate(certificateThumbprint);
            if (!certificate.HasValue)
            {
                return Maybe<string>.None;
            }

            using (certificate.Value)
            using (RSA rsaPrivateKey = certificate.Value.GetRSAPrivateKey())
            {
                // Expects Base64 as produced by EncryptData. Invalid Base64 throws FormatException
                // before any decryption.
                byte[] inputBytes = Convert.FromBase64String(input);
                byte[] decryptedData = rsaPrivateKey.Decrypt(inputBytes, RSAEncryptionPadding.OaepSHA1);
                return Maybe<string>.Set(Encoding.UTF8.GetString(decryptedData));
            }
        }
    }
}
