/*
 * Defines the exception raised when an expected assembly attribute is missing.
 */
using System;

namespace ScaResolver.Versioning;

public class AttributeNotFoundException(string message) : Exception(message);
