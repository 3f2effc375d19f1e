// Stand-in for the value types and interfaces of Microsoft.Maui (Core) that the app and its
// pages use: they hold values; nothing is laid out or drawn.
namespace Microsoft.Maui
{
    public interface IView { }

    public struct Thickness
    {
        public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize) { }
        public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize) { }
        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left; Top = top; Right = right; Bottom = bottom;
        }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
        public static implicit operator Thickness(double uniformSize) => new(uniformSize);
    }

    public struct CornerRadius
    {
        public CornerRadius(double uniformRadius) => TopLeft = TopRight = BottomLeft = BottomRight = uniformRadius;
        public double TopLeft { get; }
        public double TopRight { get; }
        public double BottomLeft { get; }
        public double BottomRight { get; }
        public static implicit operator CornerRadius(double uniformRadius) => new(uniformRadius);
    }

    public enum Aspect { AspectFit, AspectFill, Fill, Center }

    public class Keyboard
    {
        public static Keyboard Default { get; } = new();
        public static Keyboard Telephone { get; } = new();
    }
}

namespace Microsoft.Maui.Graphics
{
    public interface IShape { }
}

namespace Microsoft.Maui.ApplicationModel
{
    public enum AppTheme { Unspecified, Light, Dark }
}
