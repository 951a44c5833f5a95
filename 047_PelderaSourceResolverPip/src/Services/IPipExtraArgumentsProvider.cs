/*
 * Collects index URLs found in requirement lines and renders them as extra pip arguments.
 */
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using RestSharp;

namespace Peldera.SourceResolver.Pip.Services;

internal interface IPipExtraArgumentsProvider
{
    string IndexUrl { get; }
    string ExtraIndexUrl { get; }

    void UpdateArguments(string requirementLine);

    string GetArguments();
}
