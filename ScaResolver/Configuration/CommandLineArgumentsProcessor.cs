/*
 * Normalizes raw arguments before parsing: "-h" becomes "--help", and in option tokens underscores
 * become dashes in the name part only. For example "--scan_path=/a_b" becomes "--scan-path=/a_b",
 * "-s=x" becomes "-sx", and "--log_level" without '=' becomes "--log-level". Tokens that don't
 * start with '-' pass through unchanged.
 */
using System;
using System.Collections.Generic;

namespace ScaResolver.Configuration
{
    public class CommandLineArgumentsProcessor : ICommandLineArgumentsProcessor
    {
        public IEnumerable<string> Process(IEnumerable<string> arguments)
        {
            var processedArguments = new List<string>();

            foreach (var arg in arguments)
            {
                if (arg == "-h")
                {
                    processedArguments.Add("--help");
                    // Later arguments are dropped, so help is shown whatever follows.
                    break;
                }

                if (arg.StartsWith("-"))
                {
                    var parts = arg.Split(new[] { '=' }, 2);

                    if (parts.Length == 2)
                    {
                        var argName = parts[0].Replace("_", "-");

                        // One token, so the parser takes the value as typed, even when it starts with '-'
                        processedArguments.Add(argName.StartsWith("--") ? $"{argName}={parts[1]}" : argName + parts[1]);
                    }
                    else
                    {
                        processedArguments.Add(arg.Replace("_", "-"));
                    }
                }
                else
                {
                    processedArguments.Add(arg);
                }
            }

            return processedArguments;
        }
    }
}
