// Stand-in shells for the MAUI Essentials namespaces that a MAUI app's SDK imports globally
// and from which the app calls nothing. Each type stands for the Essentials type of that name.
namespace Microsoft.Maui.ApplicationModel.Communication { public static class Email { } }
namespace Microsoft.Maui.Authentication { public static class WebAuthenticator { } }
namespace Microsoft.Maui.Accessibility { public static class SemanticScreenReader { } }
namespace Microsoft.Maui.Media { public static class MediaPicker { } }
namespace Microsoft.Maui.Networking { public static class Connectivity { } }
