using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Eltador.AvaloniaTheme;

namespace Eltador.MapNavigator;

/// <summary>
/// A grip of a <see cref="MapElement"/>: a visual child covering the element that turns pointer
/// drags into changes of the element, confirmed on release and cancelled by Escape.
/// </summary>
public abstract class MapElementAdornerBase : Control
{
    /// <summary>
    /// Executed from the adorner when a drag ends; the element's class binding commits the change.
    /// </summary>
    public static RoutedCommand ConfirmMapTransformEvent { get; } = new("ConfirmMapTransform", null);

    public static readonly StyledProperty<Drawing?> CursorDrawingProperty =
        AvaloniaProperty.Register<MapElementAdornerBase, Drawing?>(nameof(CursorDrawing));

    private IPointer? _capturedPointer;
    private DynamicCursor? _cursor;
    private bool _cursorCreated;

    protected MapElementAdornerBase()
    {
        // The adorner must be focusable for Focus() in StartDrag to route Escape to OnKeyDown.
        Focusable = true;
    }

    /// <summary>
    /// The picture of the cursor shown over the adorner; set by the theme.
    /// </summary>
    public Drawing? CursorDrawing
    {
        get => GetValue(CursorDrawingProperty);
        set => SetValue(CursorDrawingProperty, value);
    }

    protected bool PointerCaptured => _capturedPointer != null;

    protected virtual DynamicCursor? CreateCursor() => null;

    protected virtual void StartDrag(PointerPressedEventArgs e)
    {
        _capturedPointer = e.Pointer;
        e.Pointer.Capture(this);
        Focus();
    }

    protected abstract void OnCancelDrag();

    protected override void OnPointerEntered(PointerEventArgs e)
    {
        base.OnPointerEntered(e);
        // The cursor is created on the first entry only. The flag keeps a null result from being
        // retried.
        if(!_cursorCreated)
        {
            _cursorCreated = true;
            _cursor = CreateCursor();
        }

        UpdateCursor(e, true);
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        UpdateCursor(e, false);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        UpdateCursor(e, IsPointerOver);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only the left button starts a drag. Other buttons pass through unhandled.
        if(e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            StartDrag(e);
            e.Handled = true;
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if(PointerCaptured)
        {
            // Capture is released before the confirm command runs, and the cursor is updated after
            // it, once capture no longer keeps it shown.
            EndDrag();
            ConfirmMapTransformEvent.Execute(null, this);
            UpdateCursor(e, IsPointerOver);
            e.Handled = true;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if(e.Key == Key.Escape && PointerCaptured)
        {
            // Escape acts only during a drag. It rolls the change back and confirms nothing, and a
            // later release finds no capture and confirms nothing either.
            OnCancelDrag();
            EndDrag();
            e.Handled = true;
        }
    }

    private void EndDrag()
    {
        var pointer = _capturedPointer;
        // The field is cleared before capture is released, so anything reached from releasing
        // capture already sees no drag.
        _capturedPointer = null;
        pointer?.Capture(null);
    }

    private void UpdateCursor(PointerEventArgs e, bool pointerOver)
    {
        var window = TopLevel.GetTopLevel(this);
        if(_cursor == null || window == null)
        {
            return;
        }

        // While captured, the cursor stays shown even when the pointer leaves the adorner.
        if(pointerOver || PointerCaptured)
        {
            _cursor.Show(this, e.GetPosition(window));
        }
        else
        {
            _cursor.Hide(this);
        }
    }
}

public abstract class MapElementAdorner<T> : MapElementAdornerBase where T : MapElement
{
    protected MapElementAdorner(T adornedElement)
    {
        AdornedElement = adornedElement;
    }

    public T AdornedElement { get; }
}
