// The programs import these namespaces before anything here fills them; a namespace exists (for a using)
// once it holds a type, so each holds a marker until the issue that fills it deletes its line.
namespace FranticX.Applications.Windows { internal static class NamespaceMarker { } }
