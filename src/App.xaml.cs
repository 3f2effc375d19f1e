using JallaTec.Services;
using Microsoft.Maui.ApplicationModel;

namespace JallaTec;

public partial class App : Application
{
    public App(
        ILocalizationService localization,
        IContactsService contacts,
        IPolicyStore policy,
        IAutoPingScheduler scheduler)
    {
        // A failure anywhere below skips every later step, including the error hooks, and is
        // stored under the same key as runtime errors instead of being thrown.
        try
        {
            InitializeComponent();
            // Pin the app to the light theme.
            UserAppTheme = AppTheme.Light;

            // Expose the localization service to value converters that need
            // translated strings outside an IMarkupExtension context
            // (e.g. PageSubtitleMode status pill text).
            LocStatic.Current = localization;

            // Load translations on a background task. Without this, every label
            // bound to a `t.X` key returns the raw key because the loaded map
            // is empty.
            //
            // SafeInitLocalizationAsync wraps InitializeAsync in its own
            // try/catch so a single corrupted JSON file can't propagate up the
            // fire-and-forget task and crash the app.
            _ = SafeInitLocalizationAsync(localization);

            // Same idea for contacts.
            _ = Task.Run(async () =>
            {
                try { await contacts.LoadAllAsync(); } catch { /* non-fatal: app still works without trusted-contact names */ }
            });

            // Pre-warm the location provider so that the first ping doesn't
            // sit in "Locating..." for a long time.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Medium accuracy with an 8-second timeout; the fix is thrown away, since this
                    // only starts the provider.
                    var request = new Microsoft.Maui.Devices.Sensors.GeolocationRequest(
                        Microsoft.Maui.Devices.Sensors.GeolocationAccuracy.Medium,
                        TimeSpan.FromSeconds(8));
                    await Microsoft.Maui.Devices.Sensors.Geolocation.Default.GetLocationAsync(request);
                }
                catch { /* ignore: warm-up only */ }
            });

            // Re-arm the auto-ping schedule on every launch.
            try { scheduler.RescheduleAll(policy.TrustedContacts); }
            catch { /* never crash on launch over scheduler errors */ }

            // Hook unhandled exceptions so we can at least log them.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                // All handlers write one key, so only the most recent error survives. Each write
                // replaces the previous one.
                try { Preferences.Set("klocator.lastError", FormatError(e.ExceptionObject as Exception)); }
                catch { /* logging must never crash the logger */ }
            };

            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                try { Preferences.Set("klocator.lastError", FormatError(e.Exception)); }
                catch { }
            };
        }
        catch (Exception ex)
        {
            // The constructor itself failed (e.g. a resource parse error). Persist
            // the reason so the diagnostic page can surface it on next start.
            try { Preferences.Set("klocator.lastError", FormatError(ex)); } catch { }
        }
    }

    /// <summary>Loads translations with a try/catch around the whole call so a
    /// corrupt JSON resource can't bubble up an unobserved exception.</summary>
    private static async Task SafeInitLocalizationAsync(ILocalizationService loc)
    {
        // Errors are recorded rather than rethrown, so the discarded task returned to the
        // constructor never faults.
        try { await loc.InitializeAsync(); }
        catch (Exception ex)
        {
            try { Preferences.Set("klocator.lastError", FormatError(ex)); } catch { }
        }
    }

    private static string FormatError(Exception? ex)
    {
        // Null here also covers an ExceptionObject that is not an Exception, because the `as` cast
        // yields null.
        if (ex is null) return "(unknown error)";
        // Layout is "Type: message", a blank line, then the stack trace. The trace is empty for an
        // exception that was never thrown.
        return $"{ex.GetType().Name}: {ex.Message}\n\n{ex.StackTrace}";
    }

    /// <summary>
    /// Each new window gets its own AppShell, which registers the routes again in its constructor.
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState)
        => new Window(new AppShell());
}
