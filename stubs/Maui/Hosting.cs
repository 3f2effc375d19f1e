// Stand-in for MAUI hosting (Microsoft.Maui.Hosting, Microsoft.Maui.Controls.Hosting and the
// platform application interfaces): the builder collects services in the real
// Microsoft.Extensions.DependencyInjection and builds the app's service provider.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui
{
    public interface IActivationState { }

    public interface IWindow { }

    public interface IApplication
    {
        IWindow CreateWindow(IActivationState? activationState);
    }

    public interface IPlatformApplication
    {
        static IPlatformApplication? Current { get; set; }
        IServiceProvider Services { get; }
        IApplication Application { get; }
    }
}

namespace Microsoft.Maui.Hosting
{
    public sealed class MauiApp
    {
        internal MauiApp(IServiceProvider services) => Services = services;

        public IServiceProvider Services { get; }

        /// <summary>
        /// useDefaults is ignored in this stub, which always returns an empty builder, whereas MAUI
        /// registers its default services when it is true.
        /// </summary>
        public static MauiAppBuilder CreateBuilder(bool useDefaults = true) => new();
    }

    public sealed class MauiAppBuilder
    {
        internal readonly FontCollection Fonts = new();

        public IServiceCollection Services { get; } = new ServiceCollection();

        public MauiApp Build()
        {
            Services.AddSingleton<IFontCollection>(Fonts);
            // Build here only turns the collected services into a provider, without the
            // configuration and logging setup MAUI adds.
            return new MauiApp(Services.BuildServiceProvider());
        }
    }

    public interface IFontCollection
    {
        void Add(string filename, string? alias);
    }

    internal sealed class FontCollection : List<(string Filename, string? Alias)>, IFontCollection
    {
        public void Add(string filename, string? alias) => Add((filename, alias));
    }

    public static class FontCollectionExtensions
    {
        public static IFontCollection AddFont(this IFontCollection fontCollection, string filename, string? alias = null)
        {
            fontCollection.Add(filename, alias);
            return fontCollection;
        }
    }

    public static class FontsMauiAppBuilderExtensions
    {
        public static MauiAppBuilder ConfigureFonts(this MauiAppBuilder builder, Action<IFontCollection>? configureDelegate)
        {
            configureDelegate?.Invoke(builder.Fonts);
            return builder;
        }
    }
}

namespace Microsoft.Maui.Controls.Hosting
{
    public static class AppHostBuilderExtensions
    {
        public static MauiAppBuilder UseMauiApp<TApp>(this MauiAppBuilder builder) where TApp : class, IApplication
        {
            builder.Services.AddSingleton<TApp>();
            builder.Services.AddSingleton<IApplication>(sp => sp.GetRequiredService<TApp>());
            return builder;
        }
    }
}
