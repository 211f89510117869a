/*
 * Draws an animated logo backdrop as a WPF Grid that stacks 2D layers around a Viewport3D: fog,
 * rays, aura, sparks, a hexagonal halo, lens flares, the wordmark, grain, vignette and a flash.
 * The constructor generates procedural bitmaps once (environment reflection, fog, grain and the
 * visor face) and builds the 3D droid, comet rings and light rig. On every SizeChanged, Layout and
 * BuildRays resize the 2D layers and derive the camera distance from the control's aspect. Start
 * hooks OnFrame to CompositionTarget.Rendering and Stop unhooks it. Both also run and pause one
 * Stopwatch, so each animated value is a function of elapsed running time. Each frame plays a
 * short intro, a light sweep that recurs every 7 seconds, flares pinned to the projected
 * point-light positions and rising sparks, and it feeds a frame-time average that can switch to a
 * cheaper mode after the intro.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using WpfLinearGradientBrush = System.Windows.Media.LinearGradientBrush;
using WpfPen = System.Windows.Media.Pen;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSize = System.Windows.Size;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace AlvoMex.UI;

/// <summary>
/// The brand logo as an animated 3D backdrop: a hexagonal droid body with a glowing
/// face, orbiting comet rings, moving cyan and purple point lights with lens flares,
/// light rays, drifting fog, sparks and the CALLAREL DROIDFORGE wordmark.
/// It never blocks input, stops animating when hidden and drops costly
/// effects when frames get slow.
/// </summary>
public class LogoBackdrop : Grid
{
    // Camera lit droid brand object
    private readonly Viewport3D _vp;
    /// <summary>
    /// WPF reads FieldOfView as the horizontal angle; Position is rewritten every frame from
    /// _baseDist and the intro progress.
    /// </summary>
    private readonly PerspectiveCamera _cam;
    /// <summary>
    /// Combined in BuildScene as roll, then yaw, then pitch, so the intro roll acts in the model's
    /// own plane before the idle sway turns it.
    /// </summary>
    private readonly AxisAngleRotation3D _yaw, _pitch, _roll;
    private readonly ScaleTransform3D _scale;
    private readonly TranslateTransform3D _float;
    /// <summary>
    /// Each ring rotates about its own z axis before CometRing tilts it, so the spin stays inside
    /// the ring's plane.
    /// </summary>
    private readonly AxisAngleRotation3D _ring1, _ring2, _ring3;
    private readonly AmbientLight _ambient;
    /// <summary>
    /// _sweep starts black and adds no light until OnFrame brightens it during the sweep window.
    /// </summary>
    private readonly DirectionalLight _key, _rimL, _rimR, _sweep;
    private readonly PointLight _cyan, _purple;
    /// <summary>
    /// The lights sit in their own untransformed visual, so the point-light positions are world
    /// coordinates and UpdateFlare can project them through this visual.
    /// </summary>
    private readonly ModelVisual3D _lightsVisual;
    /// <summary>
    /// Drives the reflection brush's RelativeTransform, so 1.0 shifts the reflection by one whole
    /// tile.
    /// </summary>
    private readonly TranslateTransform _envShift;
    private readonly ImageBrush _envBrush;
    /// <summary>
    /// The opacity of this shared emissive brush is pulsed each frame, which dims and brightens
    /// both glow strips on the body together.
    /// </summary>
    private readonly LinearGradientBrush _glowBrush;
    /// <summary>
    /// The visor's emissive face texture; its opacity flickers slightly and jumps with the intro
    /// flash.
    /// </summary>
    private readonly ImageBrush _faceGlow;

    // fog layers, behind everything
    private readonly Rectangle _fog1, _fog2;
    /// <summary>
    /// Both fog brushes share one texture but use different tile sizes and drift directions, so
    /// their overlap does not repeat in step.
    /// </summary>
    private ImageBrush _fog1B, _fog2B;
    /// <summary>
    /// These move the brush content rather than the rectangles, so the fog scrolls while its layer
    /// keeps filling the control.
    /// </summary>
    private readonly TranslateTransform _fog1T, _fog2T;

    // rays, aura, sparks and halo
    private readonly Canvas _rays;
    /// <summary>
    /// Its centre is set in BuildRays to the ray origin, so the fan turns about the droid rather
    /// than the canvas corner.
    /// </summary>
    private readonly RotateTransform _raysRot;
    private readonly Ellipse _aura;
    /// <summary>
    /// Far sparks are added before the halo and the 3D scene and so draw behind them, while near
    /// sparks draw in front of the droid.
    /// </summary>
    private readonly Canvas _sparksFar, _sparksNear;
    private readonly Path _halo;
    private readonly ScaleTransform _haloScale;

    // lens flares that follow the coloured point lights
    private readonly Canvas _flares;
    private FlareSet _flareCyan, _flarePurple;

    // periodic light sweep
    private readonly Ellipse _sweepStreak, _sweepCore;
    /// <summary>
    /// Four ghost discs, positioned along the line through the screen centre opposite the sweep
    /// core.
    /// </summary>
    private readonly List<Ellipse> _ghosts;

    // wordmark, grain, vignette and flash
    private readonly Viewbox _title;
    private readonly TranslateTransform _titleT;
    /// <summary>
    /// These stops are inserted into the wordmark gradients; OnFrame moves their offsets and
    /// colours to run a highlight across the letters.
    /// </summary>
    private readonly GradientStop _shineA, _shineB;
    private readonly Rectangle _grain;
    private readonly TranslateTransform _grainT;
    private readonly Rectangle _vignette;
    private readonly Ellipse _flash;

    /// <summary>
    /// Filled once by SeedSparks and advanced in place by OnFrame.
    /// </summary>
    private readonly List<Spark> _sparks = new();
    /// <summary>
    /// X and Y are canvas pixels, Vy is upward speed and Vx sideways drift in pixels per second,
    /// Phase and Speed drive the twinkle, Base is peak opacity and Depth scales the sideways
    /// wobble.
    /// </summary>
    private class Spark { public Ellipse E = null!; public double X, Y, Vy, Vx, Phase, Speed, Base, Depth; }

    /// <summary>
    /// Accumulates only while started, so all animation time freezes while the control is hidden
    /// and resumes where it left off.
    /// </summary>
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// A fixed seed gives the same spark layout and colours on every run.
    /// </summary>
    private readonly Random _rnd = new(42);
    /// <summary>
    /// Clock time of the previous frame; OnFrame measures dt from it.
    /// </summary>
    private double _lastT;
    /// <summary>
    /// Camera distance for the fitted logo; 12 serves until the first Layout replaces it.
    /// </summary>
    private double _baseDist = 12;
    /// <summary>
    /// Smoothed frame time in milliseconds; it starts at 16 so a few slow early frames do not push
    /// it over the limit at once.
    /// </summary>
    private double _frameAvg = 16;
    /// <summary>
    /// Counts frames, including frames with no measurable dt; its low bit makes the grain jump
    /// every other frame.
    /// </summary>
    private int _frameCount;
    /// <summary>
    /// _lowQuality is one-way, and _introDone keeps the quality check from acting during the heavy
    /// first five seconds.
    /// </summary>
    private bool _running, _lowQuality, _introDone;

    /// <summary>
    /// The three flare elements that move together with one point light.
    /// </summary>
    private class FlareSet
    {
        public Ellipse Halo = null!, Streak = null!, Core = null!;
    }

    /// <summary>
    /// Creates every element first, then wires textures and effects, adds the children in draw
    /// order, and only then builds the scene and title, which fill elements created here.
    /// </summary>
    public LogoBackdrop()
    {
        // The viewport does not clip, so the parts of the rings that swing outside its bounds are
        // still drawn; the Grid itself clips at its own edge.
        _vp = new Viewport3D { IsHitTestVisible = false, ClipToBounds = false };
        _cam = new PerspectiveCamera { FieldOfView = 30, LookDirection = new Vector3D(0, 0, -1), UpDirection = new Vector3D(0, 1, 0) };
        _yaw = new AxisAngleRotation3D(new Vector3D(0, 1, 0), 0);
        _pitch = new AxisAngleRotation3D(new Vector3D(1, 0, 0), 0);
        _roll = new AxisAngleRotation3D(new Vector3D(0, 0, 1), 0);
        _scale = new ScaleTransform3D(1, 1, 1);
        _float = new TranslateTransform3D();
        _ring1 = new AxisAngleRotation3D(new Vector3D(0, 0, 1), 0);
        _ring2 = new AxisAngleRotation3D(new Vector3D(0, 0, 1), 0);
        _ring3 = new AxisAngleRotation3D(new Vector3D(0, 0, 1), 0);
        _ambient = new AmbientLight(WpfColor.FromRgb(30, 34, 46));
        _key = new DirectionalLight(WpfColor.FromRgb(255, 238, 214), new Vector3D(-0.4, -0.5, -1));
        _rimL = new DirectionalLight(WpfColor.FromRgb(40, 140, 200), new Vector3D(0.9, -0.2, 0.4));
        _rimR = new DirectionalLight(WpfColor.FromRgb(140, 80, 220), new Vector3D(-0.9, 0.3, 0.4));
        _sweep = new DirectionalLight(WpfColors.Black, new Vector3D(-1, 0, -0.6));
        // WPF divides intensity by Constant + Linear times distance, so at distance 0 the light is
        // doubled, and at distance 2 the divisor is 0.74 and intensity is about 1.35 times;
        // nothing past Range 10 is lit.
        _cyan = new PointLight(WpfColor.FromRgb(0, 229, 255), new Point3D(2, 1, 1.5)) { Range = 10, ConstantAttenuation = 0.5, LinearAttenuation = 0.12 };
        _purple = new PointLight(WpfColor.FromRgb(170, 100, 255), new Point3D(-2, -1, 1.5)) { Range = 10, ConstantAttenuation = 0.5, LinearAttenuation = 0.12 };
        _lightsVisual = new ModelVisual3D();
        _envShift = new TranslateTransform();

        _fog1 = new Rectangle { IsHitTestVisible = false, Opacity = 0.32 };
        _fog2 = new Rectangle { IsHitTestVisible = false, Opacity = 0.20 };
        _fog1T = new TranslateTransform();
        _fog2T = new TranslateTransform();

        _rays = new Canvas { IsHitTestVisible = false };
        _raysRot = new RotateTransform();
        _aura = new Ellipse { IsHitTestVisible = false };
        _sparksFar = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
        _sparksNear = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
        _halo = new Path { IsHitTestVisible = false, Stretch = Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
        _haloScale = new ScaleTransform();
        _flares = new Canvas { IsHitTestVisible = false, ClipToBounds = false };
        _title = new Viewbox { IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Bottom, Stretch = Stretch.Uniform };
        _titleT = new TranslateTransform();
        _shineA = new GradientStop(WpfColors.White, 0);
        _shineB = new GradientStop(WpfColors.White, 0);
        _grain = new Rectangle { IsHitTestVisible = false, Opacity = 0.045 };
        _grainT = new TranslateTransform();
        _vignette = new Rectangle { IsHitTestVisible = false };
        _flash = new Ellipse { IsHitTestVisible = false, Opacity = 0 };

        _sweepStreak = new Ellipse { Opacity = 0 };
        _sweepCore = new Ellipse { Opacity = 0 };
        _ghosts = new List<Ellipse>();

        // Both the Grid and each overlay disable hit testing, so clicks pass through to whatever
        // lies behind the backdrop.
        IsHitTestVisible = false;
        ClipToBounds = true;
        // Angle 0 runs the gradient horizontally from cyan to violet across each glow strip's
        // texture coordinates.
        _glowBrush = new WpfLinearGradientBrush(WpfColor.FromRgb(0, 229, 255), WpfColor.FromRgb(139, 92, 246), 0);
        // Tile mode with a unit viewport makes texture coordinates above 1, which Lathe produces,
        // wrap around the panorama instead of clamping.
        _envBrush = new ImageBrush(EnvironmentMap())
        {
            TileMode = TileMode.Tile, Viewport = new System.Windows.Rect(0, 0, 1, 1),
            RelativeTransform = _envShift, Opacity = 0.9
        };
        var faceTex = PhoneFace();
        _faceGlow = new ImageBrush(faceTex) { Opacity = 0.95 };
        var fog = FogTexture();
        // The absolute viewports size the tiles in pixels; OnFrame wraps each X offset at the same
        // width, so the wrap lands on an identical tile.
        _fog1B = new ImageBrush(fog) { TileMode = TileMode.Tile, ViewportUnits = BrushMappingMode.Absolute, Viewport = new System.Windows.Rect(0, 0, 1000, 500), Transform = _fog1T };
        // FlipY mirrors alternate tiles vertically, which hides the vertical repeat of the shared
        // texture in the slower layer.
        _fog2B = new ImageBrush(fog) { TileMode = TileMode.FlipY, ViewportUnits = BrushMappingMode.Absolute, Viewport = new System.Windows.Rect(0, 0, 1400, 700), Transform = _fog2T };
        _fog1.Fill = _fog1B;
        _fog2.Fill = _fog2B;

        _rays.RenderTransform = _raysRot;
        // Performance bias trades blur quality for speed; AdaptQuality removes this effect
        // entirely in low quality.
        _rays.Effect = new BlurEffect { Radius = 10, RenderingBias = RenderingBias.Performance };
        _aura.Fill = new RadialGradientBrush(WpfColor.FromArgb(80, 0, 229, 255), WpfColor.FromArgb(0, 139, 92, 246));

        // A hexagonal halo behind the droid.
        _halo.Data = Geometry.Parse("M 0,-100 L 86.6,-50 L 86.6,50 L 0,100 L -86.6,50 L -86.6,-50 Z");
        _halo.Stroke = new WpfLinearGradientBrush(WpfColor.FromRgb(0, 229, 255), WpfColor.FromRgb(160, 100, 255), 45);
        _halo.Fill = new RadialGradientBrush(WpfColor.FromArgb(60, 0, 229, 255), WpfColor.FromArgb(0, 0, 0, 0));
        _halo.Effect = new BlurEffect { Radius = 30, RenderingBias = RenderingBias.Performance };
        _halo.RenderTransformOrigin = new WpfPoint(0.5, 0.5);
        _halo.RenderTransform = _haloScale;

        // Each tile is 256 by 256, matching the grain bitmap, and the per-frame jump stays within
        // one tile.
        _grain.Fill = new ImageBrush(GrainTexture())
        { TileMode = TileMode.Tile, ViewportUnits = BrushMappingMode.Absolute, Viewport = new System.Windows.Rect(0, 0, 256, 256), Transform = _grainT };

        // The centre is fully transparent out to 55% of the radius, then darkens toward the
        // corners.
        _vignette.Fill = new RadialGradientBrush
        {
            RadiusX = 0.75, RadiusY = 0.75,
            GradientStops = { new GradientStop(WpfColor.FromArgb(0, 0, 0, 0), 0.55), new GradientStop(WpfColor.FromArgb(150, 2, 3, 8), 1) }
        };
        _flash.Fill = new RadialGradientBrush(WpfColor.FromArgb(255, 220, 250, 255), WpfColor.FromArgb(0, 0, 229, 255));

        _title.RenderTransform = _titleT;

        // Grid children all share one cell, so this insertion order is the drawing order: fog at
        // the back, then rays, aura, far sparks, halo, the 3D scene, flares, near sparks,
        // vignette, grain, wordmark, and the flash on top.
        Children.Add(_fog1);
        Children.Add(_fog2);
        Children.Add(_rays);
        Children.Add(_aura);
        Children.Add(_sparksFar);
        Children.Add(_halo);
        Children.Add(_vp);
        Children.Add(_flares);
        Children.Add(_sparksNear);
        Children.Add(_vignette);
        Children.Add(_grain);
        Children.Add(_title);
        Children.Add(_flash);

        // The face bitmap is passed in because the same texture also feeds _faceGlow.
        BuildScene(faceTex);
        BuildTitle();
        BuildFlares();
        // Start checks IsLoaded and _running, so visibility changes that arrive before Loaded, or
        // repeat, never attach the frame handler twice.
        Loaded += (_, _) => Start();
        Unloaded += (_, _) => Stop();
        IsVisibleChanged += (_, _) => { if (IsVisible) Start(); else Stop(); };
        // Layout runs on each resize, but SeedSparks acts only on the first call with a usable
        // width.
        SizeChanged += (_, _) => { Layout(); SeedSparks(); };
    }

    /// <summary>
    /// Resumes the clock instead of restarting it, so a control shown again continues mid-animation
    /// rather than replaying the intro.
    /// </summary>
    public void Start()
    {
        if (_running || !IsLoaded) return;
        _running = true;
        _clock.Start();
        CompositionTarget.Rendering += OnFrame;
    }

    /// <summary>
    /// Unhooking matters because CompositionTarget.Rendering is a static event that would keep
    /// calling OnFrame after the control is gone.
    /// </summary>
    public void Stop()
    {
        if (!_running) return;
        _running = false;
        _clock.Stop();
        CompositionTarget.Rendering -= OnFrame;
    }

    // ---------------- scene ----------------

    private void BuildScene(BitmapSource faceTex)
    {
        _vp.Camera = _cam;

        // The seven lights share one group; OnFrame changes their colours and positions in place.
        var lights = new Model3DGroup();
        lights.Children.Add(_ambient);
        lights.Children.Add(_key);
        lights.Children.Add(_rimL);
        lights.Children.Add(_rimR);
        lights.Children.Add(_sweep);
        lights.Children.Add(_cyan);
        lights.Children.Add(_purple);
        _lightsVisual.Content = lights;
        _vp.Children.Add(_lightsVisual);

        // Warm the metals so they read as titanium not dark matter
        var face = new MaterialGroup();
        face.Children.Add(new DiffuseMaterial(new WpfSolidColorBrush(WpfColor.FromRgb(74, 80, 94))));
        face.Children.Add(new EmissiveMaterial(_envBrush));
        face.Children.Add(new SpecularMaterial(new WpfSolidColorBrush(WpfColor.FromRgb(255, 255, 255)), 140));
        face.Children.Add(new SpecularMaterial(new WpfSolidColorBrush(WpfColor.FromRgb(110, 125, 160)), 22));

        // Near-black diffuse with a strong specular, used for the recessed front panel so only
        // highlights show on it.
        var dark = new MaterialGroup();
        dark.Children.Add(new DiffuseMaterial(new WpfSolidColorBrush(WpfColor.FromRgb(3, 4, 9))));
        dark.Children.Add(new SpecularMaterial(new WpfSolidColorBrush(WpfColor.FromRgb(70, 85, 120)), 130));

        var body = new Model3DGroup();

        // Each pair is (inset from the outer hexagon, z depth). Read in order: the side wall from
        // the back at -0.16 to 0.05, a bevel inward, a raised ridge at 0.118 between insets 0.08
        // and 0.13, and a slope down to the recessed front at -0.04.
        var profile = new (double, double)[]
        {
            (0, -0.16), (0, 0.05), (0.04, 0.10), (0.07, 0.10), (0.08, 0.118),
            (0.13, 0.118), (0.14, 0.10), (0.17, 0.10), (0.21, 0.06), (0.21, -0.04)
        };
        // Lathe joins consecutive rings, so this single mesh forms the side wall, bevel, ridge and
        // inner slope.
        body.Children.Add(Model(Lathe(Hex(1.0), profile), face));
        // The back cap closes the full outer hexagon at the rearmost profile depth.
        body.Children.Add(Model(Fan(Hex(1.0)(0), -0.16), face));
        // The front panel closes the innermost ring at inset 0.21 and depth -0.04, where the
        // profile ends.
        body.Children.Add(Model(Fan(Hex(1.0)(0.21), -0.04), dark));

        var glow = new MaterialGroup();
        glow.Children.Add(new DiffuseMaterial(WpfBrushes.Black));
        glow.Children.Add(new EmissiveMaterial(_glowBrush));
        // Visor size in scene units: 0.64 wide and 1.06 tall inside a hexagon 2 units tall, with
        // 0.13 corner radius.
        const double VisorWidth = 0.64, VisorHeight = 1.06, VisorCorner = 0.13;
        // A thin glowing band at z -0.036, just in front of the dark panel at -0.04, so it shows
        // above that surface.
        body.Children.Add(Model(Lathe(Hex(1.0), new[] { (0.25, -0.036), (0.28, -0.036) }), glow));
        // A second band at 0.1185 lies 0.0005 above the ridge top at 0.118, between insets 0.097
        // and 0.113, inside the ridge's 0.08 to 0.13 span.
        body.Children.Add(Model(Lathe(Hex(1.0), new[] { (0.097, 0.1185), (0.113, 0.1185) }), glow));

        // The visor, a real rounded rectangle whose front face carries the emblem
        List<WpfPoint> Rect(double inset)
                => RoundedRect(VisorWidth - inset * 2, VisorHeight - inset * 2, Math.Max(0.02, VisorCorner - inset), 10);
        // The visor frame rises from -0.04 to 0.14 and narrows near the top, which forms a rounded
        // lip around the face.
        body.Children.Add(Model(Lathe(Rect, new[] { (0.0, -0.04), (0.0, 0.09), (0.012, 0.115), (0.03, 0.13), (0.04, 0.14) }), face));

        // The emblem, an emissive face on its own forward plane.
        var faceGlow = new MaterialGroup();
        faceGlow.Children.Add(new DiffuseMaterial(WpfBrushes.Black));
        faceGlow.Children.Add(new EmissiveMaterial(_faceGlow));
        faceGlow.Children.Add(new SpecularMaterial(new WpfSolidColorBrush(WpfColor.FromRgb(48, 56, 74)), 160));
        // Rect(0.04) is exactly 0.56 by 0.98, so the given UV size matches the outline and the
        // face bitmap spans the whole visor face at its top depth of 0.14.
        body.Children.Add(Model(Fan(Rect(0.04), 0.14, new System.Windows.Size(VisorWidth - 0.08, VisorHeight - 0.08)), faceGlow));

        // WPF applies group children in order: scale first, then roll, yaw and pitch, and the
        // float offset last, so the bob moves along world y after all rotations.
        var t3 = new Transform3DGroup();
        t3.Children.Add(_scale);
        t3.Children.Add(new RotateTransform3D(_roll));
        t3.Children.Add(new RotateTransform3D(_yaw));
        t3.Children.Add(new RotateTransform3D(_pitch));
        t3.Children.Add(_float);

        // Ring radii of 1.36 and 1.25 lie outside the hexagon's vertex radius of 1, so the rings
        // circle the body.
        var rings = new Model3DGroup();
        rings.Children.Add(CometRing(1.36, 0.024, WpfColor.FromRgb(0, 229, 255), _ring1, 72, 20));
        rings.Children.Add(CometRing(1.25, 0.019, WpfColor.FromRgb(180, 120, 255), _ring2, 64, -38));

        var axis = new EmissiveMaterial(new WpfSolidColorBrush(WpfColor.FromArgb(110, 0, 229, 255)));
        // A thin hexagonal outline slightly larger than the body at z -0.22, behind the back cap
        // at -0.16. It turns slowly with _ring3 and is not tilted.
        var axisModel = Model(Lathe(Hex(1.14), new[] { (0.0, -0.22), (0.012, -0.22) }), axis);
        axisModel.Transform = new RotateTransform3D(_ring3);
        rings.Children.Add(axisModel);

        // Both visuals share t3, so the rings follow every sway, scale and bob of the body.
        _vp.Children.Add(new ModelVisual3D { Content = body, Transform = t3 });
        _vp.Children.Add(new ModelVisual3D { Content = rings, Transform = t3 });
    }


    /// <summary>
    /// Setting the same material on the back means faces render from either side, so triangle
    /// winding in the generated meshes does not matter.
    /// </summary>
    private static GeometryModel3D Model(MeshGeometry3D mesh, Material m)
                => new GeometryModel3D(mesh, m) { BackMaterial = m };

    /// <summary>
    /// Builds a flat band around the origin with a gradient along its circumference, then spins it
    /// with `spin` and tilts it about x and then y by the given degrees.
    /// </summary>
    private GeometryModel3D CometRing(double radius, double width, WpfColor c, AxisAngleRotation3D spin, double tiltX, double tiltY)
    {
        // The gradient runs along texture u, which Lathe lays around the ring, so the ring is
        // transparent at one end and brightens toward a white head at the other, like a comet
        // tail.
        var brush = new WpfLinearGradientBrush { StartPoint = new WpfPoint(0, 0.5), EndPoint = new WpfPoint(1, 0.5) };
        brush.GradientStops.Add(new GradientStop(WpfColor.FromArgb(0, c.R, c.G, c.B), 0));
        brush.GradientStops.Add(new GradientStop(WpfColor.FromArgb(50, c.R, c.G, c.B), 0.55));
        brush.GradientStops.Add(new GradientStop(WpfColor.FromArgb(255, c.R, c.G, c.B), 0.96));
        brush.GradientStops.Add(new GradientStop(WpfColors.White, 1));
        // The two profile rings share z 0 and differ only in inset, so the mesh is a flat annulus
        // from radius down to radius minus width, using 160 segments.
        var g = Model(
            Lathe(inset => Circle(radius - inset, 160), new[] { (0.0, 0.0), (width, 0.0) })
            , new EmissiveMaterial(brush));
        // Spinning first keeps the comet head moving along the ring before the fixed tilts set its
        // orientation.
        var xf = new Transform3DGroup();
        xf.Children.Add(new RotateTransform3D(spin));
        xf.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), tiltX)));
        xf.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), tiltY)));
        g.Transform = xf;
        return g;
    }

    // ---------------- the CALLAREL DROIDFORGE wordmark ----------------

    private void BuildTitle()
    {
        // Every layer uses identical text and font, so all layers share one layout and differ only
        // in brushes, effects and offsets.
        TextBlock Make(WpfBrush a, WpfBrush b) => new TextBlock
        {
            FontFamily = new FontFamily("Segoe UI Black, Segoe UI"), FontWeight = FontWeights.Black, FontSize = 100,
            Inlines = { new Run("CALLAREL ") { Foreground = a }, new Run("DROIDFORGE") { Foreground = b } }
        };
        // Stop order matters: _shineA must stay between the stop at 0.42 and the one at 1.00,
        // which OnFrame's clamp to 0.43 to 0.99 keeps.
        var platinumA = new WpfLinearGradientBrush
        {
            StartPoint = new WpfPoint(0, 0), EndPoint = new WpfPoint(1, 0.4),
            GradientStops =
            {
                new GradientStop(WpfColor.FromRgb(140, 150, 172), 0.00), new GradientStop(WpfColor.FromRgb(240, 244, 252), 0.18),
                new GradientStop(WpfColor.FromRgb(120, 130, 152), 0.42), _shineA, new GradientStop(WpfColor.FromRgb(230, 236, 248), 1.00)
            }
        };
        var platinumB = new WpfLinearGradientBrush
        {
            StartPoint = new WpfPoint(0, 0), EndPoint = new WpfPoint(1, 0.4),
            GradientStops =
            {
                new GradientStop(WpfColor.FromRgb(0, 210, 255), 0.00), new GradientStop(WpfColor.FromRgb(130, 245, 255), 0.30),
                _shineB, new GradientStop(WpfColor.FromRgb(160, 100, 255), 1)
            }
        };

        // Overlapping Grid children draw in insertion order: bloom at the back, then the extrusion
        // copies, then the main text.
        var stack = new Grid();
        // A blurred and softened copy behind everything acts as a coloured glow around the
        // letters.
        var bloom = Make(new WpfSolidColorBrush(WpfColor.FromRgb(0, 200, 255)),
            new WpfSolidColorBrush(WpfColor.FromRgb(120, 90, 255)));
        bloom.Effect = new BlurEffect { Radius = 28 };
        bloom.Opacity = 0.65;
        stack.Children.Add(bloom);

        // Nine offset copies form a solid extrusion. They are added from the farthest copy (k 9)
        // to the nearest (k 1), so nearer copies cover farther ones.
        for (int k = 9; k >= 1; k--)
        {
            // The farthest copy is darkest: k 9 gives v 11 and k 1 gives v 35. The second run of
            // each copy takes a bluer shade (v/2, v+8, v+26).
            byte v = (byte)(8 + (10 - k) * 3);
            var s = Make(
                new WpfSolidColorBrush(WpfColor.FromRgb(v, (byte)(v + 3), (byte)(v + 12))),
                new WpfSolidColorBrush(WpfColor.FromRgb((byte)(v / 2), (byte)(v + 8), (byte)(v + 26))));
            // k 9 shifts by 8.1 px right and 9.9 px down in text units; the Viewbox scales this
            // along with the text.
            s.RenderTransform = new TranslateTransform(k * 0.9, k * 1.1);
            stack.Children.Add(s);
        }

        // The front face uses the animated platinum gradients and a cyan glow with zero shadow
        // depth, so the glow spreads evenly on all sides.
        var main = Make(platinumA, platinumB);
        main.Effect = new DropShadowEffect
        { Color = WpfColor.FromRgb(0, 229, 255), BlurRadius = 10, ShadowDepth = 0, Opacity = 0.6 };
        stack.Children.Add(main);

        _title.Child = stack;
        // Hidden until OnFrame fades it in between three and about four seconds.
        _title.Opacity = 0;
    }

    // ---------------- lens flares ----------------

    private void BuildFlares()
    {
        // Adds halo, streak and core in that order, so the small core draws over its larger halo
        // and streak.
        FlareSet Make(WpfColor c)
        {
            var f = new FlareSet
            {
                Halo = new Ellipse
                {
                    Width = 220, Height = 220,
                    Fill = new RadialGradientBrush(WpfColor.FromArgb(70, c.R, c.G, c.B), WpfColor.FromArgb(0, c.R, c.G, c.B))
                },
                Streak = new Ellipse
                {
                    Width = 520, Height = 7,
                    Fill = new RadialGradientBrush(WpfColor.FromArgb(200, c.R, c.G, c.B), WpfColor.FromArgb(0, c.R, c.G, c.B)),
                    Effect = new BlurEffect { Radius = 3 }
                },
                Core = new Ellipse { Width = 26, Height = 26, Fill = MakeCore(c) }
            };
            _flares.Children.Add(f.Halo);
            _flares.Children.Add(f.Streak);
            _flares.Children.Add(f.Core);
            return f;
        }
        // The two sets are created in order, so the purple flare draws above the cyan one wherever
        // they overlap.
        _flareCyan = Make(WpfColor.FromRgb(0, 229, 255));
        _flarePurple = Make(WpfColor.FromRgb(180, 120, 255));

        // genesis sweep: a hot lens gliding across the logo
        _sweepStreak.Width = 900; _sweepStreak.Height = 10;
        _sweepStreak.Fill = new RadialGradientBrush(WpfColor.FromArgb(230, 200, 245, 255), WpfColor.FromArgb(0, 0, 229, 255));
        _sweepStreak.Effect = new BlurEffect { Radius = 4 };
        // The core is 120 px and the streak 900 px wide; Place centres both on the same point,
        // which makes a long horizontal anamorphic flare.
        _sweepCore.Width = 120; _sweepCore.Height = 120;
        _sweepCore.Fill = new RadialGradientBrush(WpfColor.FromArgb(200, 255, 255, 255), WpfColor.FromArgb(0, 120, 220, 255));
        _flares.Children.Add(_sweepStreak);
        _flares.Children.Add(_sweepCore);
        // lens ghosts mirrored through the centre while the sweep travels
        var ghostColors = new[] { WpfColor.FromRgb(0, 229, 255), WpfColor.FromRgb(160, 110, 255), WpfColor.FromRgb(255, 200, 120), WpfColor.FromRgb(0, 180, 255) };
        // Diameters in pixels, indexed in step with ghostColors.
        var ghostSizes = new[] { 60d, 34, 90, 22 };
        // Ghosts are added after the sweep elements, so they draw above the sweep streak and core.
        for (int gi = 0; gi < 4; gi++)
        {
            // Alpha rises from 10 at the centre to 70 at the edge, and with the stroke each ghost
            // reads as a hollow ring rather than a spot.
            var g = new Ellipse
            {
                Width = ghostSizes[gi], Height = ghostSizes[gi], Opacity = 0,
                Fill = new RadialGradientBrush(
                    WpfColor.FromArgb(10, ghostColors[gi].R, ghostColors[gi].G, ghostColors[gi].B),
                    WpfColor.FromArgb(70, ghostColors[gi].R, ghostColors[gi].G, ghostColors[gi].B))
                { GradientOrigin = new WpfPoint(0.5, 0.5) },
                Stroke = new WpfSolidColorBrush(WpfColor.FromArgb(60, ghostColors[gi].R, ghostColors[gi].G, ghostColors[gi].B)),
                StrokeThickness = 1.5
            };
            _ghosts.Add(g);
            _flares.Children.Add(g);
        }
    }

    /// <summary>
    /// A white centre turns into the light colour by 35% of the radius and fades out at the edge,
    /// giving a hot point at the light position.
    /// </summary>
    private static Brush MakeCore(WpfColor c)
        => new RadialGradientBrush
        {
            GradientStops =
            {
                new GradientStop(WpfColors.White, 0),
                new GradientStop(WpfColor.FromArgb(230, c.R, c.G, c.B), 0.35),
                new GradientStop(WpfColor.FromArgb(0, c.R, c.G, c.B), 1)
            }
        };

    // ---------------- layout ----------------

    private void Layout()
    {
        // Sizes are floored at 50 so early layout passes with zero size still yield finite values.
        double w = Math.Max(50, ActualWidth), h = Math.Max(50, ActualHeight);
        // The tangent of half the horizontal field of view; at 30 degrees it is about 0.268.
        double t = Math.Tan(_cam.FieldOfView * Math.PI / 360);
        // The visible width at distance d is 2·d·t. The first term keeps at least 3.4 units across
        // and the second keeps 4 units of height in view. For 1600 by 900, the second term wins: 4
        // × 1.778 / 0.536 ≈ 13.27.
        _baseDist = Math.Max(3.4 / (2 * t), 4.0 * (w / h) / (2 * t));
        // M is the shorter side, so the aura and flash stay round and fit in portrait and
        // landscape alike.
        double M = Math.Min(w, h);


        // The aura is 1.15 times and the flash 1.6 times the shorter side.
        _aura.Width = _aura.Height = M * 1.15;
        _flash.Width = _flash.Height = M * 1.6;
        // The wordmark takes 80% of the width but is capped by height, so it does not dominate
        // very wide, short controls.
        _title.Width = Math.Min(w * 0.80, h * 1.15);
        _title.Margin = new Thickness(0, 0, 0, h * 0.03);

        // pixels per scene unit at the logo plane
        double perUnit = w / (2 * _baseDist * t);
        // The halo is 1.7753 by 2.05 units, the 0.866 ratio of the hexagon, slightly larger than
        // the body's 2-unit height. At 1600 px wide and distance 13.27, perUnit is about 225 px,
        // giving roughly 399 by 461 px.
        _halo.Width = 1.7753 * perUnit;
        _halo.Height = 2.05 * perUnit;
        // About 9% of a unit, but never thinner than 6 px; at 225 px per unit that is about 20 px.
        _halo.StrokeThickness = Math.Max(6, perUnit * 0.09);
        // Rays depend on the canvas size, so they are rebuilt on every resize.
        BuildRays(w, h);
    }

    /// <summary>Light rays fanning out from the droid's centre.</summary>
    private void BuildRays(double cw, double ch)
    {
        // Removes the previous set; otherwise each resize would pile another 16 rays on top.
        _rays.Children.Clear();
        // The ray origin sits at 44% of the height, slightly above the middle, close to where the
        // droid appears because the camera sits 0.2 units below it.
        double cx = cw / 2, cy = ch * 0.44;
        // Rays are 75% of the longer side, long enough to pass the edges when the control is small
        // in one direction.
        double len = Math.Max(cw, ch) * 0.75;

        // Absolute mapping centres one radial fade on the ray origin, so every ray fades from a
        // bright root to transparent at its tip.
        var beam = new RadialGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            Center = new WpfPoint(cx, cy), GradientOrigin = new WpfPoint(cx, cy), RadiusX = len, RadiusY = len,
            GradientStops =
            {
                new GradientStop(WpfColor.FromArgb(70, 120, 230, 255), 0),
                new GradientStop(WpfColor.FromArgb(28, 140, 110, 255), 0.45),
                new GradientStop(WpfColor.FromArgb(0, 0, 0, 0), 1)
            }
        };

        // A fixed seed makes every rebuild produce the same fan, so a resize does not visibly
        // reshuffle the rays.
        var rnd = new System.Random(3);
        int n = 16;
        for (int i = 0; i < n; i++)
        {
            // Rays are spaced 22.5 degrees apart, each with up to 12 degrees of jitter, so the fan
            // looks irregular but stays evenly spread.
            double a0 = i * 360.0 / n + rnd.NextDouble() * 12;
            // Each ray is a thin wedge 2.5 to 8.5 degrees wide, centred on a0.
            double width = 2.5 + rnd.NextDouble() * 6;
            double a1 = (a0 - width / 2) * Math.PI / 180;
            double a2 = (a0 + width / 2) * Math.PI / 180;
            var ray = new Polygon
            {
                Points = new System.Windows.Media.PointCollection
                {
                    new WpfPoint(cx, cy),
                    new WpfPoint(cx + len * Math.Cos(a1), cy + len * Math.Sin(a1)),
                    new WpfPoint(cx + len * Math.Cos(a2), cy + len * Math.Sin(a2))
                },
                Fill = beam,
                Opacity = 0.5 + rnd.NextDouble() * 0.5
            };
            _rays.Children.Add(ray);
        }

        // The rotation pivot is set to the same origin as the wedges, so the fan turns in place.
        _raysRot.CenterX = cx; _raysRot.CenterY = cy;
        _aura.HorizontalAlignment = HorizontalAlignment.Center;
        _aura.VerticalAlignment = VerticalAlignment.Top;
        // Top alignment with a top margin puts the element's centre at cy; the halo below adds 2%
        // of the height to sit lower.
        _aura.Margin = new Thickness(0, cy - _aura.Height / 2, 0, 0);
        // The halo sits slightly below the droid's centre
        _halo.Margin = new Thickness(0, cy - _halo.Height / 2 + ch * 0.02, 0, 0);
        // The flash uses the same centring as the aura, so the intro burst starts from the droid's
        // centre.
        _flash.HorizontalAlignment = HorizontalAlignment.Center;
        _flash.VerticalAlignment = VerticalAlignment.Top;
        _flash.Margin = new Thickness(0, cy - _flash.Height / 2, 0, 0);
    }

    // ---------------- animation ----------------

    private static double EaseOutCubic(double x) { x = Math.Clamp(x, 0, 1); return 1 - Math.Pow(1 - x, 3); }
    /// <summary>
    /// Smoothstep: 0 at or before a, 1 at or after b, and an S curve between. For example,
    /// Smooth(0.2, 2.6, 1.4) gives u = 0.5 and a result of 0.5.
    /// </summary>
    private static double Smooth(double a, double b, double x) { double u = Math.Clamp((x - a) / (b - a), 0, 1); return u * u * (3 - 2 * u); }
    
    /// <summary>
    /// Runs once per WPF render. Every value is recomputed from the paused-aware time t, so skipped
    /// frames never build up drift, except for the sparks, which integrate dt.
    /// </summary>
    private void OnFrame(object? sender, EventArgs e)
    {
        // Stopwatch time is used rather than the render event's timing, so a paused control
        // resumes at the same moment of the animation.
        double t = _clock.Elapsed.TotalSeconds;
        // Capping dt at 0.1 s limits how far sparks jump after a long frame and how much one slow
        // frame moves the quality average.
        double dt = Math.Min(0.1, t - _lastT);
        _lastT = t;
        // Quality is sampled before the size check, so frames on a tiny control still count.
        AdaptQuality(dt);

        double cw = ActualWidth, ch = ActualHeight;
        // Skips all drawing work until the control has a real width.
        if (cw < 10) return;
        // Intro, a swift materialization rather than a slow assembly
        double intro = EaseOutCubic(t / 3.2);
        // Lights stay dark for the first 0.2 s and reach full strength at 2.6 s; all coloured
        // lights and most glows are multiplied by this.
        double lightIn = Smooth(0.2, 2.6, t);

        // At t = 0 the camera is 3.8 times the fitted distance. At t = 1.6, intro is 0.875 and the
        // camera is about 1.35 times the distance, settling exactly at 3.2 s.
        _cam.Position = new Point3D(0, -0.2, _baseDist * (1 + 2.8 * (1 - intro)));
        _roll.Angle = -25 * (1 - intro);
        // The droid starts 200 degrees turned and unwinds as the intro completes; at 1.6 s about
        // 25 degrees remain.
        double introSpin = 200 * (1 - intro);
        // A fast ramp from 2.9 s multiplied by a decay around 3.0 s. At 3.0 s this gives about
        // 0.74, at 3.05 s about 0.85, and by 3.5 s it has fallen to about 0.2.
        double flashIn = t < 2.90 ? 0 : Math.Max(0, Math.Exp(-(t - 3.0) * 3.2) * Smooth(2.90, 3.05, t));
        _flash.Opacity = flashIn * 0.75;

        // The wordmark fades in over 3.0 to 4.2 s while rising 30 px into place, finishing
        // slightly later at 4.4 s.
        _title.Opacity = Smooth(3.0, 4.2, t);
        _titleT.Y = 30 * (1 - Smooth(3.0, 4.4, t));
        // After five seconds the slow-frame check in AdaptQuality may act.
        if (!_introDone && t > 5) _introDone = true;
        // The idle sway adds up to 18 degrees of yaw on top of the remaining intro spin, so both
        // act together.
        _yaw.Angle = 18 * Math.Sin(t * 0.31) + introSpin;
        _pitch.Angle = -6 + 6 * Math.Sin(t * 0.2);
        _float.OffsetY = 0.05 * Math.Sin(t * 0.85);

        // The key light breathes between 85% and 100% once lights are in, and its direction
        // wanders slowly, so highlights slide across the metal.
        _key.Color = Scale(WpfColor.FromRgb(255, 238, 214), lightIn * (0.85 + 0.15 * Math.Sin(t * 0.7)));
        _key.Direction = new Vector3D(-0.35 + 0.6 * Math.Sin(t * 0.33), -0.45 + 0.25 * Math.Cos(t * 0.27), -1);
        _rimL.Color = Scale(WpfColor.FromRgb(40, 150, 220), lightIn);
        _rimR.Color = Scale(WpfColor.FromRgb(150, 80, 230), lightIn);

        // Both point lights travel on ellipses at different rates (0.5 and 0.43 rad/s), so their
        // paths rarely repeat together. Their z spans -0.8 to 2.0, passing in front of and behind
        // the body.
        var pc = new Point3D(2.2 * Math.Cos(t * 0.5), 1.3 * Math.Sin(t * 0.5) + 0.2, 1.4 * Math.Sin(t * 0.5 + 1.2) + 0.6);
        var pp = new Point3D(-2.2 * Math.Cos(t * 0.43 + 1.4), -1.3 * Math.Sin(t * 0.43 + 1.4), 1.4 * Math.Cos(t * 0.43) + 0.6);
        _cyan.Position = pc; _purple.Position = pp;
        _cyan.Color = Scale(WpfColor.FromRgb(0, 229, 255), lightIn);
        _purple.Color = Scale(WpfColor.FromRgb(170, 100, 255), lightIn);

        // The reflection scrolls slowly and also follows yaw, so turning the droid slides its
        // reflections. A negative yaw gives a negative offset, which the tiled brush still wraps.
        _envShift.X = (t * 0.02 + _yaw.Angle / 140.0) % 1.0;
        _envShift.Y = _pitch.Angle / 160.0;

        // Genesis sweep
        double cycle = 7.0;
        // The double modulo keeps the phase in 0 to 7 even for negative inputs. Sweeps start at
        // 3.5 s and repeat every 7 s.
        double phase = ((t - 3.5) % cycle + cycle) % cycle;
        double st = phase / cycle;
        double sw = 0;
        // The sweep occupies the first 32% of each cycle, about 2.24 s. Its strength follows one
        // sine hump and peaks mid-pass, for example at t ≈ 4.62 s.
        if (t > 3.5 && st < 0.32)
        {
            double s = st / 0.32;
            sw = Math.Sin(s * Math.PI);
            byte lv = (byte)(255 * sw);
            _sweep.Color = WpfColor.FromRgb(lv, lv, lv);
            // The extra light swings from x -1.8 to 1.8 while its brightness rises and falls,
            // making a highlight roll across the body in step with the screen streak.
            _sweep.Direction = new Vector3D(-1.8 + 3.6 * s, 0.35 - 0.7 * s, -0.55);
            // The screen flare crosses from 20% to 80% of the width and descends from 30% to 55%
            // of the height.
            double sx = cw * (0.2 + 0.6 * s), sy = ch * (0.3 + 0.25 * s);
            Place(_sweepStreak, sx, sy, sw * 0.9);
            Place(_sweepCore, sx, sy, sw * 0.7);
            for (int k = 0; k < _ghosts.Count; k++)
            {
                // Ghost factors -0.5, -0.95, -1.4 and -1.85 mirror the core through the ray origin
                // at growing distances. With the core at 20% of the width, the first ghost lands
                // at 65% of the width.
                double f = -0.5 - k * 0.45;
                double gx = cw / 2 + (sx - cw / 2) * f;
                double gy = ch * 0.44 + (sy - ch * 0.44) * f;
                Place(_ghosts[k], gx, gy, sw * 0.8);
            }
        }
        else
        {
            // Outside the window the sweep light returns to black and all sweep overlays vanish,
            // so nothing lingers between passes.
            _sweep.Color = WpfColors.Black;
            _sweepStreak.Opacity = _sweepCore.Opacity = 0;
            foreach (var g in _ghosts) g.Opacity = 0;
        }

        // The purple flare uses time shifted by 2 s, so its shimmer is out of step with the cyan
        // one.
        UpdateFlare(_flareCyan, pc, lightIn, t);
        UpdateFlare(_flarePurple, pp, lightIn, t + 2.0);

        // Degrees per second: the outer ring turns 55 forward, the inner ring 40 backward, and the
        // hexagonal outline 9.
        _ring1.Angle = t * 55; _ring2.Angle = -t * 40; _ring3.Angle = t * 9;
        _glowBrush.Opacity = (0.55 + 0.45 * Math.Sin(t * 2.1)) * lightIn;
        // The face glow stays near 0.9 with a small flicker and gets a brief boost from the flash,
        // capped at full opacity.
        _faceGlow.Opacity = Math.Min(1, 0.9 + 0.08 * Math.Sin(t * 1.3) + flashIn * 0.1);

        _aura.Opacity = (0.6 + 0.3 * Math.Sin(t * 1.1)) * lightIn + flashIn * 0.4;
        _halo.Opacity = Math.Min(1, (0.55 + 0.2 * Math.Sin(t * 1.7)) * lightIn + 0.35 * sw + 0.40 * flashIn);
        // The inverse of the camera-distance factor, so the 2D halo shrinks in step with the
        // receding 3D body during the intro.
        double fitAnim = 1.0 / (1.0 + 2.8 * (1 - intro));
        // The halo narrows with the cosine of the yaw to mimic the hexagon turning edge-on,
        // floored at 20% so it never collapses to a line.
        _haloScale.ScaleX = Math.Max(0.2, Math.Abs(Math.Cos(_yaw.Angle * Math.PI / 180))) * fitAnim;
        _haloScale.ScaleY = Math.Cos(_pitch.Angle * Math.PI / 180) * fitAnim;

        _raysRot.Angle = t * 2.2;
        _rays.Opacity = (0.55 + 0.25 * Math.Sin(t * 0.6)) * lightIn + flashIn;

        // p sweeps from -0.35 to 1.35 and repeats about every 6.5 s. Values outside the gradient
        // are clamped into range, and the tint there is muted, so the shine runs across, then
        // rests.
        double p = (t * 0.26) % 1.7 - 0.35;
        // The clamp bounds keep each moving stop between its neighbouring fixed stops (0.42 to
        // 1.00 for A, 0.30 to 1.00 for B), so the stop order never changes.
        _shineA.Offset = Math.Clamp(p, 0.43, 0.99);
        _shineB.Offset = Math.Clamp(p, 0.31, 0.99);
        // The bright colour shows only while p is inside the visible range; otherwise the stop
        // takes a tone close to its neighbours.
        _shineA.Color = (p > 0.4 && p < 1) ? WpfColors.White : WpfColor.FromRgb(200, 208, 225);
        _shineB.Color = (p > 0.3 && p < 1) ? WpfColor.FromRgb(225, 255, 255) : WpfColor.FromRgb(90, 210, 255);

        // The X offsets wrap at exactly the tile widths of 1000 and 1400 px, so the wrap is
        // invisible. The layers drift in opposite directions, left at 7 px/s and right at 4.5
        // px/s.
        _fog1T.X = -(t * 7.0) % 1000;
        _fog1T.Y = 12 * Math.Sin(t * 0.1);
        _fog2T.X = (t * 4.5) % 1400;
        _fog2T.Y = 10 * Math.Cos(t * 0.08);

        // The grain jumps to a random offset within its 256 px tile every other frame, which makes
        // it flicker like film noise. It is frozen in low quality because the layer is collapsed
        // then.
        if (!_lowQuality && (_frameCount & 1) == 0)
        {
            _grainT.X = _rnd.Next(256);
            _grainT.Y = _rnd.Next(256);
        }

        // Sparks move by dt for vertical and linear drift, while the wobble term is added per
        // frame and scaled by Depth.
        foreach (var sp in _sparks)
        {
            sp.Y -= sp.Vy * dt;
            sp.X += sp.Vx * dt + Math.Sin(t * 0.7 + sp.Phase) * 0.12 * sp.Depth;
            // A spark that rises 20 px past the top re-enters 20 px below the bottom at a random x
            // across the current width.
            if (sp.Y < -20) { sp.Y = ch + 20; sp.X = _rnd.NextDouble() * cw; }
            // Twinkle is scaled by lightIn, but never below 15% of it, so sparks are faintly
            // present even before the lights come in.
            sp.E.Opacity = sp.Base * (0.4 + 0.6 * Math.Sin(t * sp.Speed + sp.Phase)) * Math.Max(0.15, lightIn);
            Canvas.SetLeft(sp.E, sp.X);
            Canvas.SetTop(sp.E, sp.Y);
        }
    }

    /// <summary>Project a 3D light position onto the screen and let the flares ride it,
    /// brighter the closer the light is to the camera.</summary>
    private void UpdateFlare(FlareSet f, Point3D world, double intensity, double t)
    {
        // The transform is taken from the untransformed lights visual, so world light positions
        // map straight to viewport pixels.
        GeneralTransform3DTo2D? to2d = null;
        // If no transform can be obtained, to2d stays null and the flares below are hidden for
        // that frame.
        try { to2d = _lightsVisual.TransformToAncestor(_vp); } catch { }
        if (to2d is null || !to2d.TryTransform(world, out var pt))
        {
            f.Core.Opacity = f.Halo.Opacity = f.Streak.Opacity = 0;
            return;
        }
        // closer to the camera, brighter
        double depthK = Math.Clamp((world.Z + 0.2) / 1.4, 0.15, 1.0);
        // A product of two fast sines gives a jittery flicker between 0.8 and 1.0.
        double shimmer = 0.9 + 0.1 * Math.Sin(t * 13.0) * Math.Sin(t * 7.3);
        // depthK maps z -0.2 to 0 and z 1.2 to 1, clamped to 0.15 to 1. For example, z 0.5 gives
        // 0.5 and z -0.8 gives the 0.15 floor.
        Place(f.Core, pt.X, pt.Y, intensity * depthK * shimmer);
        Place(f.Halo, pt.X, pt.Y, intensity * depthK * 0.9);
        Place(f.Streak, pt.X, pt.Y, intensity * depthK * 0.75 * shimmer);
    }

    /// <summary>
    /// Centres an element at (x, y) using its explicit Width and Height, which every placed element
    /// sets, and clamps the opacity to the valid range.
    /// </summary>
    private static void Place(FrameworkElement e, double x, double y, double opacity)
    {
        Canvas.SetLeft(e, x - e.Width / 2);
        Canvas.SetTop(e, y - e.Height / 2);
        e.Opacity = Math.Clamp(opacity, 0, 1);
    }

    /// <summary>
    /// Scales each channel and clamps it to 0 to 255, so factors above 1 saturate instead of
    /// wrapping around as a byte.
    /// </summary>
    private static WpfColor Scale(WpfColor c, double k)
        => WpfColor.FromRgb((byte)Math.Clamp(c.R * k, 0, 255), (byte)Math.Clamp(c.G * k, 0, 255), (byte)Math.Clamp(c.B * k, 0, 255));

    /// <summary>
    /// Keeps an exponential moving average of frame time and permanently turns off the most costly
    /// effects when the average stays slow after the intro.
    /// </summary>
    private void AdaptQuality(double dt)
    {
        _frameCount++;
        if (dt <= 0) return;
        // Each frame adds 3% weight. With steady 50 ms frames from 16 ms, the average passes 38 ms
        // after about 35 frames.
        _frameAvg = _frameAvg * 0.97 + (dt * 1000.0) * 0.03;
        // The switch happens at most once and is never undone, even if frames speed up later.
        if (!_lowQuality && _introDone && _frameAvg > 38)
        {
            _lowQuality = true;
            _halo.Effect = null;
            _grain.Visibility = Visibility.Collapsed;
            _rays.Effect = null;
            _fog2.Visibility = Visibility.Collapsed;
        }
    }

    // ---------------- sparks ----------------

    private void SeedSparks()
    {
        // Runs once, on the first resize with a usable width; later resizes keep the existing
        // sparks, and wrap-around spreads them over the new width.
        if (ActualWidth < 10 || _sparks.Count > 0) return;
        var palette = new[]
        {
            WpfColor.FromRgb(0, 229, 255), WpfColor.FromRgb(170, 120, 255),
            WpfColor.FromRgb(235, 242, 255), WpfColor.FromRgb(255, 210, 150)
        };
        // Creates 90 sparks, each with a depth z from 0 to 1 that sets its size, speed and wobble.
        for (int i = 0; i < 90; i++)
        {
            double z = _rnd.NextDouble();
            // About 15% of sparks, those with z above 0.85, become large blurred bokeh on the near
            // canvas.
            bool near = z > 0.85;  // a few close, bokeh-sized sparks in front
            // Near sparks are 6 to 16 px; far ones are 1.2 to about 4.2 px, growing with z.
            double size = near ? 6 + _rnd.NextDouble() * 10 : 1.2 + z * 3.5;
            var c = palette[_rnd.Next(palette.Length)];
            var e = new Ellipse
            {
                Width = size, Height = size,
                Fill = new RadialGradientBrush(WpfColor.FromArgb(255, c.R, c.G, c.B), WpfColor.FromArgb(0, c.R, c.G, c.B)),
                Effect = near ? new BlurEffect { Radius = 4 + size * 0.4 } : null
            };
            (near ? _sparksNear : _sparksFar).Children.Add(e);
            // Speeds rise with depth: Vy runs from 6 to 36 px/s upward, with sideways drift of ±4
            // px/s. Near sparks have a fixed 0.35 peak opacity so their blur does not overpower
            // the scene.
            _sparks.Add(new Spark
            {
                E = e,
                X = _rnd.NextDouble() * ActualWidth,
                Y = _rnd.NextDouble() * ActualHeight,
                Vy = 6 + z * 30,
                Vx = (_rnd.NextDouble() - 0.5) * 8,
                Depth = 0.5 + z,
                Phase = _rnd.NextDouble() * 6.28,
                Speed = 0.7 + _rnd.NextDouble() * 2.4,
                Base = near ? 0.35 : 0.30 + _rnd.NextDouble() * 0.7
            });
        }
    }

    // ---------------- geometry ----------------

    private static Func<double, List<WpfPoint>> Hex(double r) => inset =>
    {
        // Moving each edge inward by `inset` shrinks the vertex radius by inset/cos 30°. For
        // example, inset 0.21 gives a radius of about 0.7575.
        double rr = r - inset / Math.Cos(Math.PI / 6);
        var pts = new List<WpfPoint>();
        for (int i = 0; i < 6; i++)
        {
            // Starting at 90 degrees puts a vertex at the top, so the hexagon points up and down
            // and is sqrt 3 (about 1.732) wide for radius 1.
            double a = (90 + 60 * i) * Math.PI / 180;
            pts.Add(new WpfPoint(rr * Math.Cos(a), rr * Math.Sin(a)));
        }
        return pts;
    };

    /// <summary>
    /// Returns seg points on a circle without repeating the first point; Lathe and Fan close the
    /// loop themselves.
    /// </summary>
    private static List<WpfPoint> Circle(double r, int seg)
    {
        var pts = new List<WpfPoint>(seg);
        for (int i = 0; i < seg; i++)
        {
            double a = 2 * Math.PI * i / seg;
            pts.Add(new WpfPoint(r * Math.Cos(a), r * Math.Sin(a)));
        }
        return pts;
    }

    /// <summary>
    /// Each of the four corners is an arc of seg+1 points, counterclockwise from the top-right. The
    /// straight edges form between the end of one arc and the start of the next, giving 4·(seg+1)
    /// points.
    /// </summary>
    private static List<WpfPoint> RoundedRect(double w, double h, double r, int seg)
    {
        var pts = new List<WpfPoint>();
        double hw = w / 2, hh = h / 2;
        // Each tuple is a corner arc centre and its starting angle in degrees; the arc centres sit
        // r in from each edge.
        var corners = new[] { (hw - r, hh - r, 0.0), (-hw + r, hh - r, 90.0), (-hw + r, -hh + r, 180.0), (hw - r, -hh + r, 270.0) };
        foreach (var (cx, cy, start) in corners)
            for (int i = 0; i <= seg; i++)
            {
                double a = (start + 90.0 * i / seg) * Math.PI / 180;
                pts.Add(new WpfPoint(cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
            }
        return pts;
    }

    /// <summary>
    /// Builds a band mesh by evaluating the outline at each profile inset and placing that ring at
    /// the profile's z, then joining each pair of consecutive rings with quads.
    /// </summary>
    private static MeshGeometry3D Lathe(Func<double, List<WpfPoint>> outline, (double inset, double z)[] profile)
    {
        var mesh = new MeshGeometry3D();
        // Every ring must contain the same number of points, since points are matched by index
        // across rings.
        var rings = profile.Select(p => outline(p.inset)).ToArray();
        // Lathe needs at least two profile entries; a single entry produces an empty mesh.
        int n = rings[0].Count;
        for (int s = 0; s < profile.Length - 1; s++)
        {
            double z0 = profile[s].z, z1 = profile[s + 1].z;
            for (int i = 0; i < n; i++)
            {
                int i1 = (i + 1) % n;
                // Each quad gets four fresh vertices instead of sharing them, so WPF's generated
                // normals stay per face and the surface shades as flat facets.
                int b = mesh.Positions.Count;
                mesh.Positions.Add(new Point3D(rings[s][i].X, rings[s][i].Y, z0));
                mesh.Positions.Add(new Point3D(rings[s][i1].X, rings[s][i1].Y, z0));
                mesh.Positions.Add(new Point3D(rings[s + 1][i1].X, rings[s + 1][i1].Y, z1));
                mesh.Positions.Add(new Point3D(rings[s + 1][i].X, rings[s + 1][i].Y, z1));
                double u0 = i / (double)n, u1 = (i + 1) / (double)n;
                double v0 = s / (double)(profile.Length - 1), v1 = (s + 1) / (double)(profile.Length - 1);
                const double SeamOffset = 0.137;
                // Each band's u is shifted by 0.137 more than the previous band, wrapped by the
                // tiled brush, so reflection seams do not line up vertically.
                double meridianOffset = (s * SeamOffset) % 1.0;
                mesh.TextureCoordinates.Add(new WpfPoint(u0 + meridianOffset, v0));
                mesh.TextureCoordinates.Add(new WpfPoint(u1 + meridianOffset, v0));
                mesh.TextureCoordinates.Add(new WpfPoint(u1 + meridianOffset, v1));
                mesh.TextureCoordinates.Add(new WpfPoint(u0 + meridianOffset, v1));

                // Two triangles per quad: (b, b+1, b+2) and (b, b+2, b+3).
                mesh.TriangleIndices.Add(b); mesh.TriangleIndices.Add(b + 1); mesh.TriangleIndices.Add(b + 2);
                mesh.TriangleIndices.Add(b); mesh.TriangleIndices.Add(b + 2); mesh.TriangleIndices.Add(b + 3);
            }
        }

        return mesh;
    }

    /// <summary>
    /// Fills a flat polygon at depth z as a fan of triangles from the centroid of its points. The
    /// texture is centred on that centroid and spans uvSize, or the outline's own extent when
    /// uvSize is null.
    /// </summary>
    private static MeshGeometry3D Fan(List<WpfPoint> outline, double z, WpfSize? uvSize = null)
    {
        var mesh = new MeshGeometry3D();
        // The centre is the average of the points, which lies inside the shapes used here because
        // each one is symmetric.
        double cx = outline.Average(p => p.X), cy = outline.Average(p => p.Y);
        double originalWidth = outline.Max(p => p.X) - outline.Min(p => p.X);
        double originalHeight = outline.Max(p => p.Y) - outline.Min(p => p.Y);
        // Passing a size lets a texture keep a fixed scale independent of the outline's measured
        // bounds.
        double uvWidth = uvSize?.Width ?? originalWidth;
        double uvHeight = uvSize?.Height ?? originalHeight;
        mesh.Positions.Add(new Point3D(cx, cy, z));
        mesh.Normals.Add(new Vector3D(0, 0, 1));
        mesh.TextureCoordinates.Add(new WpfPoint(0.5, 0.5));
        foreach (var p in outline)
        {
            mesh.Positions.Add(new Point3D(p.X, p.Y, z));
            mesh.Normals.Add(new Vector3D(0, 0, 1));
            // v is flipped because bitmap rows run downward while scene y runs upward, so images
            // appear upright on the face.
            mesh.TextureCoordinates.Add(new WpfPoint((p.X - cx) / uvWidth + 0.5, 0.5 - (p.Y - cy) / uvHeight));

        }

        // The modulo closes the fan by joining the last outline point back to the first.
        for (int i = 0; i < outline.Count; i++)
        {
            mesh.TriangleIndices.Add(0);
            mesh.TriangleIndices.Add(1 + i);
            mesh.TriangleIndices.Add(1 + (i + 1) % outline.Count);
        }
        return mesh;
    }

    // ---------------- textures ----------------

    private static BitmapSource EnvironmentMap()
    {
        // Builds a 1024 by 256 panorama to be used as a reflection: a sky gradient plus soft light
        // patches, modulated by faint banded noise.
        const int W = 1024, H = 256;
        var px = new byte[W * H * 4];
        var rnd = new System.Random(11);
        // Each tuple is (longitude centre, Gaussian width, red, green, blue weights) for one light
        // patch.
        var patches = new[]
        {
            (0.08, 0.025, 1.0, 1.0, 1.0), (0.22, 0.05, 0.25, 0.85, 1.0), (0.41, 0.018, 1.0, 0.97, 0.9),
            (0.55, 0.07, 1.00, 1.00, 1.00), (0.72, 0.04, 0.65, 0.42, 1.0), (0.88, 0.03, 1.0, 0.93, 0.82)
        };
        // Sets one fixed brightness offset of up to ±0.06 per row, giving faint horizontal
        // banding.
        var offset = new double[256];
        for (int v = 0; v < 256; v++) offset[v] = (rnd.NextDouble() - 0.5) * 0.12;

        for (int v = 0; v < H; v++)
        {
            double lat = v / (double)H;
            // The sky base is brightest at the top (0.32) and falls to 0.10 at the bottom, tinted
            // blue by the 0.75/0.82/1 channel weights.
            double zen = 0.10 + 0.22 * (1 - lat) * (1 - lat);
            // The drift restarts at 0 for each row and then random-walks across it, adding streaky
            // cloud texture along the row.
            double drift = 0;
            for (int u = 0; u < W; u++)
            {
                double lon = u / (double)W;
                double r = zen * 0.75, g = zen * 0.82, b = zen;
                foreach (var pt in patches)
                {
                    // The distance wraps around longitude 0/1, so patches near an edge continue
                    // across the seam and the texture tiles horizontally.
                    double d = Math.Min(Math.Abs(lon - pt.Item1), 1 - Math.Abs(lon - pt.Item1));
                    // A Gaussian falloff in longitude, scaled from full strength at the top row to
                    // 55% at the bottom.
                    double weight = Math.Exp(-(d * d) / (2 * pt.Item2 * pt.Item2)) * (0.55 + 0.45 * (1 - lat));
                    r += pt.Item3 * weight; g += pt.Item4 * weight; b += pt.Item5 * weight;
                }

                // Each step keeps 94% of the previous drift and adds up to ±0.025.
                drift = drift * 0.94 + (rnd.NextDouble() - 0.5) * 0.05;
                double cloud = 1.0 + offset[v] + drift;
                int i = (v * W + u) * 4;
                // Bgra32 stores blue first, so the bytes are written in b, g, r order with opaque
                // alpha. Bright patch centres exceed 1 and clamp to 255.
                px[i] = (byte)Math.Clamp(b * cloud * 255, 0, 255);
                px[i + 1] = (byte)Math.Clamp(g * cloud * 255, 0, 255);
                px[i + 2] = (byte)Math.Clamp(r * cloud * 255, 0, 255);
                px[i + 3] = 255;
            }
        }

        // Frozen so the bitmap is immutable and can be shared by the brush without change
        // tracking.
        var bmp = BitmapSource.Create(W, H, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, px, W * 4);
        bmp.Freeze(); return bmp;
    }

    /// <summary>A tileable fog texture of layered value noise, shading from cyan to violet
    /// across its width. Alpha carries the density.</summary>
    private static BitmapSource FogTexture()
    {
        // Fixed seeds here and in the other texture builders make the generated images identical
        // on every run.
        const int W = 512, H = 256;
        var rnd = new System.Random(5);

        // Returns a lattice of random values with one extra column and row for the interpolation
        // neighbour.
        double[,] Grid(int gw, int gh)
        {
            var g = new double[gw + 1, gh + 1];
            for (int u = 0; u <= gw; u++)
                for (int v = 0; v <= gh; v++) g[u, v] = rnd.NextDouble();
            for (int v = 0; v <= gh; v++) g[gw, v] = g[0, v]; // periodic both ways so the ribbons never seam
            for (int u = 0; u <= gw; u++) g[u, gh] = g[u, 0];
            return g;
        }

        // Three scales of noise, from broad banks to finer detail.
        var layers = new[] { (Grid(4, 2), 4, 2, 0.55), (Grid(8, 4), 8, 4, 0.28), (Grid(16, 8), 16, 8, 0.17) };

        // Three octaves with weights 0.55, 0.28 and 0.17 sum to 1, so the raw density stays in 0
        // to 1.
        var px = new byte[W * H * 4];
        for (int v = 0; v < H; v++)
        {
            for (int u = 0; u < W; u++)
            {
                double d = 0;
                foreach (var (g, gw, gh, weight) in layers)
                {
                    // Scales the pixel into lattice cells; for example, u 256 of 512 in the 4-wide
                    // layer gives su 2.0.
                    double su = u / (double)W * gw, sv = v / (double)H * gh;
                    int x0 = (int)su, y0 = (int)sv;
                    double tu = su - x0, tv = sv - y0;
                    // Smoothstep on the fraction hides the lattice lines that plain linear
                    // interpolation would show.
                    tu = tu * tu * (3 - 2 * tu); tv = tv * tv * (3 - 2 * tv);
                    double a0 = g[x0, y0] + (g[x0 + 1, y0] - g[x0, y0]) * tu;
                    double b0 = g[x0, Math.Min(y0 + 1, gh)] + (g[x0 + 1, Math.Min(y0 + 1, gh)] - g[x0, Math.Min(y0 + 1, gh)]) * tu;
                    d += (a0 + (b0 - a0) * tv) * weight;
                }
                // Raises contrast: density below 0.42 becomes clear air and above about 0.875
                // becomes full, which splits the fog into separate banks.
                d = Math.Clamp((d - 0.42) * 2.2, 0, 1);
                double x = u / (double)W;

                // Colour depends only on horizontal position, running across the texture's width.
                double r = 255 * (0.9 - 0.1 * x);
                double gc = 200 * (1 - x) + 90 * x;
                double b = 40 * (1 - x) + 150 * x;
                int i = (v * W + u) * 4;
                // In Bgra32 byte order, the value computed as r lands in blue and b lands in red.
                // Left pixels come out as blue 229, green 200, red 40 (cyan), and right pixels as
                // blue 204, green 90, red 150 (violet).
                px[i] = (byte)r; px[i + 1] = (byte)gc; px[i + 2] = (byte)b;
                // Peak alpha is 150 of 255, and the layers' own opacities of 0.32 and 0.20 thin
                // the fog further.
                px[i + 3] = (byte)(d * 150);
            }
        }

        var bmp = BitmapSource.Create(W, H, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, px, W * 4);
        bmp.Freeze(); return bmp;
    }

    /// <summary>
    /// Opaque grey noise, one random level per pixel; it is drawn at 4.5% opacity over the scene.
    /// </summary>
    private static BitmapSource GrainTexture()
    {
        var px = new byte[256 * 256 * 4];
        var rnd = new System.Random(9);
        for (int i = 0; i < 256 * 256; i++)
        {
            byte v = (byte)rnd.Next(256);
            px[i * 4] = v; px[i * 4 + 1] = v; px[i * 4 + 2] = v; px[i * 4 + 3] = 255;
        }
        var bmp = BitmapSource.Create(256, 256, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, px, 256 * 4);
        bmp.Freeze(); return bmp;
    }

    /// <summary>
    /// A vertical, banded metallic gradient, used by the large emblem text on the visor face.
    /// </summary>
    private static WpfBrush PlatinumText() => new WpfLinearGradientBrush
    {
        StartPoint = new WpfPoint(0, 0), EndPoint = new WpfPoint(0, 1),
        GradientStops =
        {
            new GradientStop(WpfColor.FromRgb(255, 255, 255), 0), new GradientStop(WpfColor.FromRgb(214, 222, 236), 0.30),
            new GradientStop(WpfColor.FromRgb(120, 130, 152), 0.52), new GradientStop(WpfColor.FromRgb(236, 241, 250), 0.72),
            new GradientStop(WpfColor.FromRgb(168, 178, 198), 1)
        }
    };

    /// <summary>
    /// Lays out the element offscreen at exactly w by h and draws it into a 96 dpi bitmap. Measure
    /// and Arrange are required because the element is never in a visible tree, so it would
    /// otherwise have no size.
    /// </summary>
    private static BitmapSource Render(FrameworkElement el, int w, int h)
    {
        el.Measure(new WpfSize(w, h)); el.Arrange(new WpfRect(0, 0, w, h)); el.UpdateLayout();
        var rtb = new RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(el); rtb.Freeze(); return rtb;
    }

    /// <summary>The droid's face: the CALLAREL emblem rendered to its own 800×1325 bitmap,
    /// used as the emissive texture of the visor.</summary>
    private static BitmapSource PhoneFace()
    {
        // The face is drawn at 800 by 1325 pixels and then stretched onto the visor through
        // texture coordinates.
        var grid = new Grid { Width = 800, Height = 1325 };
        grid.Children.Add(new Border
        {
            CornerRadius = new System.Windows.CornerRadius(80),
            Background = new RadialGradientBrush(WpfColor.FromRgb(24, 40, 80), WpfColor.FromRgb(3, 4, 10))
            { GradientOrigin = new WpfPoint(0.5, 0.32), Center = new WpfPoint(0.5, 0.40), RadiusX = 0.95, RadiusY = 0.7 }
        });

        // A hexagon outline tiled every 60 by 69 px at 8% opacity gives a faint honeycomb texture
        // behind the emblem.
        var motifs = new System.Windows.Shapes.Rectangle
        {
            Opacity = 0.08,
            Fill = new DrawingBrush(new GeometryDrawing(null, new WpfPen(new WpfSolidColorBrush(WpfColor.FromRgb(0, 229, 255)), 2),
                    Geometry.Parse("M 30,0 L 60,17 L 60,52 L 30,69 L 0,52 L 0,17 Z")))
            { TileMode = TileMode.Tile, Viewport = new System.Windows.Rect(0, 0, 60, 69), ViewportUnits = BrushMappingMode.Absolute }
        };
        // A separate clipping border holds the pattern, since a Rectangle fill has no corner
        // radius of its own.
        grid.Children.Add(new Border { CornerRadius = new System.Windows.CornerRadius(80), ClipToBounds = true, Child = motifs });

        // The bottom margin of 40 nudges the emblem slightly above the true centre of the face.
        var emblem = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 40) };
        // A fixed 360 by 230 canvas holds the figure, so its shapes use absolute coordinates.
        var android = new Canvas { Width = 360, Height = 230, HorizontalAlignment = HorizontalAlignment.Center };
        var gA = new WpfLinearGradientBrush(WpfColor.FromRgb(90, 255, 190), WpfColor.FromRgb(20, 190, 120), 90);
        // The arc from (24, 216) to (336, 216) with radius 156 forms a dome head, with its strong
        // green glow. The lines below add antennae and the dark circles add eyes.
        android.Children.Add(new Path
        {
            Data = Geometry.Parse("M 24,216 A 156,156 0 0 1 336,216 Z"), Fill = gA,
            Effect = new DropShadowEffect { Color = WpfColor.FromRgb(34, 227, 154), BlurRadius = 60, ShadowDepth = 0, Opacity = 1.0 }
        });
        android.Children.Add(new Line { X1 = 102, Y1 = 94, X2 = 60, Y2 = 26, Stroke = gA, StrokeThickness = 16, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        android.Children.Add(new Line { X1 = 258, Y1 = 94, X2 = 300, Y2 = 26, Stroke = gA, StrokeThickness = 16, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        // Eyes are 32 px circles at x 110 and 218, placed symmetrically about the canvas centre of
        // 180.
        foreach (double x in new[] { 110.0, 218 })
        {
            var c = new Ellipse { Width = 32, Height = 32, Fill = new WpfSolidColorBrush(WpfColor.FromRgb(4, 7, 16)) };
            Canvas.SetLeft(c, x); Canvas.SetTop(c, 134);
            android.Children.Add(c);
        }

        emblem.Children.Add(android);
        // Large platinum lettering with a cyan glow sits under the figure.
        emblem.Children.Add(new TextBlock
        {
            Text = "CALLAREL", FontFamily = new FontFamily("Segoe UI Black, Segoe UI"), FontWeight = FontWeights.Black, FontSize = 236,
            Foreground = PlatinumText(), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 26, 0, 0),
            Effect = new DropShadowEffect { Color = WpfColor.FromRgb(0, 229, 255), BlurRadius = 40, ShadowDepth = 0, Opacity = 0.85 }
        });
        // The spaced-out subtitle uses a cyan-to-violet gradient matching the glow strips.
        emblem.Children.Add(new TextBlock
        {
            Text = "D R O I D F O R G E", FontFamily = new FontFamily("Segoe UI"), FontWeight = FontWeights.Bold, FontSize = 50,
            Foreground = new WpfLinearGradientBrush(WpfColor.FromRgb(0, 229, 255), WpfColor.FromRgb(170, 120, 255), 0),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0)
        });
        grid.Children.Add(emblem);

        // A translucent white gradient from the top-left corner adds a glassy gloss over the whole
        // face.
        grid.Children.Add(new Border
        {
            CornerRadius = new System.Windows.CornerRadius(80),
            Background = new WpfLinearGradientBrush(
                WpfColor.FromArgb(56, 255, 255, 255), WpfColor.FromArgb(0, 255, 255, 255), new WpfPoint(0, 0), new WpfPoint(0.65, 0.5))
        });

        // A camera lens at the top of the face.
        var lens = new Ellipse { Width = 40, Height = 40, Fill = WpfBrushes.Black, Stroke = new WpfSolidColorBrush(WpfColor.FromRgb(40, 52, 86)), StrokeThickness = 4, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 46, 0, 0) };
        // Added last, so the lens draws on top of the gloss and emblem.
        grid.Children.Add(lens);

        // Renders once; the result is reused as the emissive visor texture and never redrawn.
        return Render(grid, 800, 1325);
    }

}
