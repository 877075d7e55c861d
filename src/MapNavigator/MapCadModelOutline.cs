/*
 * Draws a CAD model's footprint outlines on the map as a cached bitmap placed at a geographic
 * centre, with a rotation handle as a visual child. The bitmap is rebuilt when the outlines or
 * stroke change, or when the zoom changes, at the current zoom's metres-per-pixel scale. Render
 * centres the bitmap, rotates it by CurrentModelRotation and applies the map transform for
 * ModelCenter. CurrentModelRotation is a live preview set by AdjustModelRotation, and
 * ModelRotation is the committed value written when the confirm-transform command arrives. The
 * rotator's :pointerover class is mirrored onto this element as a pseudo-class.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Rendering;
using Avalonia.Threading;
using Eltador.AvaloniaTheme;
using Eltador.SiteContext;
using Eltador.SiteContext.Geocoding;
using Eltador.ViewModels.SiteContext;
using GlmSharp;
using Image = Avalonia.Controls.Image;

namespace Eltador.MapNavigator;

[PseudoClasses(PointerOverRotatorPseudoClassName)]
public class MapCadModelOutline : MapElement, ICustomHitTest
{
    public const string PointerOverRotatorPseudoClassName = ":pointeroverrotator";

    public static readonly StyledProperty<GeocodingPoint> ModelCenterProperty = AvaloniaProperty.Register<MapCadModelOutline, GeocodingPoint>(nameof(ModelCenter), defaultBindingMode: BindingMode.OneWay);

    public static readonly StyledProperty<ICadModelOutlines> ModelOutlinesProperty = AvaloniaProperty.Register<MapCadModelOutline, ICadModelOutlines>(nameof(ModelOutlines), defaultBindingMode: BindingMode.OneWay);

    public static readonly StyledProperty<IBrush> FillProperty = Shape.FillProperty.AddOwner<MapCadModelOutline>();

    public static readonly StyledProperty<Pen> StrokeProperty = AvaloniaProperty.Register<MapCadModelOutline, Pen>(
        nameof(Stroke),
        new Pen(Brushes.Black),
        defaultBindingMode: BindingMode.OneWay);

    public static readonly StyledProperty<IBrush> BackgroundProperty = Border.BackgroundProperty.AddOwner<MapCadModelOutline>();

    /// <summary>
    /// Preview rotation in degrees; it is not in the AffectsRender list, so code that changes it
    /// invalidates explicitly.
    /// </summary>
    public static readonly StyledProperty<double> CurrentModelRotationProperty = AvaloniaProperty.Register<MapCadModelOutline, double>(nameof(CurrentModelRotation), defaultBindingMode: BindingMode.OneWay);

    /// <summary>
    /// Committed rotation; two-way, so the confirmed value flows back to the bound source.
    /// </summary>
    public static readonly StyledProperty<double> ModelRotationProperty = AvaloniaProperty.Register<MapCadModelOutline, double>(nameof(ModelRotation), defaultBindingMode: BindingMode.TwoWay);

    private const int MinimumZoomLevel = 15;

    /// <summary>
    /// Cached rendered outlines; null when there are no outlines, and Render then draws nothing.
    /// </summary>
    private Bitmap _modelOutlineImage;

    /// <summary>
    /// Starts at 0, so the first status change at zoom 14 or above always builds the bitmap.
    /// </summary>
    private int _lastZoomLevel;

    private readonly MapCadModelRotator _rotationAdorner;

    static MapCadModelOutline()
    {
        AffectsRender<MapCadModelOutline>(ModelCenterProperty, ModelOutlinesProperty, FillProperty, StrokeProperty, BackgroundProperty, ModelRotationProperty);
        ModelOutlinesProperty.Changed.AddClassHandler<MapCadModelOutline>(OnOutlinesChanged);
        // The stroke is drawn into the outline bitmap, so a new stroke (the theme's highlight) rebuilds it.
        StrokeProperty.Changed.AddClassHandler<MapCadModelOutline>(OnOutlinesChanged);
        FillProperty.OverrideDefaultValue<MapCadModelOutline>(Brushes.Gray);

        // A new committed rotation overwrites the preview, so any unconfirmed drag is discarded.
        ModelRotationProperty.Changed.AddClassHandler<MapCadModelOutline, double>((s, e) =>
        {
            s.CurrentModelRotation = e.GetNewValue<double>();
            s.InvalidateAdorners();
        });

        // Confirming a map transform commits the preview rotation through OnConfirmMapTransform.
        RoutedCommand.RegisterClassBinding<MapCadModelOutline>(new CommandBinding(MapElementAdornerBase.ConfirmMapTransformEvent, OnConfirmMapTransform, null));
    }

    public MapCadModelOutline()
    {
        _rotationAdorner = new MapCadModelRotator(this);
        VisualChildren.Add(_rotationAdorner);
        // The weak event manager keeps the rotator's class collection from holding a strong
        // reference to this handler.
        CollectionChangedWeakEventManager.AddHandler(_rotationAdorner.Classes, OnRotationAdornerClassesChanged, this);
    }

    private void OnRotationAdornerClassesChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Recomputed on every change to the rotator's classes, so the pseudo-class tracks adds and
        // removes alike.
        PseudoClasses.Set(PointerOverRotatorPseudoClassName, _rotationAdorner.Classes.Contains(":pointerover"));
    }

    protected override void OnDataContextEndUpdate()
    {
        base.OnDataContextEndUpdate();
        // After a data context update, the preview is reset to the committed rotation.
        CurrentModelRotation = ModelRotation;
    }

    private void InvalidateAdorners()
    {
        _rotationAdorner.InvalidateVisual();
    }

    private static void OnConfirmMapTransform(object sender, RoutedEventArgs e)
    {
        var element = (MapCadModelOutline)sender;
        // Writing ModelRotation fires its changed handler, which sets CurrentModelRotation to the
        // same value and repaints the rotator.
        element.ModelRotation = element.CurrentModelRotation;
    }

    /// <summary>
    /// Gives other code the same map transform that Render uses to place the model centre.
    /// </summary>
    public bool TryGetModelCenterTransform(out Transform transform) => TryGetRenderTransform(ModelCenter, out transform);

    public GeocodingPoint ModelCenter
    {
        get => GetValue(ModelCenterProperty);
        set => SetValue(ModelCenterProperty, value);
    }

    public ICadModelOutlines ModelOutlines
    {
        get => GetValue(ModelOutlinesProperty);
        set => SetValue(ModelOutlinesProperty, value);
    }

    public Rect OutlinePixelBounds
    {
        get
        {
            if (_modelOutlineImage is null)
                return default;
            // The bitmap is 96 DPI, so pixels equal layout units; a 200×100 bitmap gives the rect
            // (-100, -50, 200, 100), centred on the origin like Render's translate.
            var bbox = new Rect(new Size(_modelOutlineImage.PixelSize.Width, _modelOutlineImage.PixelSize.Height));
            return bbox.Translate(new Vector(-bbox.Size.Width / 2, -bbox.Size.Height / 2));
        }
    }

    private static void OnOutlinesChanged(MapCadModelOutline modelOutlineElement, AvaloniaPropertyChangedEventArgs e)
    {
        modelOutlineElement.UpdateOutlineGeometries();
    }

    protected override void OnMapStatusChanged()
    {
        // Outlines are redrawn only when the zoom actually changes and only from one level below
        // MinimumZoomLevel upward. For example, with a minimum of 15, zoom 14 already builds the
        // bitmap, so the outline is ready when the user zooms to 15. Below 14 the cached bitmap
        // is left untouched.
        if (_lastZoomLevel != ZoomLevel && ZoomLevel > MinimumZoomLevel - 1)
        {
            _lastZoomLevel = ZoomLevel;
            UpdateOutlineGeometries();
        }

        // The rotation handle is shown only above the minimum level, whatever level the zoom
        // came from. At exactly MinimumZoomLevel the outline is drawn but cannot be rotated.
        _rotationAdorner.IsVisible = ZoomLevel > MinimumZoomLevel;
    }

    public IBrush Fill
    {
        get => GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public Pen Stroke
    {
        get => GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public IBrush Background
    {
        get => GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }

    public double CurrentModelRotation
    {
        get => GetValue(CurrentModelRotationProperty);
        set => SetValue(CurrentModelRotationProperty, value);
    }

    public double ModelRotation
    {
        get => GetValue(ModelRotationProperty);
        set => SetValue(ModelRotationProperty, value);
    }

    public void AdjustModelRotation(double baseRotation, double rotationDelta)
    {
        // The base is passed in rather than read from CurrentModelRotation, so repeated deltas
        // don't accumulate; for example, base 30 and delta 15 give 45. ModelRotation stays
        // unchanged until the confirm command.
        CurrentModelRotation = baseRotation + rotationDelta;
        InvalidateAdorners();
        InvalidateVisual();
    }

    public override void Render(DrawingContext drawingContext)
    {
        // At zoom 14 the bitmap may already exist but is not drawn; drawing starts at
        // MinimumZoomLevel.
        if (ZoomLevel < MinimumZoomLevel || !TryGetRenderTransform(ModelCenter, out var mapTransform) ||
            _modelOutlineImage is null)
            return;

        // Queued on the UI thread rather than invalidated inside the render pass, so the rotator
        // repaints afterwards.
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            _rotationAdorner.InvalidateVisual();
        });

        var transformGroup = new TransformGroup();
        var pixelSize = _modelOutlineImage.PixelSize.ToSizeWithDpi(96);
        var w = pixelSize.Width;
        var h = pixelSize.Height;

        // The order matters: first move the bitmap centre to the origin, then rotate about that
        // centre in degrees, then place it at the model centre on the map.
        transformGroup.Children.Add(new TranslateTransform(-w / 2, -h / 2));
        transformGroup.Children.Add(new RotateTransform(CurrentModelRotation));
        transformGroup.Children.Add(mapTransform);

        using (drawingContext.PushTransform(transformGroup.Value))
        {
            var rect = new Rect(0, 0, w, h);
            drawingContext.DrawRectangle(Background, null, rect);
            drawingContext.DrawImage(_modelOutlineImage, rect);
        }
    }

    private void UpdateOutlineGeometries()
    {
        // Null and empty outline sets both clear the cache.
        if (ModelOutlines is null || !ModelOutlines.Any())
        {
            _modelOutlineImage = null;
            return;
        }

        _modelOutlineImage = CreateModelOutlineBitmap(ModelOutlines);

        InvalidateAdorners();
        InvalidateVisual();
    }

    private Bitmap CreateModelOutlineBitmap(ICadModelOutlines outlines)
    {
        // The bounds rectangle gets a transparent pen one unit wider than the stroke, which
        // enlarges the drawing bounds so strokes on the edges are not clipped.
        var outerPenAdjustment = Stroke.Thickness + 1;
        // Pixels per metre at this latitude and zoom; for example, 0.5 m/px gives 2 px/m, so a 40
        // m × 20 m model becomes 80 × 40 px.
        var scaleFactor = 1 / GeographicTileSpaceConverter.MetresPerPixel(ModelCenter.Latitude, ZoomLevel);
        // The extent uses the model's x and z axes as the bitmap's width and height.
        var bounds = (outlines.Bounds.Max - outlines.Bounds.Min).xz * (float)scaleFactor;

        // A rectangle of the minimal size in which we definitely fit all of our outlines.
        var boundsRectangle = new RectangleGeometry(new Rect(0, 0, bounds.x, bounds.y));
        var drawingGroup = new DrawingGroup();

        drawingGroup.Children.Add(new GeometryDrawing
        {
            Geometry = boundsRectangle,
            Pen = new Pen(Brushes.Transparent, outerPenAdjustment)
        });

        foreach (var outline in outlines)
        {
            // An empty outline has no start point for a figure, so it is skipped.
            if (outline.Count == 0)
                continue;

            var geometry = new StreamGeometry();

            using (var context = geometry.Open())
            {
                for (int i = 0; i < outline.Count; i++)
                {
                    var pixelPoint = new Point(outline[i].x * scaleFactor, outline[i].y * scaleFactor);

                    if (i == 0)
                        context.BeginFigure(pixelPoint, true);
                    else
                        context.LineTo(pixelPoint);
                }

                // Closing the figure joins the last point back to the first.
                context.EndFigure(true);
            }

            drawingGroup.Children.Add(new GeometryDrawing
            {
                Geometry = geometry,
                Brush = Fill,
                Pen = Stroke
            });
        }

        // These bounds include pen widths, which is why the padded bounds rectangle above helps.
        var outlinesBounds = drawingGroup.GetBounds();

        Decorator decorator = new()
        {
            Width = Math.Ceiling(outlinesBounds.Width),
            Height = Math.Ceiling(outlinesBounds.Height),
            Child = new Image{ Source = new DrawingImage(drawingGroup)}
        };

        var dpi = new Vector(96, 96);
        var pixelSize = new PixelSize((int)decorator.Width, (int)decorator.Height);
        var size = new Size(decorator.Width, decorator.Height);
        using var renderBitmap = new RenderTargetBitmap(pixelSize, dpi);

        // Measure and Arrange must run before Render, or the detached decorator has no layout to
        // draw.
        decorator.Measure(size);
        decorator.Arrange(new Rect(size));
        renderBitmap.Render(decorator);

        using var stream = new MemoryStream();
        // The result is encoded and reloaded as a separate Bitmap, so it stays valid after the
        // render target and stream are disposed.
        renderBitmap.Save(stream);
        stream.Seek(0, SeekOrigin.Begin);
        return new Bitmap(stream);
    }

    /// <summary>
    /// The element reports no hit for any point.
    /// </summary>
    bool ICustomHitTest.HitTest(Point point) => false;
}
