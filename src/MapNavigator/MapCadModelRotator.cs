using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Eltador.AvaloniaTheme;
using Eltador.ExtensionMethods;

namespace Eltador.MapNavigator;

/// <summary>
/// The round handle just outside the top edge of a model outline that turns the model about its
/// centre.
/// </summary>
public class MapCadModelRotator : MapElementAdorner<MapCadModelOutline>
{
    private const double HandleRadius = 8;

    private (Vector offset, double rotation) _dragStart;

    public MapCadModelRotator(MapCadModelOutline adornedElement) : base(adornedElement)
    {
    }

    /// <summary>
    /// The translation of the model-centre transform is the model centre in pixels.
    /// </summary>
    private Point? ModelPixelCenter =>
        AdornedElement.TryGetModelCenterTransform(out var transform)
            ? new Point(transform.Value.M31, transform.Value.M32)
            : null;

    public override void Render(DrawingContext drawingContext)
    {
        var outlineBounds = AdornedElement.OutlinePixelBounds;
        // Nothing is drawn until the outline has bounds and a centre transform.
        if(outlineBounds == default || !AdornedElement.TryGetModelCenterTransform(out var transform))
        {
            return;
        }

        // The rotation comes before the centre transform, so the handle turns with the model about
        // its centre.
        var handleTransform = new RotateTransform(AdornedElement.CurrentModelRotation).Value * transform.Value;
        using(drawingContext.PushTransform(handleTransform))
        {
            // The handle's centre sits two radii (16 px) above the outline top, leaving one radius
            // of gap.
            drawingContext.DrawEllipse(Brushes.White, new Pen(Brushes.Black),
                new Point(0, outlineBounds.Top - HandleRadius * 2), HandleRadius, HandleRadius);
        }
    }

    protected override void StartDrag(PointerPressedEventArgs e)
    {
        base.StartDrag(e);
        // The committed rotation is stored so each move sets start plus total angle, not
        // accumulating deltas. OnCancelDrag also restores it.
        _dragStart = (e.GetPosition(this) - ModelPixelCenter!.Value, AdornedElement.ModelRotation);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if(PointerCaptured)
        {
            AdornedElement.AdjustModelRotation(_dragStart.rotation,
                _dragStart.offset.AngleTo(e.GetPosition(this) - ModelPixelCenter!.Value));
        }
    }

    /// <summary>
    /// A delta of 0 puts the model back at the rotation it had when the drag started.
    /// </summary>
    protected override void OnCancelDrag() => AdornedElement.AdjustModelRotation(_dragStart.rotation, 0);

    protected override DynamicCursor? CreateCursor() =>
        new((Window)EltadorWindow.GetWindow(AdornedElement)!)
        {
            Content = new Image { Source = new DrawingImage(CursorDrawing!), Stretch = Stretch.None }
        };
}
