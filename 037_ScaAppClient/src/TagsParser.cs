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
        
        foreach (var tag in tags)
        {
            var key = tag.Split(':');
            var value = key[0];
            string tagValue = null;
            if (key.Length > 1)
            {
                tagValue = key[1];
            }
            
            dictionary.Add(value, tagValue);
        }

        return dictionary;
    }
}
