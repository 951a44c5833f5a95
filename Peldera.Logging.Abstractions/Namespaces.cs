/*
 * Namespaces that first-commit files import without using a type from them. A namespace exists
 * in a referenced assembly only through a type, so each gets an empty internal marker.
 */
namespace Peldera.Logging.Abstractions { internal static class NamespaceMarker { } }
namespace Peldera.Logging.Metrics.Enums { internal static class NamespaceMarker { } }
