/*
 * Rotates a map area when the user drags just outside one of its corners. Render draws an
 * invisible L-shaped hit zone at the corner in the area's rotated frame. StartDrag stores the
 * pointer's offset from the rotation center and the starting rotation, and captured moves turn the
 * angle from that offset into a new rotation.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Eltador.AvaloniaTheme;

namespace Eltador.MapNavigator;

public class MapAreaRotator : MapAreaAdorner
{
    public static readonly StyledProperty<double> HitZoneThicknessProperty =
        MapAreaResizer.HitZoneThicknessProperty.AddOwner<MapAreaRotator>();

    /// <summary>
    /// Pointer offset from the rotation center and the area's rotation at press time; cleared on
    /// release.
    /// </summary>
    private (Vector offset, double rotation) _dragStart;

    public MapAreaRotator(MapAreaSelect adornedElement, ResizeGripDirection gripDirection) : base(adornedElement,
        gripDirection)
    {
    }

    public double HitZoneThickness
    {
        get => GetValue(HitZoneThicknessProperty);
        set => SetValue(HitZoneThicknessProperty, value);
    }

    /// <summary>
    /// Null when there is no area rectangle or its transform is not a RotateTransform.
    /// </summary>
    private Point? AreaPixelCenter 
        => AdornedElement.GetAreaScreenRectangle()?.Transform 
            is RotateTransform { CenterX: var centerX, CenterY: var centerY } ? new Point(centerX, centerY) : null;

    public override void Render(DrawingContext drawingContext)
    {
        // Only the four corner grips get a rotation zone; other directions draw nothing.
        switch (Direction)
        {
            case ResizeGripDirection.TopLeft:
            case ResizeGripDirection.TopRight:
            case ResizeGripDirection.BottomRight:
            case ResizeGripDirection.BottomLeft:
                break;
            default:
                return;
        }

        var areaLocalRectangle = GetAreaLocalRectangle();

        if (areaLocalRectangle == null)
        {
            return;
        }

        var localBounds = areaLocalRectangle.Rect;
        var hitZoneSize = new Size(HitZoneThickness, HitZoneThickness);
        // Shifted up and left by the thickness: with thickness 10 and a top-left of (100, 50), the
        // zone starts at (90, 40), with arms of 20x10 and 10x20.
        var hitZonePoint = new Point(localBounds.TopLeft.X - hitZoneSize.Width,
            localBounds.TopLeft.Y - hitZoneSize.Height);

        using (drawingContext.PushTransform(areaLocalRectangle.Transform.Value))
        using (drawingContext.PushGeometryClip(new RectangleGeometry(new Rect(hitZonePoint, hitZoneSize + localBounds.Size / 2))))
        {
            drawingContext.DrawGeometry(Brushes.Transparent, null, new CombinedGeometry(
                new RectangleGeometry(new Rect(hitZonePoint, new Size(HitZoneThickness * 2, HitZoneThickness))),
                new RectangleGeometry(new Rect(hitZonePoint, new Size(HitZoneThickness, HitZoneThickness * 2)))));
        }
    }

    protected override void StartDrag(PointerPressedEventArgs e)
    {
        base.StartDrag(e);

        _dragStart = (e.GetPosition(this) - AreaPixelCenter!.Value, AdornedElement.AreaRotation);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        if (ReferenceEquals(e.Pointer.Captured, this))
        {
            UpdateAreaRotation(e.GetPosition(this) - AreaPixelCenter!.Value);
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        _dragStart = default;
    }

    protected override void OnCancelDrag()
    {
        // Passing the start offset gives a zero angle, which restores the rotation recorded at
        // drag start.
        UpdateAreaRotation(_dragStart.offset);
    }

    private void UpdateAreaRotation(Vector toMousePosition)
    {
        AdornedElement.AdjustAreaRotation(_dragStart.rotation, _dragStart.offset.AngleTo(toMousePosition));
    }
}
