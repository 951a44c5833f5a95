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
            var key = tag.Split(new[] { ':' }, 2);
            var value = key[0];
            string tagValue = null;
            if (key.Length > 1)
            {
                tagValue = key[1];
            }
            
            dictionary[value] = tagValue;
        }

        return dictionary;
    }
}
