using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

using Eltador.AvaloniaTheme;
using Eltador.ExtensionMethods;
using Eltador.Maps;
using Eltador.SiteContext;
using Eltador.SiteContext.Geocoding;
using GlmSharp;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace Eltador.MapNavigator;

/// <summary>
/// A control displaying a map of the world.
/// </summary>
[PseudoClasses(DraggingPseudoClassName)]
public class MapNavigator : Decorator
{
    public const string DraggingPseudoClassName = ":dragging";
    private readonly IMapTileProvider _mapTileProvider;
    private (Point Mouse, Point Centre) _dragStart;
    private readonly HashSet<MapTile> _knownTiles;

    /// <summary>
    /// The lowest zoom level the navigator can be, where the entire world's map is displayed.
    /// </summary>
    /// <see cref="ZoomLevelProperty"/>
    /// <seealso cref="MaxZoom" />
    public const int MinZoom = 0;

    /// <summary>
    /// The highest zoom level the navigator can be, where the map is extremely zoomed in.
    /// </summary>
    /// <see cref="ZoomLevelProperty"/>
    /// <seealso cref="MinZoom" />
    public const int MaxZoom = 19;

    /// <summary>
    /// Defines the <see cref="CentrePoint"/> property.
    /// </summary>
    public static readonly StyledProperty<GeocodingPoint> CentrePointProperty =
        AvaloniaProperty.Register<MapNavigator, GeocodingPoint>(nameof(CentrePoint));

    /// <summary>
    /// The coordinates that will appear at the centre of the map graphic.
    /// </summary>
    public GeocodingPoint CentrePoint
    {
        get => GetValue(CentrePointProperty);
        set => SetValue(CentrePointProperty, value);
    }

    /// <summary>
    /// Defines the <see cref="ZoomLevel"/> property.
    /// </summary>
    public static readonly StyledProperty<int> ZoomLevelProperty =
        AvaloniaProperty.Register<MapNavigator, int>(nameof(ZoomLevel), 15, coerce: CoerceZoom);

    private const int MaxTileRetries = 3;

    /// <summary>
    /// The zoom level of the map tiles.
    /// </summary>
    /// <remarks>Coerced within <see cref="MinZoom"/>-<see cref="MaxZoom"/>.</remarks>
    public int ZoomLevel
    {
        get => GetValue(ZoomLevelProperty);
        set => SetValue(ZoomLevelProperty, value);
    }

    /// <summary>
    /// Faulted or cancelled tiles are dropped so DrawMapTiles requests them again, since it only
    /// fetches keys that are not already known.
    /// </summary>
    private static void OnZoomChanged(MapNavigator mapNavigator, AvaloniaPropertyChangedEventArgs e) =>
        // Remove all faulted tiles, as they will be replaced later.
        mapNavigator._knownTiles.RemoveWhere(t => t.Image.IsFaulted || t.Image.IsCanceled);

    private static int CoerceZoom(AvaloniaObject instance, int value) => value.Clamp(MinZoom, MaxZoom);

    private GeocodingBounds _geocodingBounds;

    /// <summary>
    /// Defines the <see cref="GeocodingBounds"/> property.
    /// </summary>
    public static readonly DirectProperty<MapNavigator, GeocodingBounds> GeocodingBoundsProperty =
        AvaloniaProperty.RegisterDirect<MapNavigator, GeocodingBounds>(nameof(GeocodingBounds),
            o => o.GeocodingBounds);

    /// <summary>
    /// The latitude and longitude boundaries of what's currently being displayed in the map control.
    /// </summary>
    public GeocodingBounds GeocodingBounds
    {
        get => _geocodingBounds;
        private set => SetAndRaise(GeocodingBoundsProperty, ref _geocodingBounds, value);
    }

    /// <summary>
    /// Gets the map tile coordinates of the map graphic's centre.
    /// </summary>
    /// <param name="size">The size of the control to use as a basis for calculating the centre. Defaults to the
    /// control's bounds</param>
    /// <returns>The map tile coordinates of the map graphic's centre.</returns>
    public Vector GetTilesToGraphicalCentre(Size? size = null)
    {
        var center = new Point((size?.Width ?? Bounds.Width) / 2, (size?.Height ?? Bounds.Height) / 2);
        return new Vector(center.X / MapTile.Size,
            center.Y / MapTile.Size);
    }

    private Point CentreTilePoint =>
        GeographicTileSpaceConverter.GetTileLocation(CentrePoint, ZoomLevel).ToPoint();

    /// <summary>
    /// Command to zoom in.
    /// </summary>
    public static RoutedCommand IncreaseZoomCommand { get; } = new("IncreaseZoom", null);

