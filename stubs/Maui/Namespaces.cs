// Stand-in shells for the MAUI namespaces that a MAUI app's SDK imports globally and
// that no other stand-in declares yet. Each type stands for the MAUI type of that name;
// the app calls none of their members, so they hold none.
namespace Microsoft.Maui.Hosting { public sealed class MauiApp { } }
namespace Microsoft.Maui.Controls.Hosting { public static class AppHostBuilderExtensions { } }
namespace Microsoft.Maui.ApplicationModel.Communication { public static class Email { } }
namespace Microsoft.Maui.ApplicationModel.DataTransfer { public static class Clipboard { } }
namespace Microsoft.Maui.Authentication { public static class WebAuthenticator { } }
namespace Microsoft.Maui.Accessibility { public static class SemanticScreenReader { } }
namespace Microsoft.Maui.Devices.Sensors { public static class Geolocation { } }
namespace Microsoft.Maui.Media { public static class MediaPicker { } }
namespace Microsoft.Maui.Networking { public static class Connectivity { } }
