/*
 * Strips every character the platform forbids in file names, one character at a time.
 */
using System;
using System.IO;
using System.Linq;

namespace ScaResolver.Utils;

public static class Sanitizers
{
    public static string SanitizeFileName(this string file) => Path.GetInvalidFileNameChars()
        .Aggregate(file, (s, c) => s.Replace(c.ToString(), String.Empty));
}
