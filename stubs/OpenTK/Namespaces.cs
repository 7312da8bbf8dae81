// Stands in for the OpenTK 4 namespaces the viewer only imports (using lines, no symbol used):
// OpenTK.Graphics, OpenTK.Graphics.OpenGL, OpenTK.Graphics.ES20, OpenTK.Windowing.Common,
// OpenTK.Windowing.Desktop, OpenTK.Wpf. A namespace in a referenced assembly exists only with a type in it;
// these internal markers give each one without adding a visible name. Written for this project.
namespace OpenTK.Graphics { internal static class NamespaceMarker { } }
namespace OpenTK.Graphics.OpenGL { internal static class NamespaceMarker { } }
namespace OpenTK.Graphics.ES20 { internal static class NamespaceMarker { } }
namespace OpenTK.Windowing.Common { internal static class NamespaceMarker { } }
namespace OpenTK.Windowing.Desktop { internal static class NamespaceMarker { } }
namespace OpenTK.Wpf { internal static class NamespaceMarker { } }
