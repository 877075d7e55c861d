// Stand-in for the map tile server: answers GET .../{z}/{x}/{y}.png with a 256-pixel PNG drawn
// for that tile, its z/x/y written on it inside a border, and 404 for any other request. It never
// uses the network.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Eltador.Network;
using System.Net;
using System.Text.RegularExpressions;

namespace Eltador.Host.Stubs;

public partial class TileServer : IHttpProvider
{
    private const int TileSize = 256;

    [GeneratedRegex(@"/(\d+)/(\d+)/(\d+)\.png$")]
    private static partial Regex TilePath();

    public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
    {
        var match = TilePath().Match(request.RequestUri?.AbsolutePath ?? "");
        if(request.Method != HttpMethod.Get || !match.Success)
        {
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        var png = await Dispatcher.UIThread.InvokeAsync(() => DrawTile($"{match.Groups[1]}/{match.Groups[2]}/{match.Groups[3]}"));
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(png) };
    }

    private static byte[] DrawTile(string label)
    {
        var size = new Size(TileSize, TileSize);
        var tile = new Border
        {
            Width = TileSize,
            Height = TileSize,
            Background = Brushes.Beige,
            BorderBrush = Brushes.SteelBlue,
            BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = label,
                Foreground = Brushes.SteelBlue,
                FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        tile.Measure(size);
        tile.Arrange(new Rect(size));

        using var bitmap = new RenderTargetBitmap(new PixelSize(TileSize, TileSize), new Vector(96, 96));
        bitmap.Render(tile);
        using var stream = new MemoryStream();
        bitmap.Save(stream);
        return stream.ToArray();
    }
}
