/*
 * Draws a round power toggle entirely in OnRender, on a 320 x 320 canvas scaled to the control's
 * smaller side, behind an empty transparent template. The four dependency properties and the
 * inherited pressed, hover, focus and enabled states all end in a repaint, and IsActive and IsBusy
 * changes also go through UpdateAnimation. While busy, a per-frame CompositionTarget.Rendering
 * handler advances a shared RotateTransform from a Stopwatch, and OnRender pushes that transform
 * around the busy arc. Load, unload, visibility, window minimising and the system animation
 * setting each re-check whether that handler should stay subscribed.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Tortetix.Windows.Controls
{
    // Round power button drawn as vector graphics in OnRender.
    //   - IsActive / IsBusy: symbol tinted with StateColor
    //   - IsBusy: rotating arc around the symbol
    //   - IsDark: dark body
    public sealed class PowerButton : System.Windows.Controls.Button
    {
        /// <summary>
        /// Changing this re-runs UpdateAnimation and repaints through OnStateChanged. When true,
        /// the symbol uses the active tint, and the glow's centre alpha rises from 10 to 30.
        /// </summary>
        public static readonly DependencyProperty IsActiveProperty =
            DependencyProperty.Register(
                nameof(IsActive),
                typeof(bool),
                typeof(PowerButton),
                new FrameworkPropertyMetadata(false, OnStateChanged));

        /// <summary>
        /// Besides tinting the symbol, this is the property that can start the rotation:
        /// UpdateAnimation requires it, and OnRender draws the spinning arc only while it is true.
        /// </summary>
        public static readonly DependencyProperty IsBusyProperty =
            DependencyProperty.Register(
                nameof(IsBusy),
                typeof(bool),
                typeof(PowerButton),
                new FrameworkPropertyMetadata(false, OnStateChanged));

        /// <summary>
        /// Only a SolidColorBrush is honoured: OnRender reads its Color, and any other brush type
        /// falls back to the built-in active tint. AffectsRender repaints without re-checking the
        /// animation.
        /// </summary>
        public static readonly DependencyProperty StateColorProperty =
            DependencyProperty.Register(
                nameof(StateColor),
                typeof(Brush),
                typeof(PowerButton),
                new FrameworkPropertyMetadata(
                    Brushes.Crimson,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Selects between the two prebuilt bodies and raises the inner disc's alpha from 14 to 36.
        /// AffectsRender is enough here because the animation does not depend on it.
        /// </summary>
        public static readonly DependencyProperty IsDarkProperty =
            DependencyProperty.Register(
                nameof(IsDark),
                typeof(bool),
                typeof(PowerButton),
                new FrameworkPropertyMetadata(
                    false,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Both bodies are built and frozen once for the type, so every instance and every frame
        /// reuses the same drawing instead of rebuilding gradients.
        /// </summary>
        private static readonly DrawingGroup LightBody = CreateBody(false);
        private static readonly DrawingGroup DarkBody = CreateBody(true);

        // Open clockwise gap at the top.
        private static readonly StreamGeometry PowerArc =
            Arc(new Point(160, 160), 41, -53, 233);

        /// <summary>
        /// The power arc above sweeps 286 degrees, from -53 to 233, which leaves a 74-degree gap
        /// centred on -90. That is straight up because WPF's y axis points down. This arc spans
        /// only 75 degrees, from -95 to -20, on radius 119, outside the 107-unit body, so Arc
        /// clears the large-arc flag.
        /// </summary>
        private static readonly StreamGeometry BusyArc =
            Arc(new Point(160, 160), 119, -95, -20);

        /// <summary>
        /// Registers the type as its own default style key, makes the background transparent by
        /// default and shows a hand cursor over the control.
        /// </summary>
        static PowerButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(PowerButton),
                new FrameworkPropertyMetadata(typeof(PowerButton)));

            BackgroundProperty.OverrideMetadata(
                typeof(PowerButton),
                new FrameworkPropertyMetadata(Brushes.Transparent));

            CursorProperty.OverrideMetadata(
                typeof(PowerButton),
                new FrameworkPropertyMetadata(System.Windows.Input.Cursors.Hand));
        }

        /// <summary>
        /// Measures time since the busy animation last started. OnRendering derives the angle from
        /// it, so the spin speed does not depend on the frame rate.
        /// </summary>
        private readonly Stopwatch animationClock = new Stopwatch();
        /// <summary>
        /// Rotates about (160,160), the canvas centre, so the busy arc spins in place. It is pushed
        /// inside OnRender's scale, so that centre is in canvas units, not pixels.
        /// </summary>
        private readonly RotateTransform busyRotation = new RotateTransform(0, 160, 160);

        public PowerButton()
        {
            // Keeps a theme style from supplying its own template over the one set below.
            OverridesDefaultStyle = true;

            // The template is one transparent Border that takes no hit tests, so nothing in the
            // visual tree covers what OnRender draws, and hit tests fall through to this control's
            // HitTestCore.
            var root = new FrameworkElementFactory(typeof(Border));
            root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            root.SetValue(IsHitTestVisibleProperty, false);

            Template = new ControlTemplate(typeof(PowerButton))
            {
                VisualTree = root
            };

            // Focus is still allowed, but the default focus rectangle is removed. OnRender draws
            // its own ring at radius 96 instead.
            FocusVisualStyle = null;
            Focusable = true;

            // These handlers keep the render subscription in step with whether the control is
            // shown. Unloaded also detaches the static events, which would otherwise keep
            // referencing this instance.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            IsVisibleChanged += OnVisibilityChanged;
        }

        public bool IsActive
        {
            get => (bool)GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }

        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        public Brush StateColor
        {
            get => (Brush)GetValue(StateColorProperty);
            set => SetValue(StateColorProperty, value);
        }

        public bool IsDark
        {
            get => (bool)GetValue(IsDarkProperty);
            set => SetValue(IsDarkProperty, value);
        }

        /// <summary>
        /// Shared by IsActive and IsBusy. The animation is re-checked first, and the repaint
        /// follows even when the animation state stays the same, because the tint depends on both
        /// properties.
        /// </summary>
        private static void OnStateChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var self = (PowerButton)d;
            self.UpdateAnimation();
            self.InvalidateVisual();
        }

        /// <summary>
        /// Captured on Loaded so the same window's events can be detached on Unloaded. It is null
        /// when there is no window, and UpdateAnimation then skips the minimised check.
        /// </summary>
        private Window ownerWindow;
        /// <summary>
        /// Prevents adding OnRendering twice: UpdateAnimation subscribes only while this is false,
        /// and StopAnimation clears it.
        /// </summary>
        private bool renderingSubscribed;

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ownerWindow = Window.GetWindow(this);
            if (ownerWindow != null)
            {
                ownerWindow.StateChanged += OnWindowStateChanged;
                ownerWindow.Activated += OnWindowActivated;
            }

            // A static event, so OnUnloaded removes it in the same way as the window events.
            SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;

            UpdateAnimation();
            InvalidateVisual();
            // Queues a second repaint at Render priority, after layout has settled. It is skipped
            // if the control was unloaded or hidden in the meantime.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
            {
                if (IsLoaded && IsVisible)
                    InvalidateVisual();
            }));
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            StopAnimation();
            if (ownerWindow != null)
            {
                ownerWindow.StateChanged -= OnWindowStateChanged;
                ownerWindow.Activated -= OnWindowActivated;
            }
            ownerWindow = null;
            SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
        }

        private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateAnimation();
            InvalidateVisual();
        }

        /// <summary>
        /// Minimising the window stops the spin, and restoring it resumes, through the WindowState
        /// check in UpdateAnimation.
        /// </summary>
        private void OnWindowStateChanged(object sender, EventArgs e)
        {
            UpdateAnimation();
            InvalidateVisual();
        }

        /// <summary>
        /// Activation does not affect the animation, so only a repaint is requested.
        /// </summary>
        private void OnWindowActivated(object sender, EventArgs e)
        {
            InvalidateVisual();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo info)
        {
            base.OnRenderSizeChanged(info);
            // A resize changes the side used to scale the 320-unit canvas, so the whole drawing is
            // redone.
            InvalidateVisual();
        }

        private void OnSystemParametersChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the client-area animation setting matters. Turning it off stops the spin, and
            // turning it back on resumes it if the control is still busy.
            if (e.PropertyName == nameof(SystemParameters.ClientAreaAnimation))
            {
                UpdateAnimation();
            }
        }

        private void UpdateAnimation()
        {
            // All five conditions must hold. For example, a busy, loaded and visible control in a
            // minimised window stops spinning. If the handler is already subscribed and should
            // stay, nothing happens, so the clock is not restarted mid-spin.
            bool shouldAnimate =
                IsLoaded &&
                IsVisible &&
                IsBusy &&
                SystemParameters.ClientAreaAnimation &&
                (ownerWindow == null || ownerWindow.WindowState != WindowState.Minimized);

            if (shouldAnimate && !renderingSubscribed)
            {
                animationClock.Restart();
                CompositionTarget.Rendering += OnRendering;
                renderingSubscribed = true;
            }
            else if (!shouldAnimate)
            {
                StopAnimation();
            }
        }

        private void StopAnimation()
        {
            // The guard avoids removing a handler that was never added. The resets below still run
            // every time, leaving the arc at angle 0 and requesting a repaint.
            if (renderingSubscribed)
            {
                CompositionTarget.Rendering -= OnRendering;
            }

            renderingSubscribed = false;
            animationClock.Stop();
            busyRotation.Angle = 0;
            InvalidateVisual();
        }

        private void OnRendering(object sender, EventArgs e)
        {
            // Turns at 160 degrees per second; for example, after 2.5 s the angle is 400 % 360 =
            // 40. There is no InvalidateVisual here: the arc moves because OnRender pushed this
            // same unfrozen RotateTransform object.
            busyRotation.Angle = (animationClock.Elapsed.TotalSeconds * 160) % 360;
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // These inherited states do not repaint this control on their own, so each change
            // requests one. This updates the symbol opacity, the focus ring or the disabled
            // colour.
            if (e.Property == IsPressedProperty ||
                e.Property == IsMouseOverProperty ||
                e.Property == IsKeyboardFocusedProperty ||
                e.Property == IsEnabledProperty)
            {
                InvalidateVisual();
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            double side = Math.Min(RenderSize.Width, RenderSize.Height);
            // An empty or zero size draws nothing. Because this return comes before any Push,
            // there are no transforms left to pop.
            if (side <= 0)
                return;

            // The target occupies this exact content box. Use every pixel.
            dc.PushTransform(new TranslateTransform(
                (ActualWidth - side) / 2.0,
                (ActualHeight - side) / 2.0));
            // Every coordinate below is on the 320 x 320 canvas. For example, a 64 x 48 control
            // gives side 48, a horizontal offset of 8 and a scale of 0.15.
            dc.PushTransform(new ScaleTransform(side / 320.0, side / 320.0));

            var center = new Point(160, 160);
            var custom = StateColor as SolidColorBrush;
            // Active or busy uses StateColor when it is a SolidColorBrush and otherwise a fixed
            // colour. The idle state uses a second fixed colour.
            Color tint = (IsActive || IsBusy)
                ? (custom == null ? Color.FromRgb(0xED, 0x00, 0x15) : custom.Color)
                : Color.FromRgb(0xED, 0x23, 0x3A);

            // Fades from the tint at the centre to fully transparent at the edge of the 158-unit
            // ellipse, almost the whole canvas.
            var glow = new RadialGradientBrush(
                new GradientStopCollection
                {
            new GradientStop(Color.FromArgb(IsActive ? (byte)30 : (byte)10, tint.R, tint.G, tint.B), 0.0),
            new GradientStop(Color.FromArgb(0, tint.R, tint.G, tint.B), 1.0)
                });

            // Order matters because each layer covers the previous one: glow, then body, then the
            // tinted inner disc with its rim at radius 104, then the symbol.
            dc.DrawEllipse(glow, null, center, 158, 158);
            dc.DrawDrawing(IsDark ? DarkBody : LightBody);
            dc.DrawEllipse(
                new SolidColorBrush(Color.FromArgb(IsDark ? (byte)36 : (byte)14, tint.R, tint.G, tint.B)),
                new Pen(new SolidColorBrush(Color.FromArgb(100, tint.R, tint.G, tint.B)), 1.5),
                center, 104, 104);

            // A disabled control draws the symbol, focus ring and busy arc in one fixed colour,
            // whatever the active state.
            var symbolBrush = new SolidColorBrush(
                IsEnabled
                    ? tint
                    : Color.FromRgb(0xA0, 0xA7, 0xB4));

            // Pressed is checked first because the pointer is usually still over the button while
            // it is pressed.
            if (IsPressed)
            {
                symbolBrush.Opacity = 0.65;
            }
            else if (IsMouseOver)
            {
                symbolBrush.Opacity = 0.85;
            }

            var line = new Pen(symbolBrush, 10)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };

            dc.DrawGeometry(null, line, PowerArc);
            // The arc's open ends sit near y 127 (radius 41 at -53 and 233 degrees), so this bar
            // from y 109 to 153 rises above them through the gap.
            dc.DrawLine(line, new Point(160, 109), new Point(160, 153));

            if (IsKeyboardFocused)
            {
                dc.DrawEllipse(
                    null,
                    new Pen(symbolBrush, 1.5),
                    center,
                    96, 96);
            }

            if (IsBusy)
            {
                // Pushed after the scale, so the rotation centre is in canvas units. The single
                // Pop that follows removes only this rotation.
                dc.PushTransform(busyRotation);
                dc.DrawGeometry(
                    null,
                    new Pen(symbolBrush, 3)
                    {
                        StartLineCap = PenLineCap.Round,
                        EndLineCap = PenLineCap.Round
                    },
                    BusyArc);
                dc.Pop();
            }

            // These pop the scale and then the translation pushed at the start.
            dc.Pop();
            dc.Pop();
        }

        protected override HitTestResult HitTestCore(PointHitTestParameters parameters)
        {
            // Accepts only points inside a circle of radius 114/320 of the smaller side, slightly
            // larger than the 107-unit body, so clicks in the corners are ignored. For example, a
            // 320-pixel control accepts points up to 114 pixels from its centre.
            Point center = new Point(ActualWidth / 2.0, ActualHeight / 2.0);
            double visibleRadius = Math.Min(ActualWidth, ActualHeight) * 114.0 / 320.0;
            double dx = parameters.HitPoint.X - center.X;
            double dy = parameters.HitPoint.Y - center.Y;

            return dx * dx + dy * dy <= visibleRadius * visibleRadius
                ? new PointHitTestResult(this, parameters.HitPoint)
                : null;
        }

        private static DrawingGroup CreateBody(bool dark)
        {
            // The shadow is centred 13 units below the body and is slightly taller than wide. The
            // group is frozen so the shared static instance can be used by every button.
            var group = new DrawingGroup();
            var center = new Point(160, 160);
            using (DrawingContext dc = group.Open())
            {
                var shadow = new RadialGradientBrush(
                    new GradientStopCollection
                    {
            new GradientStop(Color.FromArgb(dark ? (byte)48 : (byte)20, 35, 45, 63), 0.65),
            new GradientStop(Colors.Transparent, 1.0)
                    });
                dc.DrawEllipse(shadow, null, new Point(160, 173), 129, 132);

                var body = new LinearGradientBrush(
                    new GradientStopCollection
                    {
            new GradientStop(dark ? Color.FromRgb(37,49,67) : Color.FromRgb(255,255,255), 0.0),
            new GradientStop(dark ? Color.FromRgb(26,37,53) : Color.FromRgb(248,250,253), 0.44),
            new GradientStop(dark ? Color.FromRgb(23,32,47) : Color.FromRgb(233,239,247), 1.0)
                    },
                    new Point(0.2, 0),
                    new Point(0.8, 1));
                dc.DrawEllipse(
                    body,
                    new Pen(new SolidColorBrush(dark ? Color.FromRgb(53,68,87) : Colors.White), 2),
                    center,
                    107, 107);
            }
            group.Freeze();
            return group;
        }

        private static StreamGeometry Arc(
            Point center,
            double radius,
            double startDegrees,
            double endDegrees)
        {
            // Angles are in degrees from the positive x axis, and with y pointing down, larger
            // angles move clockwise on screen. The large-arc flag comes from the raw span, for
            // example 286 for the power arc.
            double start = startDegrees * Math.PI / 180.0;
            double end = endDegrees * Math.PI / 180.0;
            var geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                context.BeginFigure(new Point(
                    center.X + Math.Cos(start) * radius,
                    center.Y + Math.Sin(start) * radius), false, false);
                context.ArcTo(new Point(
                    center.X + Math.Cos(end) * radius,
                    center.Y + Math.Sin(end) * radius), new Size(radius, radius),
                    0,
                    Math.Abs(endDegrees - startDegrees) > 180,
                    SweepDirection.Clockwise,
                    true,
                    false);
            }
            geometry.Freeze();
            return geometry;
        }
    }
}
