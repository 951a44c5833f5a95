/*
 * Signals a malformed RPM header: a bad index count or a tag stored with an unexpected type.
 */
using System;

namespace ImageResolver.BusinessLogic.PackageExtractor.Strategies.Rpm
{
    public class RpmParserException : Exception
    {
        public RpmParserException(string message) : base(message) { }
    }
}
