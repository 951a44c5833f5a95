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
                    break;
                }

                if (arg.StartsWith("-"))
                {
                    var parts = arg.Split(new[] { '=' }, 2);

                    if (parts.Length == 2)
                    {
                        var argName = parts[0].Replace("_", "-");
                        // Space added to value so CommandLIneParser would not try to convert value to Separated Values
                        var argValue = $" {parts[1]}";

                        processedArguments.Add(argName);
                        processedArguments.Add(argValue);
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
