// Stand-in for the Microsoft.Maui.Controls elements, layouts, bindings, triggers, gestures and
// shapes that the pages use: properties hold values and events can be raised; no binding is
// applied and nothing is laid out or drawn.
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls
{
    /// <summary>
    /// Imitates the MAUI control types as plain property holders: nothing is measured, drawn or
    /// bound, and a BindableProperty keeps no name, type or default.
    /// </summary>
    public sealed class BindableProperty
    {
        internal BindableProperty(string propertyName) { }
    }

    public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }

    public abstract class BindingBase
    {
        public BindingMode Mode { get; set; }
        public string? StringFormat { get; set; }
    }

    public sealed class Binding : BindingBase
    {
        public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter? converter = null,
            object? converterParameter = null, string? stringFormat = null, object? source = null)
        {
            Path = path; Mode = mode; Converter = converter; ConverterParameter = converterParameter;
            StringFormat = stringFormat; Source = source;
        }
        public string Path { get; set; } = ".";
        public IValueConverter? Converter { get; set; }
        public object? ConverterParameter { get; set; }
        public object? Source { get; set; }
    }

    public interface IValueConverter
    {
        object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture);
        object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture);
    }

    public interface IQueryAttributable
    {
        void ApplyQueryAttributes(IDictionary<string, object> query);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) => Name = name;
        public string Name { get; }
    }

    public abstract class BindableObject : INotifyPropertyChanged
    {
        private object? _bindingContext;

        public event PropertyChangedEventHandler? PropertyChanged;

        public object? BindingContext
        {
            get => _bindingContext;
            // Only raises PropertyChanged; unlike MAUI, the context does not flow down to child
            // elements.
            set { _bindingContext = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Does nothing, so no bound value ever reaches a control, where MAUI keeps the property in
        /// step with the BindingContext.
        /// </summary>
        public void SetBinding(BindableProperty targetProperty, BindingBase binding) { }

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public static class BindableObjectExtensions
    {
        public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path,
            BindingMode mode = BindingMode.Default, IValueConverter? converter = null, string? stringFormat = null)
            => self.SetBinding(targetProperty, new Binding(path, mode, converter, stringFormat: stringFormat));
    }

    public abstract class Element : BindableObject { }

    public abstract class VisualElement : Element, IView
    {
        public static readonly BindableProperty BackgroundColorProperty = new(nameof(BackgroundColor));
        public static readonly BindableProperty IsVisibleProperty = new(nameof(IsVisible));

        public Color? BackgroundColor { get; set; }
        public bool IsVisible { get; set; } = true;
        public double WidthRequest { get; set; } = -1;
        public double HeightRequest { get; set; } = -1;
        public IList<TriggerBase> Triggers { get; } = new List<TriggerBase>();

        /// <summary>
        /// Never raised, since nothing is laid out.
        /// </summary>
        public event EventHandler? SizeChanged;
    }

    public class View : VisualElement
    {
        public Thickness Margin { get; set; }
        public LayoutOptions HorizontalOptions { get; set; } = LayoutOptions.Fill;
        public LayoutOptions VerticalOptions { get; set; } = LayoutOptions.Fill;
        public IList<IGestureRecognizer> GestureRecognizers { get; } = new List<IGestureRecognizer>();
    }

    public struct LayoutOptions
    {
        private LayoutOptions(int alignment) => Alignment = alignment;
        private int Alignment { get; }
        public static readonly LayoutOptions Start = new(0);
        public static readonly LayoutOptions Center = new(1);
        public static readonly LayoutOptions Fill = new(3);
    }

    public abstract class Layout : View, IEnumerable<IView>
    {
        public IList<IView> Children { get; } = new List<IView>();
        public Thickness Padding { get; set; }
        public void Add(IView child) => Children.Add(child);
        public void Clear() => Children.Clear();
        public IEnumerator<IView> GetEnumerator() => Children.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum GridUnitType { Absolute, Star, Auto }

    public struct GridLength
    {
        public GridLength(double value, GridUnitType type = GridUnitType.Absolute) { Value = value; GridUnitType = type; }
        public double Value { get; }
        public GridUnitType GridUnitType { get; }
        public static readonly GridLength Auto = new(1, GridUnitType.Auto);
        public static readonly GridLength Star = new(1, GridUnitType.Star);
    }

    public sealed class ColumnDefinition
    {
        public ColumnDefinition() { }
        public ColumnDefinition(GridLength width) => Width = width;
        public GridLength Width { get; set; } = GridLength.Star;
    }

    public sealed class ColumnDefinitionCollection : List<ColumnDefinition> { }

    public class Grid : Layout
    {
        internal readonly Dictionary<IView, (int Column, int Row)> Cells = new();
        public ColumnDefinitionCollection ColumnDefinitions { get; set; } = new();
        public double ColumnSpacing { get; set; }
    }

    public static class GridExtensions
    {
        /// <summary>
        /// Records the cell in Grid.Cells instead of setting the Grid.Column and Grid.Row attached
        /// properties that MAUI uses.
        /// </summary>
        public static void Add(this Grid grid, IView view, int column = 0, int row = 0)
        {
            grid.Children.Add(view);
            grid.Cells[view] = (column, row);
        }
    }

    public abstract class StackBase : Layout
    {
        public double Spacing { get; set; }
    }

    public class StackLayout : StackBase { }

    public class VerticalStackLayout : StackBase { }

    public class HorizontalStackLayout : StackBase { }

    public class AbsoluteLayout : Layout { }

    public class ContentView : View
    {
        public View? Content { get; set; }
    }

    public class ScrollView : View
    {
        public View? Content { get; set; }
    }

    public class Border : View
    {
        public View? Content { get; set; }
        public Thickness Padding { get; set; }
        public double StrokeThickness { get; set; } = 1;
        public IShape? StrokeShape { get; set; }
    }

    public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }

    public class Label : View
    {
        public static readonly BindableProperty TextProperty = new(nameof(Text));
        public static readonly BindableProperty TextColorProperty = new(nameof(TextColor));
        public string? Text { get; set; }
        public Color? TextColor { get; set; }
        public double FontSize { get; set; }
        public FontAttributes FontAttributes { get; set; }
    }

    public class Button : View
    {
        public static readonly BindableProperty CommandProperty = new(nameof(Command));
        public static readonly BindableProperty CommandParameterProperty = new(nameof(CommandParameter));
        public string? Text { get; set; }
        public Color? TextColor { get; set; }
        public Thickness Padding { get; set; }
        public ICommand? Command { get; set; }
        public object? CommandParameter { get; set; }

        /// <summary>
        /// This stub never raises these events, since no tap or press ever occurs.
        /// </summary>
        public event EventHandler? Clicked;
        public event EventHandler? Pressed;
        public event EventHandler? Released;
    }

    public class ImageButton : View
    {
        public ImageSource? Source { get; set; }
        public event EventHandler? Clicked;
    }

    public class Entry : View
    {
        public static readonly BindableProperty TextProperty = new(nameof(Text));
        public string? Text { get; set; }
        public string? Placeholder { get; set; }
        public Keyboard Keyboard { get; set; } = Keyboard.Default;
    }

    public class CheckBox : View
    {
        public static readonly BindableProperty IsCheckedProperty = new(nameof(IsChecked));
        public bool IsChecked { get; set; }
    }

    public class BoxView : View
    {
        public Color? Color { get; set; }
    }

    public class Image : View
    {
        public static readonly BindableProperty SourceProperty = new(nameof(Source));
        public ImageSource? Source { get; set; }
        public Aspect Aspect { get; set; }
    }

    public class ActivityIndicator : View
    {
        public bool IsRunning { get; set; }
        public Color? Color { get; set; }
    }

    public abstract class WebViewSource { }

    public class UrlWebViewSource : WebViewSource
    {
        public string? Url { get; set; }
    }

    public class WebView : View
    {
        public WebViewSource? Source { get; set; }
    }

    public enum ScrollToPosition { MakeVisible, Start, Center, End }

    public class CollectionView : View
    {
        public IEnumerable? ItemsSource { get; set; }
        public DataTemplate? ItemTemplate { get; set; }

        /// <summary>
        /// Does nothing; MAUI scrolls the list to the item.
        /// </summary>
        public void ScrollTo(int index, int groupIndex = -1, ScrollToPosition position = ScrollToPosition.MakeVisible, bool animate = true) { }
    }

    public class DataTemplate
    {
        private readonly Func<object>? _load;
        public DataTemplate() { }
        public DataTemplate(Func<object> loadTemplate) => _load = loadTemplate;
        public DataTemplate(Type type) => _load = () => Routing.Create(type);
        public object CreateContent() => _load?.Invoke() ?? throw new InvalidOperationException("Empty template");
    }

    public interface IGestureRecognizer { }

    public abstract class GestureRecognizer : Element, IGestureRecognizer { }

    public sealed class TappedEventArgs : EventArgs { }

    public sealed class TapGestureRecognizer : GestureRecognizer
    {
        public static readonly BindableProperty CommandProperty = new(nameof(Command));
        public static readonly BindableProperty CommandParameterProperty = new(nameof(CommandParameter));
        public ICommand? Command { get; set; }
        public object? CommandParameter { get; set; }

        public event EventHandler<TappedEventArgs>? Tapped;
    }

    public abstract class TriggerBase : BindableObject { }

    public sealed class Setter
    {
        public BindableProperty? Property { get; set; }
        public object? Value { get; set; }
    }

    /// <summary>
    /// Never evaluated here: its setters are not applied when the bound value matches.
    /// </summary>
    public sealed class DataTrigger : TriggerBase
    {
        public DataTrigger(Type targetType) => TargetType = targetType;
        public Type TargetType { get; }
        public BindingBase? Binding { get; set; }
        public object? Value { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();
    }

    public class ResourceDictionary : Dictionary<string, object> { }
}

namespace Microsoft.Maui.Controls.Shapes
{
    public abstract class Shape : View, IShape { }

    public sealed class Ellipse : Shape { }

    public sealed class RoundRectangle : Shape
    {
        public CornerRadius CornerRadius { get; set; }
    }
}

namespace Microsoft.Maui.Controls.Xaml
{
    public interface IMarkupExtension
    {
        object ProvideValue(IServiceProvider serviceProvider);
    }

    public interface IMarkupExtension<out T> : IMarkupExtension
    {
        new T ProvideValue(IServiceProvider serviceProvider);
    }
}
