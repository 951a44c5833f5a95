/*
 * Thrown by NativeMavenApiService when the resolver exits with an error, its output can't be read,
 * or conversion fails unexpectedly.
 */
using System;
using System.Runtime.Serialization;

namespace Peldera.SourceResolver.Maven.MavenApi;

[Serializable]
public class MavenApiException : Exception
{
    public MavenApiException()
    {
    }

    public MavenApiException(string message) : base(message)
    {
    }

    public MavenApiException(string message, Exception inner) : base(message, inner)
    {
    }

    protected MavenApiException(
        SerializationInfo info,
        StreamingContext context) : base(info, context)
    {
    }
}
