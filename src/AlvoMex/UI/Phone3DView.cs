/*
 * Draws a phone or tablet as lit 3D meshes in a Viewport3D, layered over two theme-tinted ellipses
 * inside a Grid. When the control loads, Rebuild turns the stored aspect, texts and colors into
 * meshes and resets the camera, and then the animations start. SetPhone stores new values but
 * rebuilds only once the control is loaded; before that, the Loaded handler uses them. The phone's
 * transform group chains the drag rotation, the animated sway, a fixed tilt and the animated bob.
 * UpdateCamera reads the model size that Rebuild computes and runs again on every resize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;

namespace AlvoMex.UI;

/// <summary>
/// A phone rendered as 3D geometry (a Viewport3D) with scene lighting: the screen is a
/// textured face facing us, the body is an extruded rounded slab, with a camera block
/// on the back. The whole body sways and bobs on its own; drag horizontally to spin it
/// by hand, right-click to reset.
/// </summary>
public class Phone3DView : Grid
{
    /// <summary>
    /// The viewport ignores hit tests so mouse input reaches the Grid itself, which owns the drag
    /// and reset handlers.
    /// </summary>
    readonly Viewport3D _vp = new() { ClipToBounds = false, IsHitTestVisible = false };
    readonly PerspectiveCamera _cam = new() { FieldOfView = 30, LookDirection = new Vector3D(0, 0, -1), UpDirection = new Vector3D(0, 1, 0) };
    readonly ModelVisual3D _phoneVisual = new();
    /// <summary>
    /// _sway and _user both turn about Y, so their angles add; the animation drives _sway and the
    /// mouse drives _user, so a drag never fights the animation.
    /// </summary>
    readonly AxisAngleRotation3D _sway = new(new Vector3D(0, 1, 0), 0);
    readonly AxisAngleRotation3D _user = new(new Vector3D(0, 1, 0), 0);
    readonly AxisAngleRotation3D _tilt = new(new Vector3D(1, 0, 0), -6);
    readonly TranslateTransform3D _bob = new();
    readonly Ellipse _glow = new() { IsHitTestVisible = false };
    readonly Ellipse _floor = new() { IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Bottom };
    /// <summary>
    /// Height divided by width: Rebuild derives the model width as _h / _aspect.
    /// </summary>
    double _aspect = 2.2;
    string _title = "Android", _sub = "CALLAREL DroidForge";
    Color _a = Color.FromRgb(0x00, 0xE5, 0xFF), _b = Color.FromRgb(0x8B, 0x5C, 0xF6);
    /// <summary>
    /// Rebuild overwrites these, and UpdateCamera reads them to set the camera distance.
    /// </summary>
    double _w = 1.6, _h = 3.5;   // model units
    bool _dragging;
    Point _last;

    public Phone3DView()
    {
        // A transparent background, unlike a null one, makes empty areas hit-testable, so a drag
        // can start anywhere in the control.
        Background = Brushes.Transparent;
        Cursor = Cursors.SizeWE;
        ClipToBounds = false;
        // Children added first are drawn underneath, so the glow and floor sit behind the 3D
        // phone.
        Children.Add(_glow);
        Children.Add(_floor);
        Children.Add(_vp);

        _vp.Camera = _cam;
        // Light: strong ambient + a key directional + cool fill so faces read clearly.
        var lights = new Model3DGroup();
        lights.Children.Add(new AmbientLight(Color.FromRgb(70, 76, 96)));
        lights.Children.Add(new DirectionalLight(Color.FromRgb(235, 240, 255), new Vector3D(-0.6, -0.5, -1.0)));
        lights.Children.Add(new DirectionalLight(Color.FromRgb(90, 90, 140), new Vector3D(0.8, 0.3, -0.4)));
        _vp.Children.Add(new ModelVisual3D { Content = lights });
        _vp.Children.Add(_phoneVisual);

        // Transform3DGroup applies children in order: the spin turns the model about its own
        // vertical axis, then the tilt is applied, and the bob moves it last.
        var tg = new Transform3DGroup();
        tg.Children.Add(new RotateTransform3D(_user));
        tg.Children.Add(new RotateTransform3D(_sway));
        tg.Children.Add(new RotateTransform3D(_tilt));
        tg.Children.Add(_bob);
        _phoneVisual.Transform = tg;

        // BeginAnimation replaces any running animation on the same property, so a repeated Loaded
        // event restarts the loops instead of stacking them.
        Loaded += (_, _) => { Rebuild(); StartAnimations(); };
        SizeChanged += (_, _) => UpdateCamera();
        // Capturing the mouse keeps move and release events coming after the pointer leaves the
        // control.
        MouseLeftButtonDown += (_, e) => { _dragging = true; _last = e.GetPosition(this); CaptureMouse(); };
        MouseLeftButtonUp += (_, _) => { _dragging = false; ReleaseMouseCapture(); };
        MouseMove += (_, e) =>
        {
            if (!_dragging) return;
            var p = e.GetPosition(this);
            // 0.6° per pixel, so a 100 px drag turns the phone 60°; the angle is not wrapped.
            _user.Angle += (p.X - _last.X) * 0.6;
            _last = p;
        };
        MouseRightButtonUp += (_, _) => _user.Angle = 0;
        ToolTip = "Drag to spin · right-click to reset";
    }

    public void SetPhone(double aspect, string title, string subtitle, Color a, Color b)
    {
        // Aspect outside 0.4..2.6 is clamped, e.g. 3.0 becomes 2.6.
        _aspect = Math.Clamp(aspect, 0.4, 2.6);
        _title = title; _sub = subtitle; _a = a; _b = b;
        if (IsLoaded) Rebuild();
    }

    void StartAnimations()
    {
        // Body sway ±26° over 5.5s, bob ±0.07 over 2.8s, glow opacity 0.55↔0.9 over 2.8s,
        // all repeating forever.
        _sway.BeginAnimation(AxisAngleRotation3D.AngleProperty,
            new DoubleAnimation(-26, 26, TimeSpan.FromSeconds(5.5))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
        _bob.BeginAnimation(TranslateTransform3D.OffsetYProperty,
            new DoubleAnimation(-0.07, 0.07, TimeSpan.FromSeconds(2.8))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
        _glow.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0.55, 0.9, TimeSpan.FromSeconds(2.8))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
    }

    void Rebuild()
    {
        // Phone geometry in model units: tall portrait slab, tablets shorter/wider.
        const double DepthFull = 0.17;
        // Default 2.2 gives h 3.5, w ≈ 1.59. For 1.2, w would be ≈ 2.92, so it is capped at 2.2
        // and h becomes 2.64. Below 1, such as 0.75, width is fixed at 3.6 and h is 2.7.
        if (_aspect >= 1)
        {
            _h = 3.5; _w = _h / _aspect;
            if (_w > 2.2) { _w = 2.2; _h = _w * _aspect; }
        }
        else { _w = 3.6; _h = _w * _aspect; }
        // Radius and bezel scale with the shorter side: for 1.59 × 3.5 that is about 0.175 and
        // 0.056.
        var cornerR = Math.Min(_w, _h) * 0.11;
        var bezel = Math.Min(_w, _h) * 0.035;

        var body = new Model3DGroup();

        // Body: a rounded slab with a dark front, a tinted back and extruded bezel sides.
        var outline = RoundedRect(_w, _h, cornerR, 10);
        var bezelMat = new MaterialGroup();
        bezelMat.Children.Add(new DiffuseMaterial(new LinearGradientBrush(Mix(_a, Colors.Gray, 0.4), Mix(_b, Colors.Black, 0.3), 90)));
        bezelMat.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromRgb(220, 225, 240)), 40));
        var frontMat = new MaterialGroup();
        frontMat.Children.Add(new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(8, 10, 16))));
        frontMat.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromRgb(160, 170, 200)), 70));
        var backMat = new MaterialGroup();
        backMat.Children.Add(new DiffuseMaterial(new LinearGradientBrush(_a, _b, 45)));
        backMat.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromRgb(255, 255, 255)), 60));

        body.Children.Add(new GeometryModel3D(Face(outline, DepthFull / 2, front: true), frontMat));
        body.Children.Add(new GeometryModel3D(Face(outline, -DepthFull / 2, front: false), backMat));
        body.Children.Add(new GeometryModel3D(Sides(outline, DepthFull), bezelMat));

        // The screen as a textured face (slightly in front of the body), self-lit by the
        // rendered screen content.
        var inner = RoundedRect(_w - bezel * 2, _h - bezel * 2, Math.Max(0.02, cornerR - bezel), 10);
        var screen = ScreenArt.Render(_aspect, _title, _sub, _a, _b, 360);
        var displayMat = new MaterialGroup();
        // Black diffuse keeps the scene lights from washing out the screen; the emissive image
        // adds its colors whatever the lighting.
        displayMat.Children.Add(new DiffuseMaterial(Brushes.Black));
        displayMat.Children.Add(new EmissiveMaterial(new ImageBrush(screen)));   // self-lit content
        displayMat.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)), 90));
        // Lifted 0.003 above the front face so the two coplanar surfaces do not flicker against
        // each other. Passing the inner size as uv maps the texture across exactly 0..1 on the
        // screen.
        body.Children.Add(new GeometryModel3D(Face(inner, DepthFull / 2 + 0.003, front: true, uv: new Size(_w - bezel * 2, _h - bezel * 2)), displayMat));

        // Camera block: a dark rounded bump on the back, near the top.
        var cameraPts = RoundedRect(_w * 0.42, _w * 0.18, _w * 0.08, 6);
        // The bump sits 0.035 behind the back face and faces -z. The same offset outline is reused
        // below for its walls.
        var camera = Face(Offset(cameraPts, -_w * 0.18, _h / 2 - _w * 0.22), -DepthFull / 2 - 0.035, front: false);
        var cameraMat = new MaterialGroup();
        cameraMat.Children.Add(new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(16, 18, 26))));
        cameraMat.Children.Add(new SpecularMaterial(Brushes.White, 80));
        body.Children.Add(new GeometryModel3D(camera, cameraMat));
        // Depth 0.035 centred at -DepthFull/2 - 0.0175 spans from the back face to the bump face,
        // closing the gap.
        body.Children.Add(new GeometryModel3D(Sides(Offset(cameraPts, -_w * 0.18, _h / 2 - _w * 0.22), 0.035, -DepthFull / 2 - 0.0175), bezelMat));

        _phoneVisual.Content = body;

        // Ground glow + floor ellipse, tinted by theme.
        _glow.Fill = new RadialGradientBrush(Color.FromArgb(150, _a.R, _a.G, _a.B), Color.FromArgb(0, _b.R, _b.G, _b.B));
        _floor.Fill = new RadialGradientBrush(Color.FromArgb(120, _b.R, _b.G, _b.B), Color.FromArgb(0, 0, 0, 0));
        UpdateCamera();
    }

    void UpdateCamera()
    {
        // Floors of 50 keep the ratio finite before layout, when the actual size is still 0.
        var w = Math.Max(50, ActualWidth); var h = Math.Max(50, ActualHeight);
        // distance so the whole model fits the viewport's aspect with margin
        double tan = Math.Tan(_cam.FieldOfView * Math.PI / 360);
        // At distance d the visible width is 2·d·tan, and the visible height is that times h/w.
        // The first term fits the model width with a 1.55 factor, the second fits its height with
        // 1.25. For 1.59 × 3.5 in a 400 × 400 view: 4.60 vs 8.16, so d = 8.16.
        var dist = Math.Max(_w * 1.55 / (2 * tan), _h * 1.25 / (2 * tan) * (w / h));
        _cam.Position = new Point3D(0, 0, dist);
        _glow.Width = w * 0.9; _glow.Height = h * 0.75;
        _floor.Width = w * 0.7; _floor.Height = h * 0.12;
    }

    // ---------- geometry helpers ----------

    static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    /// <summary>
    /// Builds four corner arcs counterclockwise (Y up), starting at the top-right, with seg+1
    /// points each, so 4·(seg+1) points; straight edges join consecutive arcs.
    /// </summary>
    static List<Point> RoundedRect(double w, double h, double r, int seg)
    {
        var pts = new List<Point>();
        var (cw, ch) = (w / 2, h / 2);
        (double cx, double cy, double deg)[] corners = { (cw - r, ch - r, 0), (-cw + r, ch - r, 90), (-cw + r, -ch + r, 180), (cw - r, -ch + r, 270) };
        foreach (var (cx, cy, start) in corners)
            for (int i = 0; i <= seg; i++)
            {
                // Each arc sweeps 90° from its start angle, e.g. the top-left arc runs from 90° to
                // 180°.
                double a = (start + 90.0 * i / seg) * Math.PI / 180;
                pts.Add(new Point(cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
            }
        return pts;
    }

    static List<Point> Offset(List<Point> pts, double dx, double dy) =>
        pts.Select(p => new Point(p.X + dx, p.Y + dy)).ToList();

    // A (possibly rounded) outline at a fixed z, triangulated from its center.
    static MeshGeometry3D Face(List<Point> outline, double z, bool front, Size? uv = null)
    {
        var m = new MeshGeometry3D();
        // The fan centre is the average of the outline points, which suits convex outlines like
        // these rounded rectangles.
        var c = new Point(outline.Average(p => p.X), outline.Average(p => p.Y));
        m.Positions.Add(new Point3D(c.X, c.Y, z));
        var normal = new Vector3D(0, 0, front ? 1 : -1);
        m.Normals.Add(normal);
        if (uv != null) m.TextureCoordinates.Add(new Point(0.5, 0.5));
        foreach (var p in outline)
        {
            m.Positions.Add(new Point3D(p.X, p.Y, z));
            m.Normals.Add(normal);
            // u grows to the right; v is flipped because image rows run downward while model Y
            // runs up.
            if (uv != null) m.TextureCoordinates.Add(new Point((p.X - c.X) / uv.Value.Width + 0.5, 0.5 - (p.Y - c.Y) / uv.Value.Height));
        }
        var n = outline.Count;
        for (int i = 0; i < n; i++)
        {
            // The modulo closes the fan from the last point back to the first. The front winding
            // (0, a, b) is counterclockwise seen from +z; the back reverses it so it faces -z.
            int a = 1 + i, b = 1 + (i + 1) % n;
            if (front) { m.TriangleIndices.Add(0); m.TriangleIndices.Add(a); m.TriangleIndices.Add(b); }
            else { m.TriangleIndices.Add(0); m.TriangleIndices.Add(b); m.TriangleIndices.Add(a); }
        }
        return m;
    }

    // Extruded side walls of an outline between z ±depth/2, normals pointing outward.
    static MeshGeometry3D Sides(List<Point> outline, double depth, double centerZ = 0)
    {
        var m = new MeshGeometry3D();
        // Centre point for the radial normals below.
        var c = new Point(outline.Average(p => p.X), outline.Average(p => p.Y));
        foreach (var p in outline)
        {
            // Normals point from the centre through each outline point, so the shading curves
            // smoothly around the rim.
            var nrm = new Vector3D(p.X - c.X, p.Y - c.Y, 0); nrm.Normalize();
            m.Positions.Add(new Point3D(p.X, p.Y, centerZ + depth / 2)); m.Normals.Add(nrm);
            m.Positions.Add(new Point3D(p.X, p.Y, centerZ - depth / 2)); m.Normals.Add(nrm);
        }
        var n = outline.Count;
        for (int i = 0; i < n; i++)
        {
            // Vertices are stored as pairs (top = even, bottom = odd); each quad between point i
            // and i+1 is split into two triangles, wound so the outside is the front face.
            int a = i * 2, b = i * 2 + 1, c2 = ((i + 1) % n) * 2, d = c2 + 1;
            m.TriangleIndices.Add(a); m.TriangleIndices.Add(b); m.TriangleIndices.Add(d);
            m.TriangleIndices.Add(a); m.TriangleIndices.Add(d); m.TriangleIndices.Add(c2);
        }
        return m;
    }
}
