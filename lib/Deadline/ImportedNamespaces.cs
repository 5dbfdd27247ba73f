// The programs import these namespaces before anything here fills them; a namespace exists (for a using)
// once it holds a type, so each holds a marker until the issue that fills it deletes its line.
namespace Deadline.LegacySerializationModels.Api { internal static class NamespaceMarker { } }
namespace Deadline.ProxyServer.API.ServiceModels.Common { internal static class NamespaceMarker { } }
namespace Deadline.StorageDB.Interfaces { internal static class NamespaceMarker { } }
namespace Deadline.RemoteConnectionServer.Processes { internal static class NamespaceMarker { } }
namespace Deadline.Threading { internal static class NamespaceMarker { } }
namespace Deadline.Utilities { internal static class NamespaceMarker { } }
namespace Deadline.DbSerializationModels { internal static class NamespaceMarker { } }
namespace Deadline.DataControl.ModelObjectExtensions { internal static class NamespaceMarker { } }
namespace Deadline.LegacySerializationModels.Configuration { internal static class NamespaceMarker { } }
namespace Deadline.Exceptions { internal static class NamespaceMarker { } }
namespace Deadline.Enumerators { internal static class NamespaceMarker { } }
namespace Deadline.Net.RCS.Exceptions { internal static class NamespaceMarker { } }
namespace Deadline.Net.Server { internal static class NamespaceMarker { } }
namespace Deadline.RCS.Http.Attributes { internal static class NamespaceMarker { } }
namespace Deadline.RemoteConnectionServer.RequestValidation { internal static class NamespaceMarker { } }
namespace Deadline.RemoteConnectionServer.Sanitization { internal static class NamespaceMarker { } }
