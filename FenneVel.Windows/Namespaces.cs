// LinuxPetWindow.SettingsPages.cs names these namespaces in `using` lines without using anything from them;
// a namespace exists only through a type declared in it.
namespace FenneVel.GrowthMarkers { internal static class NamespaceMarker { } }
namespace FenneVel.Control.Storage { internal static class NamespaceMarker { } }
namespace FenneVel.Control.Client { internal static class NamespaceMarker { } }
namespace FenneVel.Control.Companion.Mcp { internal static class NamespaceMarker { } }
namespace FenneVel.Control.Logs { internal static class NamespaceMarker { } }
