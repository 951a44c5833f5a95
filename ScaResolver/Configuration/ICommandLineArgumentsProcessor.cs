/*
 * Contract for normalizing command-line arguments before they are parsed.
 */
using System.Collections.Generic;

namespace ScaResolver.Configuration;

public interface ICommandLineArgumentsProcessor
{
    IEnumerable<string> Process(IEnumerable<string> arguments);
}
