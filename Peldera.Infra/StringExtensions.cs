/*
 * Extension helpers for strings: case-insensitive checks, hashing, trimming and joining, sampling,
 * stream conversion, JSON detection, re-encoding and camel-case conversion. Each method stands
 * alone and keeps no state apart from the two constants. The SHA helpers turn text into UTF-8
 * bytes and pass them to the byte-array overload of CalculateSha.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Peldera.Infra
{
    public static class StringExtensions
    {
        private const char Delimiter = ',';
        private const int SampleSize = 50;

        public static string CalculateSha1(this string value)
        {
            return CalculateSha(value, HashType.Sha1);            
        }
        
        /// <summary>
        /// Hashes the UTF-8 bytes of the text, so equal strings always give equal hashes on every
        /// platform.
        /// </summary>
        public static string CalculateSha(this string value, HashType hashType)
        {
            return Encoding.UTF8.GetBytes(value).CalculateSha(hashType);
        }

        public static bool ContainsIgnoreCase(this string value1, string value2)
        {
            return value1.Contains(value2, StringComparison.OrdinalIgnoreCase);
        }

        public static bool EqualsIgnoreCase(this string value1, string value2)
        {
            // Two nulls count as equal and one null against a value counts as unequal, so this
            // never calls Equals on a null.
            return (value1 == null && value2 == null) || (value1 != null && value2 != null && value1.Equals(value2, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsNullOrWhitespace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static string ToFlatSingleLine(this string value)
        {
            // Tabs and line breaks are removed, not turned into spaces, so "a\nb" becomes "ab".
            return Regex.Replace(value, @"\t|\n|\r", string.Empty);
        }

        public static string ToDelimitedString(this IEnumerable<string> value)
        {
            return string.Join(Delimiter, value);
        }

        public static bool IsWellFormedAbsoluteUrl(this string url)
        {
            return Uri.IsWellFormedUriString(url, UriKind.Absolute);
        }
        
        public static string GetSample(this string value, int sampleSize = SampleSize)
        {
            // A negative sampleSize returns the whole string; with the default of 50, a
            // 120-character string yields its first 50 characters.
            return value.Length < sampleSize || sampleSize < 0 ? value : value.Substring(0, sampleSize);
        }

        public static string JoinWithSeparator(this string value, string other, char separator)
        {
            // Adds the separator only when value does not already end with it: ("a/", "b", '/')
            // and ("a", "b", '/') both give "a/b". A leading separator on other is kept.
            return value.EndsWith(separator) ? value + other : $"{value}{separator}{other}";
        }

        public static string TrimFirstChar(this string value, char charToTrim)
        {
            // Only one leading occurrence is removed, so "//x" becomes "/x".
            return value.StartsWith(charToTrim) ? value.Substring(1) : value;
        }

        public static Stream ToStream(this string value)
        {
            var stream = new MemoryStream();
            // StreamWriter writes UTF-8 by default; Flush pushes the buffered text into the
            // MemoryStream.
            var writer = new StreamWriter(stream);
            writer.Write(value);
            writer.Flush();
            // Rewinds the stream so that callers read from the start and not from the end of the
            // written text.
            stream.Position = 0;
            return stream;
        }

        public static string JoinIgnoreNull(this string value, string other, char separator)
        {
            if (value == null)
            {
                return other;
            }

            // Joins only when both parts are present; if exactly one is null, the other is
            // returned unchanged.
            return other == null ? value : string.Join(separator, value, other);
        }

        public static bool IsJson(this string input)
        {
            input = input.Trim();
            // The cheap bracket check rejects plain text before parsing, so only objects and
            // arrays pass and a scalar such as "42" returns false.
            if (!(input.StartsWith("{") && input.EndsWith("}")) && !(input.StartsWith("[") && input.EndsWith("]")))
            {
                return false;
            }

            try
            {
                JToken.Parse(input);
                return true;
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                return false;
            }
        }

        public static string EncodeString(this string value, Encoding targetEncoding)
        {
            var inputAsUtf8 = Encoding.UTF8.GetBytes(value);
            // Converts the UTF-8 bytes to the target encoding and decodes them again, so
            // characters the target cannot represent are swapped for its fallback character.
            var output = Encoding.Convert(Encoding.UTF8, targetEncoding, inputAsUtf8);
            return targetEncoding.GetString(output);
        }
        
        public static bool IsGuid(this string value)
        {
            return Guid.TryParse(value, out _);
        }
        
        public static string ConvertCamelCaseToUnderscore(this string camelCaseString)
        {
            // An underscore goes before each uppercase letter except the first, and then
            // everything is lowercased: "OrderId" becomes "order_id".
            return string.Concat(camelCaseString.Select((x, i) => i > 0 && char.IsUpper(x) ? "_" + x : x.ToString())).ToLower();
        }
    }
}
