// Stand-in for the MAUI Application, Window, Page and Shell: Shell navigation creates pages
// through the app's service provider, keeps the stack, hands query parameters to
// IQueryAttributable and raises OnAppearing; alerts and action sheets take their answers
// from StandIn.Host.Answers and cancel when it is empty.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using StandIn;

namespace Microsoft.Maui.Controls
{
    /// <summary>
    /// Imitates MAUI's application, window, page and Shell so that pages can be created and
    /// navigated in a test process without any platform UI.
    /// </summary>
    public class Application : Element, IApplication
    {
        private readonly List<Window> _windows = new();

        public Application() => Current = this;

        public static Application? Current { get; set; }
        public IReadOnlyList<Window> Windows => _windows;
        public AppTheme UserAppTheme { get; set; }
        /// <summary>
        /// Falls back to Light when no theme is set, where MAUI reports the platform's theme.
        /// </summary>
        public AppTheme RequestedTheme => UserAppTheme == AppTheme.Unspecified ? AppTheme.Light : UserAppTheme;
        public ResourceDictionary Resources { get; set; } = new();

        protected virtual Window CreateWindow(IActivationState? activationState)
            => throw new NotImplementedException("Either set MainPage or override CreateWindow.");

        IWindow IApplication.CreateWindow(IActivationState? activationState)
        {
            var window = CreateWindow(activationState);
            _windows.Add(window);
            (window.Page as Shell)?.ShowFirstItem();
            return window;
        }
    }

    public class Window : Element, IWindow
    {
        public Window(Page page) => Page = page;
        public Page? Page { get; set; }
    }

    public class Page : VisualElement
    {
        public string? Title { get; set; }

        protected virtual void OnAppearing() { }
        protected virtual void OnDisappearing() { }
        protected virtual bool OnBackButtonPressed() => false;

        internal void SendAppearing() => OnAppearing();
        internal void SendDisappearing() => OnDisappearing();

        public async Task DisplayAlert(string title, string message, string cancel)
            => await Answer($"{title}: {message}");

        public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
            => await Answer($"{title}: {message}") == accept;

        public async Task<string> DisplayActionSheet(string? title, string? cancel, string? destruction, params string[] buttons)
            => await Answer($"{title}: {string.Join(" | ", buttons)}") ?? cancel!;

        /// <summary>
        /// Shows nothing: each alert takes the next queued answer, or null when the queue is empty,
        /// so a two-button alert gives false and an action sheet gives the cancel text.
        /// </summary>
        private static async Task<string?> Answer(string prompt)
        {
            lock (Host.Prompts) Host.Prompts.Add(prompt);
            if (Host.AlertDelay > TimeSpan.Zero) await Task.Delay(Host.AlertDelay);
            lock (Host.Answers) return Host.Answers.Count > 0 ? Host.Answers.Dequeue() : null;
        }
    }

    public class ContentPage : Page
    {
        public View? Content { get; set; }
    }

    public class ShellContent
    {
        public string? Title { get; set; }
        public string? Route { get; set; }
        public DataTemplate? ContentTemplate { get; set; }
        internal Page? Page { get; set; }
    }

    public class ShellNavigationState
    {
        public ShellNavigationState(string location) => Location = new Uri(location, UriKind.RelativeOrAbsolute);
        public Uri Location { get; }
        public static implicit operator ShellNavigationState(string location) => new(location);
    }

    public static class Routing
    {
        internal static readonly Dictionary<string, Type> Routes = new();

        public static void RegisterRoute(string route, Type type)
        {
            lock (Routes) Routes[route] = type;
        }

        // Pages come from the app's service provider, so that their view models are injected.
        internal static object Create(Type type) => IPlatformApplication.Current?.Services is { } services
            ? ActivatorUtilities.GetServiceOrCreateInstance(services, type)
            : Activator.CreateInstance(type)!;
    }

    public class Shell : Page
    {
        private readonly List<Page> _stack = new();

        public static Shell Current => (Application.Current?.Windows.FirstOrDefault()?.Page as Shell)!;

        public IList<ShellContent> Items { get; } = new List<ShellContent>();

        public Page? CurrentPage => _stack.LastOrDefault();

        public Task GoToAsync(ShellNavigationState state) => GoToAsync(state, true, null);

        public Task GoToAsync(ShellNavigationState state, IDictionary<string, object> parameters) => GoToAsync(state, true, parameters);

        /// <summary>
        /// Finishes synchronously and ignores animate; no Shell navigation events are raised, only
        /// OnAppearing and OnDisappearing.
        /// </summary>
        public Task GoToAsync(ShellNavigationState state, bool animate, IDictionary<string, object>? parameters)
        {
            var location = state.Location.OriginalString;
            var parts = location.Split('?', 2);
            var query = new Dictionary<string, object>();
            if (parts.Length > 1)
                foreach (var pair in parts[1].Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = pair.Split('=', 2);
                    query[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
                }
            foreach (var kv in parameters ?? new Dictionary<string, object>()) query[kv.Key] = kv.Value;

            var path = parts[0];
            var before = CurrentPage;
            var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (path.StartsWith("//"))
            {
                var content = Items.FirstOrDefault(i => i.Route == segments.FirstOrDefault())
                              ?? throw new ArgumentException($"unable to figure out route for: {location}", nameof(state));
                _stack.Clear();
                _stack.Add(content.Page ??= (Page)content.ContentTemplate!.CreateContent());
                segments = segments.Skip(1).ToArray();
            }
            foreach (var segment in segments)
            {
                if (segment == "..")
                {
                    if (_stack.Count > 1) _stack.RemoveAt(_stack.Count - 1);
                    continue;
                }
                Type? type;
                lock (Routing.Routes) Routing.Routes.TryGetValue(segment, out type);
                if (type is null)
                {
                    if (Items.Any(i => i.Route == segment))
                        throw new Exception($"Relative routing to shell elements is currently not supported. Try prefixing your uri with ///: ///{segment}");
                    throw new ArgumentException($"unable to figure out route for: {location}", nameof(state));
                }
                _stack.Add((Page)Routing.Create(type));
            }

            var page = CurrentPage;
            if (page is null) return Task.CompletedTask;
            if (query.Count > 0)
            {
                (page as IQueryAttributable)?.ApplyQueryAttributes(query);
                (page.BindingContext as IQueryAttributable)?.ApplyQueryAttributes(query);
            }
            if (!ReferenceEquals(before, page))
            {
                before?.SendDisappearing();
                page.SendAppearing();
            }
            return Task.CompletedTask;
        }

        internal void ShowFirstItem()
        {
            if (Items.FirstOrDefault()?.Route is { } route) GoToAsync("//" + route);
        }
    }
}
