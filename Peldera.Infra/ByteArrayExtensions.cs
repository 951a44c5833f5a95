/*
 * Hashes byte collections and renders the digests as lowercase hex. CalculateSha picks an
 * algorithm from HashType and dispatches to private helpers. Each helper copies the input into an
 * array, hashes it with a disposable algorithm instance and formats the result through
 * ToHexString.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Peldera.Infra
{
    public static class ByteArrayExtensions
    {
        /// <summary>
        /// Each byte becomes two lowercase hex digits, e.g. { 0x0A, 0xFF } gives "0aff"; an empty
        /// collection gives an empty string.
        /// </summary>
        public static string ToHexString(this IReadOnlyCollection<byte> bytes)
        {
            Ensure.NotNull(nameof(bytes), bytes);
            var builder = new StringBuilder();
            foreach (var b in bytes)
            {
                builder.Append(b.ToString("x2"));
            }

            return builder.ToString();
        }
        
        public static string CalculateSha(this IReadOnlyCollection<byte> input, HashType hashType)
        {
            Ensure.NotNull(nameof(input), input);
            Ensure.NotNull(nameof(hashType), hashType);
            // A HashType value outside the listed cases returns an empty string instead of
            // throwing.
            return hashType switch
            {
                HashType.Sha1 => input.CalculateSha1(),
                HashType.Sha256 => input.CalculateSha256(),
                HashType.Sha384 => input.CalculateSha384(),
                HashType.Sha512 => input.CalculateSha512(),
                HashType.Md5 => input.CalculateMd5(),
                _ => string.Empty
            };
        }
        /// <summary>
        /// The result is 40 hex characters, because a SHA-1 digest is 20 bytes.
        /// </summary>
        public static string CalculateSha1(this IReadOnlyCollection<byte> input)
        {
            Ensure.NotNull(nameof(input), input);
            using var sha1 = new SHA1Managed();
            return sha1.ComputeHash(input.ToArray()).ToHexString();
        }
        public static string CalculateSpacelessSha1(this IReadOnlyCollection<byte> input)
        {
            Ensure.NotNull(nameof(input), input);
            // Drops space, carriage return and line feed bytes before hashing, so the bytes of "a
            // b\r\n" hash the same as "ab"; tabs and other whitespace are kept.
            var inputArray = input.Where(b => b != ' ' && b != '\r' && b != '\n').ToArray();
            using var sha1 = new SHA1Managed();
            return sha1.ComputeHash(inputArray).ToHexString();
        }
        
        /// <summary>
        /// These private helpers do no null check of their own, because CalculateSha checks first.
        /// </summary>
        private static string CalculateSha256(this IReadOnlyCollection<byte> input)
        {
            using var sha256 = new SHA256Managed();
            return sha256.ComputeHash(input.ToArray()).ToHexString();
        }
        
        private static string CalculateSha384(this IReadOnlyCollection<byte> input)
        {
            using var sha384 = new SHA384Managed();
            return sha384.ComputeHash(input.ToArray()).ToHexString();
        }
        
        private static string CalculateSha512(this IReadOnlyCollection<byte> input)
        {
            using var sha512 = new SHA512Managed();
            return sha512.ComputeHash(input.ToArray()).ToHexString();
        }
        private static string CalculateMd5(this IReadOnlyCollection<byte> input)
        {
            using var md5 = MD5.Create();
            return md5.ComputeHash(input.ToArray()).ToHexString();
        }
    }
}
