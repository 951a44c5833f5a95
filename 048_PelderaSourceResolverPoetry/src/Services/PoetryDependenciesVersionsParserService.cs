/*
 * Builds a package-name-to-version map from a flat listing, skipping a leading virtualenv-creation
 * line.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Poetry.Services
{
    public sealed class PoetryDependenciesVersionsParserService : IPoetryDependenciesVersionsParserService
    {
        private const string PoetryVirtualEnvCreationMessage = "Creating virtualenv ";

        public IDictionary<string, string> ParseDependenciesVersions(string dependencies)
        {
            var dependenciesVersions = new Dictionary<string, string>();
            var lines = dependencies.Split(new [] {"\r\n", "\n", Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length > 0 && lines[0].StartsWith(PoetryVirtualEnvCreationMessage))
            {
                lines = lines[1..];
            }
            
            foreach (var line in lines)
            {
                // Runs of whitespace collapse to single spaces so column padding does not create
                // empty tokens.
                var tokens = Regex.Replace(line, @"\s+", " ").Split(' ');

                if (tokens.Length < 2)
                {
                    continue;
                }

                var name = tokens[0];
                // When the second token is "(!)", the version is the third: "foo (!) 1.2.3 desc"
                // gives "1.2.3".
                var version = tokens[1] == "(!)" ? tokens[2] : tokens[1];
                // Add throws if the same name appears on two lines.
                dependenciesVersions.Add(name, version);
            }
            
            return dependenciesVersions;
        }
    }
}
