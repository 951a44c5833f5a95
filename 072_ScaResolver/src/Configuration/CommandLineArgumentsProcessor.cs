/*
 * Rewrites raw arguments into the form the option parser expects. In options, underscores become
 * hyphens and a key=value pair stays one entry with its value as typed. A password option whose value begins
 * with a hyphen is joined to that value, so the value is not read as another option; positional
 * arguments are kept as they are.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ScaResolver.Configuration;

public class CommandLineArgumentsProcessor : ICommandLineArgumentsProcessor
{
    public IEnumerable<string> Process(IEnumerable<string> arguments)
    {
        var processedArgs = new List<string>();
        var argsList = arguments.ToList();
        for (var i = 0; i < argsList.Count; i++)
        {
            string arg = argsList[i];
            // Only the exact "-h" is mapped, and every argument after it is dropped.
            if (arg == "-h")
            {
                processedArgs.Add("--help");
                break;
            }

            if (arg.StartsWith("-"))
            {
                // Splits at the first '=' only, so "--log_level=a=b" gives "--log-level=a=b";
                // underscores in the value are kept.
                string[] parts = arg.Split('=', 2, StringSplitOptions.None);
                if (parts.Length == 2)
                {
                    string key = parts[0].Replace("_", "-");
                    // One entry, so the parser takes the value as typed, even when it starts with '-'.
                    processedArgs.Add(key.StartsWith("--") ? $"{key}={parts[1]}" : key + parts[1]);
                }
                else
                {
                    string processedArg = arg.Replace("_", "-");
                    if ((processedArg == "--password" || processedArg == "-p") &&
                        i + 1 < argsList.Count &&
                        argsList[i + 1].StartsWith("-"))
                    {
                        // For example, "-p" followed by "-x1" becomes the single entry "-p=-x1",
                        // and the index skips past the consumed value.
                        processedArgs.Add(processedArg + "=" + argsList[i + 1]);
                        i++;
                    }
                    else
                    {
                        processedArgs.Add(processedArg);
                    }
                }
            }
            else
            {
                processedArgs.Add(arg);
            }
        }

        return processedArgs;
    }
}
