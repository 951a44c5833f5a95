/*
 * Turns tag strings of the form key or key:value into a dictionary for project tags; null input
 * yields an empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using ScaAppClient.ServiceClients.ProjectManagement.DTO;

namespace ScaAppClient;

internal static class TagsParser
{
    public static Dictionary<string, string?> Parse(IEnumerable<string>? tags) 
    {
        var dictionary = new Dictionary<string, string?>();
        
        foreach (var tag in tags ?? Array.Empty<string>())
        {
            // Splits at the first colon only: env:prod:eu gives key env and value prod:eu, beta
            // gives value null, and a repeated key keeps the last value.
            var parts = tag.Split(new[] { ':' }, 2);
            var tagKey = parts[0];
            string tagValue = null;
            if (parts.Length > 1)
            {
                tagValue = parts[1];
            }
            
            dictionary[tagKey] = tagValue;
        }

        return dictionary;
    }
}
