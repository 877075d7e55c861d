using Avalonia;
using Avalonia.Data;
using Avalonia.Media;
using Eltador.AvaloniaTheme;
using Eltador.ExtensionMethods;
using Eltador.Maps;
using Eltador.SiteContext;
using Eltador.SiteContext.Geocoding;

namespace Eltador.MapNavigator;

public enum MapAreaResizeBehavior
{
    /// <summary>
    /// The side opposite the dragged one stays where it is.
    /// </summary>
    Standard,

    /// <summary>
    /// Both sides move and the centre stays where it is.
    /// </summary>
    Symmetric
}

/// <summary>
/// A rotated rectangle on the map, sized in metres, with grips to resize and rotate it. It draws
/// nothing itself.
/// </summary>
public class MapAreaSelect : MapElement
{
    /// <summary>
    /// The smallest width and height of the area, in metres.
    /// </summary>
    public const double MinimumAreaSize = 10;

    public static readonly StyledProperty<GeocodingPoint> AreaCentreProperty =
        AvaloniaProperty.Register<MapAreaSelect, GeocodingPoint>(nameof(AreaCentre));

    public static readonly StyledProperty<Size> AreaSizeProperty =
        AvaloniaProperty.Register<MapAreaSelect, Size>(nameof(AreaSize));