    /// <summary>
    /// Command to zoom out.
    /// </summary>
    public static RoutedCommand DecreaseZoomCommand { get; } = new("DecreaseZoom", null);

    /// <summary>
    /// Initializes a new instance of the <see cref="MapNavigator"/> class.
    /// </summary>
    public MapNavigator()
    {
        _knownTiles = new HashSet<MapTile>(MapTile.KeyComparer.Instance);
        // If no default provider is set, blank tiles are shown.
        _mapTileProvider = MapTileProvider.Default ?? BlankTileProvider.Instance;

        RenderOptions.SetBitmapInterpolationMode(this, BitmapInterpolationMode.HighQuality);
    }

    static MapNavigator()
    {
        AffectsRender<MapNavigator>(CentrePointProperty, ZoomLevelProperty);
        AffectsArrange<MapNavigator>(CentrePointProperty, ZoomLevelProperty);

        ZoomLevelProperty.Changed.AddClassHandler<MapNavigator>(OnZoomChanged);

        ClipToBoundsProperty.OverrideMetadata<MapNavigator>(new StyledPropertyMetadata<bool>(true));
        UseLayoutRoundingProperty.OverrideMetadata<MapNavigator>(new StyledPropertyMetadata<bool>(true));

        PointerWheelChangedEvent.AddClassHandler<MapNavigator>(OnMouseWheelScrolled,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        RoutedCommand.RegisterClassBinding<MapNavigator>(new CommandBinding(IncreaseZoomCommand, OnZoomIn, CanZoomIn));
        RoutedCommand.RegisterClassBinding<MapNavigator>(new CommandBinding(DecreaseZoomCommand, OnZoomOut, CanZoomOut));
    }

    private static void OnMouseWheelScrolled(MapNavigator mapNavigator, PointerWheelEventArgs e)
    {
        // Any positive vertical delta zooms in by one level, whatever its size; zero or negative
        // zooms out. The event is only marked handled when the command can run, so at the zoom
        // limits it keeps bubbling.
        var cmd = e.Delta.Y > 0 ? IncreaseZoomCommand : DecreaseZoomCommand;
        if (cmd.CanExecute(e, mapNavigator))
        {
            cmd.Execute(e, mapNavigator);
            e.Handled = true;
        }
    }

    private static void CanZoomIn(object? sender, CanExecuteRoutedEventArgs e) =>
        e.CanExecute = ((MapNavigator)sender!).ZoomLevel < MaxZoom;

    private static void OnZoomIn(object? sender, ExecutedRoutedEventArgs e) => ((MapNavigator)sender!).InterpolatedZoom(e, +1);

    private static void CanZoomOut(object? sender, CanExecuteRoutedEventArgs e) =>
        e.CanExecute = ((MapNavigator)sender!).ZoomLevel > MinZoom;

    private static void OnZoomOut(object? sender, ExecutedRoutedEventArgs e) => ((MapNavigator)sender!).InterpolatedZoom(e, -1);

    private void InterpolatedZoom(ExecutedRoutedEventArgs e, int zoomDelta)
    {
        // The zoom is changed first, so the interpolation point and CentreTilePoint below are both
        // computed at the new level.
        SetCurrentValue(ZoomLevelProperty, ZoomLevel + zoomDelta);

        var interpolationPoint = e.Parameter switch {
            PointerEventArgs mouseEvent => GetTilePoint(mouseEvent),
            // The point's tile offset from the centre is scaled back to its pixel offset before the zoom.
            GeocodingPoint gp => CentreTilePoint + (GeographicTileSpaceConverter.GetTileLocation(gp, ZoomLevel).ToPoint() - CentreTilePoint) / Math.Pow(2, zoomDelta),
            _ => (Point?)null
        };
        // Commands without a pointer event or a GeocodingPoint parameter zoom about the current
        // centre and leave CentrePoint as it is.
        if (interpolationPoint is not { } point) return;

        // Tile coordinates double per zoom step, so a point d tiles from the centre moves to
        // 2^delta * d. Shifting the centre by d * (2^delta - 1) keeps the point under the cursor
        // fixed: zooming in by one with the cursor 2 tiles right of centre moves the centre 2
        // tiles right. CentreTilePoint is already computed at the new zoom level here.
        var difference = (point - CentreTilePoint) * (Math.Pow(2, zoomDelta) - 1);
        var clampMouseTilePoint = ClampMouseTilePoint(CentreTilePoint + difference, ZoomLevel);
        SetCurrentValue(CentrePointProperty,
            new GeocodingPoint(GeographicTileSpaceConverter.GetLongLat(clampMouseTilePoint.ToDVec2(), ZoomLevel)));
        // Refreshes CanZoomIn and CanZoomOut so bound controls notice when MinZoom or MaxZoom has
        // been reached.
        RoutedCommand.InvalidateRequerySuggested();
    }

    public GeocodingPoint GetGeocodingPoint(PointerEventArgs mouseEvent) =>
        new(GeographicTileSpaceConverter.GetLongLat(GetTilePoint(mouseEvent).ToDVec2(), ZoomLevel));

    public Point GetTilePoint(PointerEventArgs mouseEvent)
    {
        // This is measured from the mouse to the centre, so it is subtracted below. For example,
        // with 256-pixel tiles and the mouse 512 pixels right of centre, the result is the centre
        // tile point plus 2 on X.
        var vectorFromCentre = new Point(Bounds.Width / 2, Bounds.Height / 2) - mouseEvent.GetPosition(this);
        vectorFromCentre /= MapTile.Size;
        return CentreTilePoint - vectorFromCentre;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Default PointerUpdateKind is LeftButtonPressed. A drag only starts when the press lands
        // on this control itself, not on a child.
        if (e.GetCurrentPoint(null).Properties.PointerUpdateKind == default
            && IsPointerOver
            && Equals(e.Source))
        {
            // The start position and the centre are stored together so each move is computed from
            // the start rather than added up, which keeps rounding errors from piling up.
            _dragStart = (e.GetPosition(this), CentreTilePoint);
            e.Pointer.Capture(this);
            PseudoClasses.Set(DraggingPseudoClassName, true);
            e.Handled = true;
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (e.InitialPressMouseButton == MouseButton.Left)
        {
            _dragStart = default;
            e.Pointer.Capture(null);
            PseudoClasses.Set(DraggingPseudoClassName, false);
            e.Handled = true;
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Checking both capture and the pseudo-class keeps moves from panning when the pointer was
        // captured for some other purpose.
        if (!Equals(e.Pointer.Captured) || !PseudoClasses.Contains(DraggingPseudoClassName)) return;

        // The offset runs from the current position back to the start, so dragging right moves the
        // centre left and the map follows the pointer.
        var offset = _dragStart.Mouse - e.GetPosition(this);
        var newCentreTilePoint =
            ClampMouseTilePoint(_dragStart.Centre + offset / MapTile.Size, ZoomLevel).ToDVec2();

        var newPoint = GeographicTileSpaceConverter.GetLongLat(newCentreTilePoint, ZoomLevel);
        SetCurrentValue(CentrePointProperty, new GeocodingPoint(newPoint));
    }

    /// <summary>
    /// Cycles a tile point value to within the range of the zoom level. For example a rightwards move past the end of
    /// the world map will get moved to the beginning of the row along the left side, and vice versa.
    /// </summary>
    /// <param name="tilePoint">The tile space location to convert.</param>
    /// <param name="zoomLevel">The tile space zoom level.</param>
    /// <returns>The tile space location within bounds.</returns>
    public static Point ClampMouseTilePoint(Point tilePoint, int zoomLevel)
    {
        // For example, zoom 2 gives a max tile index of 3 and so 4 tiles per row. An X of 5.5
        // wraps to 1.5 and -0.5 wraps to 3.5. Y is clamped rather than wrapped because the map
        // does not repeat vertically.
        var tilesPerRow = GeographicTileSpaceConverter.GetMaxTileIndex(zoomLevel) + 1;

        var x = tilePoint.X;
        while (x > tilesPerRow) x -= tilesPerRow;
        while (x < 0) x += tilesPerRow;

        var y = tilePoint.Y.Clamp(0, tilesPerRow);
        return new Point(x, y);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        arrangeSize = base.ArrangeOverride(arrangeSize);

        var graphicalCentre = GetTilesToGraphicalCentre(arrangeSize);
        var centre = CentreTilePoint;

        // Half the control size in tiles is taken either side of the centre. Those corners can
        // fall off the map, so they are clamped before they are published.
        var northWest = GeographicTileSpaceConverter.GetLongLat((centre - graphicalCentre).ToDVec2(), ZoomLevel);
        var southEast = GeographicTileSpaceConverter.GetLongLat((centre + graphicalCentre).ToDVec2(), ZoomLevel);

        GeocodingBounds =
            new GeocodingBounds(GeocodingPoint.Clamp(northWest), GeocodingPoint.Clamp(southEast));
        return arrangeSize;
    }

    public override void Render(DrawingContext drawingContext)
    {
        drawingContext.DrawRectangle(Brushes.Transparent, null,
            new Rect(0, 0, Bounds.Width, Bounds.Height));

        DrawMapTiles(drawingContext);
    }

    private void DrawMapTiles(DrawingContext drawingContext)
    {
        var graphicalCentre = GetTilesToGraphicalCentre();
        var topLeft = CentreTilePoint - graphicalCentre;

        var visibleTileKeys = new HashSet<MapTileKey>(
            _mapTileProvider.GetMapTileKeys(GeocodingBounds, ZoomLevel));

        // This is lazy; UnionWith runs it, and GetMapTile is only called for keys that are not yet
        // known.
        var newTiles = visibleTileKeys
            .Except(_knownTiles.Select(mt => mt.Key))
            .Select(GetMapTile);
        _knownTiles.UnionWith(newTiles);

        var failedTileRects = new List<Rect>();
        // Status >= RanToCompletion means the task has finished, whether completed, cancelled or
        // faulted. Unfinished tiles are not drawn at all. Finished tiles that did not complete get
        // an outline.
        foreach (var knownTile in _knownTiles.Where(t => t.Image.Status >= TaskStatus.RanToCompletion
                                                         && visibleTileKeys.Contains(t.Key)))
        {
            var rawPosition = (new Point(knownTile.Key.X, knownTile.Key.Y) - topLeft) * MapTile.Size;
            // The small offset stops a value like 255.9999 that is really 256 from being floored
            // down a pixel, which would leave seams between tiles.
            var position = rawPosition + new Vector(0.001, 0.001);
            var tileRect = new Rect(
                Math.Floor(position.X),
                Math.Floor(position.Y),
                MapTile.Size,
                MapTile.Size);

            if (knownTile.Image.Status == TaskStatus.RanToCompletion)
                drawingContext.DrawImage(
                    knownTile.Image.Result!,
                    new Rect(knownTile.Image.Result!.Size),
                    tileRect);
            else
                failedTileRects.Add(tileRect);
        }

        // Outlines are drawn after all images so neighbouring tiles cannot paint over them.
        foreach (var rect in failedTileRects)
        {
            drawingContext.DrawRectangle(null, new Pen(Brushes.Red), rect);
        }
    }

    private MapTile GetMapTile(MapTileKey key)
    {
        var tile = _mapTileProvider.GetMapTile(key);
        // This has to be read on the UI thread. Continuations then run there, so the _knownTiles
        // and InvalidateVisual calls in them do not race with rendering.
        var mainTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();

        tile.Image.ContinueWith(_ => InvalidateVisual(), mainTaskScheduler);
        // The returned task is discarded; RetryTileAsync catches its own failures.
        tile.Image.ContinueWith(_ => { RetryTileAsync(tile); },
            default, TaskContinuationOptions.OnlyOnFaulted, mainTaskScheduler);

        return tile;
    }

    private async Task RetryTileAsync(MapTile tile)
    {
        var retries = 0;
        // The pre-increment means at most MaxTileRetries - 1 new attempts after the first failure.
        // Retrying stops once the control is unloaded.
        while (IsLoaded && ++retries < MaxTileRetries)
        {
            try
            {
                await Task.Delay(500);
                var newTile = _mapTileProvider.GetMapTile(tile.Key);
                await newTile.Image;
                // The old tile is only replaced once the new image has loaded, so a failed retry
                // keeps the old entry and OnZoomChanged can still remove it.
                _knownTiles.Remove(tile);
                _knownTiles.Add(newTile);
                InvalidateVisual();
                return;
            }
            catch
            {
                // ignored
            }
        }
    }

    /// <summary>
    /// Used when no default provider is set. Every key gets the same blank bordered bitmap,
    /// rendered once.
    /// </summary>
    internal class BlankTileProvider : MapTileProvider
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BlankTileProvider"/> class.
        /// </summary>
        public BlankTileProvider() : base(null)
        {
            var bounds = new Rect(0, 0, MapTile.Size, MapTile.Size);
            var border = new Border {
                Background = Brushes.WhiteSmoke,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Width = bounds.Width,
                Height = bounds.Height
            };
            var renderBitmap = new RenderTargetBitmap(new PixelSize((int)bounds.Width, (int)bounds.Height), new Vector(96, 96));
            border.Measure(bounds.Size);
            border.Arrange(bounds);
            renderBitmap.Render(border);
            _tileTask = Task.FromResult<Bitmap>(renderBitmap);
        }

        public static BlankTileProvider Instance { get; } = new();

        private readonly Task<Bitmap> _tileTask;

        protected override Task<Bitmap> DownloadTileImageAsync(MapTileKey key) => _tileTask;
    }
}
