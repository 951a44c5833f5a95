/*
 * Signals a failed native Maven resolution step; NativeMavenApiRequestHandler turns it into an
 * UnmanagedError status that carries its message.
 */
using System;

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
}