    public static readonly StyledProperty<double> AreaRotationProperty =
        AvaloniaProperty.Register<MapAreaSelect, double>(nameof(AreaRotation), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<double> CurrentAreaRotationProperty =
        AvaloniaProperty.Register<MapAreaSelect, double>(nameof(CurrentAreaRotation));

    private readonly List<MapAreaAdorner> _grips = new();

    static MapAreaSelect()
    {
        AreaRotationProperty.Changed.AddClassHandler<MapAreaSelect>((s, e) =>
            s.CurrentAreaRotation = s.AreaRotation);
        AreaCentreProperty.Changed.AddClassHandler<MapAreaSelect>((s, _) => s.InvalidateGrips());
        AreaSizeProperty.Changed.AddClassHandler<MapAreaSelect>((s, _) => s.InvalidateGrips());
        CurrentAreaRotationProperty.Changed.AddClassHandler<MapAreaSelect>((s, _) => s.InvalidateGrips());

        RoutedCommand.RegisterClassBinding<MapAreaSelect>(new CommandBinding(MapElementAdornerBase.ConfirmMapTransformEvent,
            (s, _) => ((MapAreaSelect)s!).AreaRotation = ((MapAreaSelect)s!).CurrentAreaRotation, null));
    }

    public MapAreaSelect()
    {
        foreach(var direction in new[] { ResizeGripDirection.TopLeft, ResizeGripDirection.TopRight,
                    ResizeGripDirection.BottomRight, ResizeGripDirection.BottomLeft })
        {
            _grips.Add(new MapAreaRotator(this, direction));
        }

        foreach(var direction in Enum.GetValues<ResizeGripDirection>().Skip(1))
        {
            _grips.Add(new MapAreaResizer(this, direction));
        }

        VisualChildren.AddRange(_grips);
    }

    /// <summary>
    /// The centre of the area.
    /// </summary>
    public GeocodingPoint AreaCentre
    {
        get => GetValue(AreaCentreProperty);
        set => SetValue(AreaCentreProperty, value);
    }

    /// <summary>
    /// The size of the area in metres: the width along its own x, the height along its y.
    /// </summary>
    public Size AreaSize
    {
        get => GetValue(AreaSizeProperty);
        set => SetValue(AreaSizeProperty, value);
    }

    /// <summary>
    /// The committed rotation in degrees, clockwise.
    /// </summary>
    public double AreaRotation
    {
        get => GetValue(AreaRotationProperty);
        set => SetValue(AreaRotationProperty, value);
    }

    /// <summary>
    /// The rotation shown while the area is being turned; follows <see cref="AreaRotation"/>.
    /// </summary>
    public double CurrentAreaRotation
    {
        get => GetValue(CurrentAreaRotationProperty);
        set => SetValue(CurrentAreaRotationProperty, value);
    }

    protected override void OnMapStatusChanged() => InvalidateGrips();

    private void InvalidateGrips()
    {
        foreach(var grip in _grips)
        {
            grip.InvalidateVisual();
        }
    }

    /// <summary>
    /// The unrotated pixel rectangle of the area, turned by its rotation about its centre; null
    /// when the element is not on a map.
    /// </summary>
    public RectangleGeometry? GetAreaScreenRectangle()
    {
        if(!TryGetRenderTransform(AreaCentre, out var transform))
        {
            return null;
        }

        var centre = new Point(transform.Value.M31, transform.Value.M32);
        var metresPerPixel = GeographicTileSpaceConverter.MetresPerPixel(AreaCentre.Latitude, ZoomLevel);
        var size = AreaSize / metresPerPixel;
        return new RectangleGeometry(new Rect(centre.X - size.Width / 2, centre.Y - size.Height / 2, size.Width, size.Height))
        {
            Transform = new RotateTransform(CurrentAreaRotation, centre.X, centre.Y)
        };
    }

    public void AdjustAreaRotation(double baseRotation, double rotationDelta)
    {
        CurrentAreaRotation = baseRotation + rotationDelta;
    }

    /// <summary>
    /// Resizes the area from its start centre and size by dragging the given side or corner by a
    /// pixel delta. Returns false when a side was clamped to the minimum size.
    /// </summary>
    public bool AdjustAreaScreenSize(GeocodingPoint startCentre, Size startSize, Point pixelDelta,
        ResizeGripDirection direction, MapAreaResizeBehavior behavior)
    {
        var rotation = Matrix.CreateRotation(CurrentAreaRotation * Math.PI / 180);
        var localDelta = pixelDelta.Transform(rotation.Invert());
        var metresPerPixel = GeographicTileSpaceConverter.MetresPerPixel(startCentre.Latitude, ZoomLevel);
        var (signX, signY) = direction switch
        {
            ResizeGripDirection.Top => (0, -1),
            ResizeGripDirection.TopRight => (1, -1),
            ResizeGripDirection.Right => (1, 0),
            ResizeGripDirection.BottomRight => (1, 1),
            ResizeGripDirection.Bottom => (0, 1),
            ResizeGripDirection.BottomLeft => (-1, 1),
            ResizeGripDirection.Left => (-1, 0),
            ResizeGripDirection.TopLeft => (-1, -1),
            _ => (0, 0)
        };
        var sides = behavior == MapAreaResizeBehavior.Symmetric ? 2 : 1;
        var width = startSize.Width + signX * localDelta.X * metresPerPixel * sides;
        var height = startSize.Height + signY * localDelta.Y * metresPerPixel * sides;
        var valid = width >= MinimumAreaSize && height >= MinimumAreaSize;
        width = Math.Max(width, MinimumAreaSize);
        height = Math.Max(height, MinimumAreaSize);

        var centre = startCentre;
        if(behavior == MapAreaResizeBehavior.Standard)
        {
            // The centre moves half the change towards the dragged side, so the opposite side stays.
            var localShift = new Point(signX * (width - startSize.Width), signY * (height - startSize.Height))
                             / (2 * metresPerPixel);
            var tileShift = localShift.Transform(rotation) / MapTile.Size;
            var tileLocation = GeographicTileSpaceConverter.GetTileLocation(startCentre, ZoomLevel).ToPoint() + tileShift;
            centre = new GeocodingPoint(GeographicTileSpaceConverter.GetLongLat(tileLocation.ToDVec2(), ZoomLevel));
        }

        AreaCentre = centre;
        AreaSize = new Size(width, height);
        return valid;
    }
}
