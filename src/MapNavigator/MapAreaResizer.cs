/*
 * Draws one resize grip of a map area selection and turns pointer drags on it into size changes of
 * the area. A press records the pointer position, the area centre and the area size. Each pointer
 * move, and each Alt press or release, recomputes the size from that start state and the pixel
 * offset since the press, so resizes never accumulate. Holding Alt switches to symmetric resizing.
 * An alert sounds when the pointer leaves the bounds or a size is rejected, but only on the change
 * from a valid state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Eltador.AvaloniaTheme;
using Eltador.SiteContext.Geocoding;
using System;

namespace Eltador.MapNavigator
{
    public class MapAreaResizer : MapAreaAdorner
    {
        #region Fields

        /// <summary>
        /// Captured at press in this control's coordinates; every resize during the drag is
        /// computed relative to these values.
        /// </summary>
        private (Point pixelOffset, GeocodingPoint areaCenter, Size areaSize) _dragStart;

        private bool _withinBounds;
        private bool _clamped;

        /// <summary>
        /// The drag is valid while the pointer is in bounds and the last resize was accepted.
        /// Alerts fire only when this changes from true to false.
        /// </summary>
        private bool ResizeValid => !_clamped && _withinBounds;

        #endregion

        /// <summary>
        /// Holds the last pointer position of the drag, so that an Alt change can redo the resize
        /// without the pointer moving.
        /// </summary>
        private Point? _currentDragPosition;

        /// <summary>
        /// Defaults to Standard. Alt down switches it to Symmetric, and Alt up switches it back.
        /// </summary>
        private MapAreaResizeBehavior _resizeBehavior;

        #region Avalonia properties

        public static readonly StyledProperty<IBrush?> BrushProperty =
            GeometryDrawing.BrushProperty.AddOwner<MapAreaResizer>();

        public static readonly StyledProperty<IPen?> PenProperty =
            GeometryDrawing.PenProperty.AddOwner<MapAreaResizer>();

        public static readonly StyledProperty<double> ThicknessProperty =
            AvaloniaProperty.Register<MapAreaResizer, double>(nameof(Thickness), 2);

        /// <summary>
        /// Sets both the size of the transparent hit region and the arm length of the corner grips.
        /// </summary>
        public static readonly StyledProperty<double> HitZoneThicknessProperty =
            AvaloniaProperty.Register<MapAreaResizer, double>(nameof(HitZoneThickness), 24);

        /// <summary>
        /// An extra gap at each end of a side bar, added to the hit zone, so that side bars stay
        /// clear of the corner grips.
        /// </summary>
        public static readonly StyledProperty<double> CornerSpacingProperty =
            AvaloniaProperty.Register<MapAreaResizer, double>(nameof(CornerSpacing), 20);


        public IBrush? Brush
        {
            get => GetValue(BrushProperty);
            set => SetValue(BrushProperty, value);
        }

        public IPen? Pen
        {
            get => GetValue(PenProperty);
            set => SetValue(PenProperty, value);
        }

        public double Thickness
        {
            get => GetValue(ThicknessProperty);
            set => SetValue(ThicknessProperty, value);
        }

        public double HitZoneThickness
        {
            get => GetValue(HitZoneThicknessProperty);
            set => SetValue(HitZoneThicknessProperty, value);
        }

        public double CornerSpacing
        {
            get => GetValue(CornerSpacingProperty);
            set => SetValue(CornerSpacingProperty, value);
        }

        #endregion


        static MapAreaResizer()
        {
            // A change to any of these values redraws the grip.
            AffectsRender<MapAreaResizer>(BrushProperty, PenProperty, ThicknessProperty, HitZoneThicknessProperty,
                CornerSpacingProperty);

            BrushProperty.OverrideDefaultValue<MapAreaResizer>(Brushes.Black);
            PenProperty.OverrideDefaultValue<MapAreaResizer>(null);
        }

        public MapAreaResizer(MapAreaSelect adornedElement, ResizeGripDirection gripDirection) :
            base(adornedElement, gripDirection)
        { }


        #region public methods

        /// <summary>
        /// Drawing happens in the rotated frame from GetAreaLocalRectangle, so each side is drawn
        /// as the top edge and each corner as the top-left corner. The transparent rectangles give
        /// the grip a pointer hit area that is wider than the visible bar.
        /// </summary>
        public override void Render(DrawingContext drawingContext)
        {
            var rectangle = GetAreaLocalRectangle();
            if(rectangle == null)
            {
                return;
            }

            var rotatedRect = rectangle.Rect;
            using var transformState = drawingContext.PushTransform(rectangle.Transform.Value);

            var penThickness = Pen?.Thickness ?? 0;
            var actualThickness = Thickness + penThickness;

            switch (Direction)
            {
                case ResizeGripDirection.Top:
                case ResizeGripDirection.Right:
                case ResizeGripDirection.Bottom:
                case ResizeGripDirection.Left:
                    // Side bars are inset at both ends by the hit zone, the corner spacing and the
                    // pen thickness. With the defaults and no pen, the inset is 24 + 20 = 44, so a
                    // 200-pixel edge gives a 112-pixel bar, and an edge of 88 pixels or less draws
                    // nothing.
                    var lateralOffset = HitZoneThickness + CornerSpacing + penThickness;
                    var sideTopLeft = rotatedRect.TopLeft + new Vector(lateralOffset, 0);
                    var sideWidth = rotatedRect.Width - lateralOffset * 2;
                    if(sideWidth <= 0)
                    {
                        return;
                    }

                    drawingContext.DrawRectangle(Brush, Pen,
                        new(sideTopLeft + new Vector(0, penThickness), new Size(sideWidth, actualThickness)));
                    // The hit strip is centred on the edge line, so half of it lies outside the
                    // area.
                    drawingContext.DrawRectangle(Brushes.Transparent, null,
                        new(sideTopLeft + new Vector(0, -HitZoneThickness / 2), new Size(sideWidth, HitZoneThickness)));
                    break;

                case ResizeGripDirection.TopLeft:
                case ResizeGripDirection.TopRight:
                case ResizeGripDirection.BottomRight:
                case ResizeGripDirection.BottomLeft:
                {
                    // Clipping to the top-left quarter of the rotated area stops the L shape from
                    // reaching past half of the area's width or height.
                    var clipGeometry =
                        new RectangleGeometry(new Rect(rotatedRect.TopLeft, rotatedRect.Size / 2));
                    using var clipState = drawingContext.PushGeometryClip(clipGeometry);

                    var cornerLocation = rotatedRect.TopLeft + new Vector(penThickness, penThickness);
                    // The L shape is the union of a horizontal bar and a vertical bar. Each is
                    // HitZoneThickness long and Thickness plus the pen thickness thick.
                    drawingContext.DrawGeometry(Brush, Pen,
                        new CombinedGeometry(
                            new RectangleGeometry(new Rect(cornerLocation,
                                new Size(HitZoneThickness, actualThickness))),
                            new RectangleGeometry(new Rect(cornerLocation,
                                new Size(actualThickness, HitZoneThickness)))));
                    drawingContext.DrawRectangle(Brushes.Transparent, null,
                        new Rect(rotatedRect.TopLeft, new Size(HitZoneThickness, HitZoneThickness)));
                    break;
                }
            }
        }

        #endregion


        #region Protected methods

        /// <summary>
        /// Clearing the remembered pointer means an Alt press before the first move does nothing.
        /// The drag starts out counted as within bounds.
        /// </summary>
        protected override void StartDrag(PointerPressedEventArgs e)
        {
            base.StartDrag(e);
            _dragStart = (e.GetPosition(this), AdornedElement.AreaCentre, AdornedElement.AreaSize);
            _currentDragPosition = null;
            _withinBounds = true;
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            UpdateDrag(e.GetPosition(this));
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);

            switch (e.Key)
            {
                case Key.LeftAlt:
                case Key.RightAlt:
                    _resizeBehavior = MapAreaResizeBehavior.Standard;
                    UpdateDrag(null);
                    break;
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            switch (e.Key)
            {
                case Key.LeftAlt:
                case Key.RightAlt:
                    _resizeBehavior = MapAreaResizeBehavior.Symmetric;
                    UpdateDrag(null);
                    break;
            }
        }

        private void UpdateDrag(Point? mousePoint)
        {
            // Nothing happens without pointer capture, or when the call has no point and the
            // pointer has not yet moved during this drag.
            if(!PointerCaptured || mousePoint == null && _currentDragPosition == null)
            {
                return;
            }

            if (mousePoint == null)
            {
                mousePoint = _currentDragPosition;
            }
            else
            {
                _currentDragPosition = mousePoint;
            }

            // Outside the bounds, no resize is requested, so the area keeps its last size and only
            // the flag changes.
            var withinBounds = Bounds.Contains(mousePoint.Value);
            if(!withinBounds && ResizeValid)
            {
                SystemSounds.PlayAlert();
            }

            _withinBounds = withinBounds;
            if(_withinBounds)
            {
                // The delta is measured from the press point. For example, a press at (10,10) and
                // a move to (30,15) passes (20,5).
                UpdateAreaSize(mousePoint.Value - _dragStart.pixelOffset);
            }
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            // With the bounds flag cleared, ResizeValid is false, so no alert can fire until the
            // next drag starts.
            _dragStart = default;
            _withinBounds = false;
        }

        protected override void OnCancelDrag()
        {
            // Passes a zero delta, so the area is recomputed from the centre and size recorded at
            // the press.
            UpdateAreaSize(new Point(0, 0));
        }

        #endregion


        #region Private methods

        private void UpdateAreaSize(Point pixelDelta)
        {
            // A false result marks the drag as clamped, which keeps ResizeValid false until a
            // later resize succeeds.
            var resizeValid = AdornedElement.AdjustAreaScreenSize(_dragStart.areaCenter, _dragStart.areaSize, pixelDelta,
                Direction, _resizeBehavior);

            if(!resizeValid && ResizeValid)
            {
                SystemSounds.PlayAlert();
            }

            _clamped = !resizeValid;
        }

        #endregion
    }
}
