using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace Eltador.AvaloniaTheme
{
    /// <summary>
    /// A cursor drawn by a control: while shown, the system cursor is hidden over the given control
    /// and the content is drawn centred on the pointer on the owner's overlay layer.
    /// </summary>
    public class DynamicCursor
    {
        private static readonly Cursor NoCursor = new(StandardCursorType.None);

        private readonly Window _owner;

        public DynamicCursor(Window owner)
        {
            _owner = owner;
        }

        public Control? Content { get; set; }

        /// <param name="over">The control over which the system cursor is hidden.</param>
        /// <param name="position">The pointer position relative to the owner.</param>
        public void Show(InputElement over, Point position)
        {
            var layer = OverlayLayer.GetOverlayLayer(_owner);
            if(Content == null || layer == null)
            {
                return;
            }

            over.Cursor = NoCursor;
            Content.IsHitTestVisible = false;
            if(Content.Parent == null)
            {
                layer.Children.Add(Content);
            }

            Content.Measure(Size.Infinity);
            Canvas.SetLeft(Content, position.X - Content.DesiredSize.Width / 2);
            Canvas.SetTop(Content, position.Y - Content.DesiredSize.Height / 2);
        }

        public void Hide(InputElement over)
        {
            over.Cursor = null;
            if(Content != null)
            {
                OverlayLayer.GetOverlayLayer(_owner)?.Children.Remove(Content);
            }
        }
    }
}
