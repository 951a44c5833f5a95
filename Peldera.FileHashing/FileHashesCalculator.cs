/*
 * Hashes source text so that formatting does not change the result. The bytes decode as UTF-8, and
 * a one-pass scanner drops comments while copying quoted literals whole. Every whitespace
 * character is then removed, inside literals too, and the rest is re-encoded and hashed. The
 * FileType argument is not read, and the registrar exposes the calculator through Autofac as one
 * shared instance.
 */
using System.Text;
using Autofac;
using Peldera.FileHashing.FileHashesCalculator.FileCleaners;
using Peldera.Infra;

namespace Peldera.FileHashing.FileHashesCalculator.FileCleaners
{
    public enum FileType
    {
        Js
    }
}

namespace Peldera.FileHashing.FileHashesCalculator
{
    public interface IFileHashesCalculator
    {
        /// <summary>
        /// SHA-1 of the file's source with its comments and whitespace removed, so reformatting does not change it.
        /// </summary>
        string CalculateCommentlessAndSpacelessFileHash(byte[] fileContent, FileType fileType);
    }

    public sealed class FileHashesCalculator : IFileHashesCalculator
    {
        public string CalculateCommentlessAndSpacelessFileHash(byte[] fileContent, FileType fileType)
        {
            Ensure.NotNull(nameof(fileContent), fileContent);
            var code = RemoveComments(Encoding.UTF8.GetString(fileContent));
            return Encoding.UTF8.GetBytes(string.Concat(code.Where(c => !char.IsWhiteSpace(c)))).CalculateSha1();
        }

        // Drops // and /* */ comments of C-like sources (JavaScript), leaving string literals untouched.
        private static string RemoveComments(string code)
        {
            var result = new StringBuilder(code.Length);
            for (var i = 0; i < code.Length; i++)
            {
                var c = code[i];
                if (c is '"' or '\'' or '`')
                {
                    // Scans to the matching quote, with a backslash skipping the next character,
                    // so in 'a\'b' the escaped quote does not end the literal.
                    var end = i + 1;
                    while (end < code.Length && code[end] != c)
                    {
                        end += code[end] == '\\' ? 2 : 1;
                    }

                    // An unterminated literal, or a backslash that steps past the end, is clamped
                    // so the rest is copied and the loop stops.
                    end = Math.Min(end, code.Length - 1);
                    result.Append(code, i, end - i + 1);
                    i = end;
                }
                else if (c == '/' && i + 1 < code.Length && code[i + 1] == '/')
                {
                    var end = code.IndexOf('\n', i);
                    // Stopping just before the newline lets the loop increment land on it, so it
                    // is kept; with no newline, the rest is dropped.
                    i = end < 0 ? code.Length : end - 1;
                }
                else if (c == '/' && i + 1 < code.Length && code[i + 1] == '*')
                {
                    var end = code.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? code.Length : end + 1;
                }
                else
                {
                    result.Append(c);
                }
            }

            return result.ToString();
        }
    }

    public static class FileHashesCalculatorRegistrar
    {
        public static ContainerBuilder RegisterFileHashesCalculator(this ContainerBuilder builder)
        {
            builder.RegisterType<FileHashesCalculator>().As<IFileHashesCalculator>().SingleInstance();
            return builder;
        }
    }
}
