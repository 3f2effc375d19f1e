// Stand-in for Microsoft.Maui.Controls.ImageSource and StreamImageSource: holds the stream
// factory it was given; nothing is decoded or drawn.
namespace Microsoft.Maui.Controls;

public abstract class ImageSource
{
    public static ImageSource FromStream(Func<Stream> stream)
        => new StreamImageSource { Stream = _ => Task.FromResult(stream()) };
}

public class StreamImageSource : ImageSource
{
    public Func<CancellationToken, Task<Stream>>? Stream { get; set; }
}
