/*
 * Base class for adorners that sit on one edge or corner of a selected map area, chosen by a grip
 * direction that is fixed at construction. It rotates the area's screen rectangle so that every
 * grip can be laid out as if it were the top edge or the top-left corner. It also builds a cursor
 * from the subclass's drawing, turned to point along the grip and kept in step with the area's
 * current rotation.
 */
using Avalonia;
using Avalonia.Media;
using Eltador.AvaloniaTheme;

namespace Eltador.MapNavigator
{
    public abstract class MapAreaAdorner : MapElementAdorner<MapAreaSelect>
    {
        #region Fields

        private ResizeGripDirection _direction;

        #endregion


        #region Public properties

        /// <summary>
        /// Exposed as a direct property so that bindings and styles can read it; only the
        /// constructor sets it.
        /// </summary>
        public ResizeGripDirection Direction
        {
            get { return _direction; }
            private set { SetAndRaise(DirectionProperty, ref _direction, value); }
        }

        #endregion


        #region Properties

        private static readonly DirectProperty<MapAreaAdorner, ResizeGripDirection> DirectionProperty =
            AvaloniaProperty.RegisterDirect<MapAreaAdorner, ResizeGripDirection>(
                nameof(Direction), o => o.Direction, unsetValue: ResizeGripDirection.None);

        #endregion


        #region Constructor

        protected MapAreaAdorner(MapAreaSelect adornedElement, ResizeGripDirection gripDirection) : base(adornedElement)
        {
            Direction = gripDirection;
        }

        #endregion


        #region Protected methods

        /// <summary>
        /// Returns null when the area has no screen rectangle. Otherwise the rectangle is
        /// re-anchored at the corner that the grip's rotation carries to the top-left, and it has
        /// its width and height swapped for quarter turns. After rotating about that anchor, it
        /// covers the original area again. For example, a 100×40 area with a Right grip becomes a
        /// 40×100 rectangle at the top-right corner, turned 90 degrees. The area's own transform is
        /// applied after this rotation.
        /// </summary>
        protected RectangleGeometry? GetAreaLocalRectangle()
        {
            var screenArea = AdornedElement.GetAreaScreenRectangle();
            if(screenArea == null)
            {
                return null;
            }

            var rotatedScreenRect = Direction switch
            {
                ResizeGripDirection.TopRight or ResizeGripDirection.Right => new(
                    screenArea.Rect.TopRight, new Size(screenArea.Rect.Height, screenArea.Rect.Width)),
                ResizeGripDirection.BottomRight or ResizeGripDirection.Bottom => new(screenArea.Rect.BottomRight,
                    screenArea.Rect.Size),
                ResizeGripDirection.BottomLeft or ResizeGripDirection.Left => new(screenArea.Rect.BottomLeft,
                    new Size(screenArea.Rect.Height, screenArea.Rect.Width)),
                _ => screenArea.Rect
            };

            var rectTransform = new TransformGroup();
            rectTransform.Children.Add(new RotateTransform(Direction switch
            {
                ResizeGripDirection.TopRight or ResizeGripDirection.Right => 90,
                ResizeGripDirection.BottomRight or ResizeGripDirection.Bottom => 180,
                ResizeGripDirection.BottomLeft or ResizeGripDirection.Left => 270,
                _ => 0
            }, rotatedScreenRect.X, rotatedScreenRect.Y));
            // Added after the rotation so that the grip-local frame is rotated first and then
            // placed with the area's transform.
            rectTransform.Children.Add(screenArea.Transform);

            return new RectangleGeometry(rotatedScreenRect) {Transform = rectTransform};
        }

        /// <summary>
        /// The icon turns clockwise in 45-degree steps starting from the Right grip; for example,
        /// Bottom gives 90 and TopLeft gives 225. It is then turned by the area's rotation. That
        /// angle stays bound to the element, so later rotations of the area also turn the cursor.
        /// </summary>
        protected override DynamicCursor? CreateCursor()
        {
            var cursorIcon = new DrawingImage(CursorDrawing);
            var cursorTransform = new RotateTransform(Direction switch
            {
                ResizeGripDirection.Right => 0,
                ResizeGripDirection.BottomRight => 45,
                ResizeGripDirection.Bottom => 90,
                ResizeGripDirection.BottomLeft => 135,
                ResizeGripDirection.Left => 180,
                ResizeGripDirection.TopLeft => 225,
                ResizeGripDirection.Top => 270,
                ResizeGripDirection.TopRight => 315,
                _ => 0
            });
            RotateTransform areaTransform = new RotateTransform();
            areaTransform.Bind(RotateTransform.AngleProperty, AdornedElement.GetObservable(MapAreaSelect.CurrentAreaRotationProperty));

            // The image is a square whose side is the icon's larger dimension.
            var cursorSize = System.Math.Max(cursorIcon.Size.Width, cursorIcon.Size.Height);

            // The cursor is tied to the window that hosts the adorned element.
            var cursor = new DynamicCursor((Avalonia.Controls.Window) EltadorWindow.GetWindow(AdornedElement))
            {
                Content = new Avalonia.Controls.Image
                {
                    Source = cursorIcon,
                    Width = cursorSize,
                    Height = cursorSize,
                    RenderTransform = new TransformGroup {Children = {cursorTransform, areaTransform}}
                }
            };

            return cursor;
        }

        #endregion
    }
}
