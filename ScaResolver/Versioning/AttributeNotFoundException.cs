/*
 * Thrown by the version provider when the build-time attribute is missing.
 */
namespace ScaResolver.Versioning;

public class AttributeNotFoundException(string message) : Exception(message);
