/*
 * Shows a 54-pixel shield image inside a halo grid that ignores mouse input, with two drop-shadow
 * glows that can pulse in scale, blur and opacity. When the control is loaded, it subscribes to
 * its owner window's state and close events and to system parameter changes. It unsubscribes on
 * unload or when the owner closes. Each of these events calls Refresh, which decides whether the
 * pulse should run and restarts the animations only when that decision changes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace ZennoRio.Security.Scanner;

internal sealed class ScannerPromoShieldView : Grid
{
    /// <summary>
    /// The owner's visibility and minimized state decide whether the pulse runs.
    /// </summary>
    private readonly Window owner;
    private readonly ScaleTransform scale = new();
    /// <summary>
    /// Keeps the subscriptions from being added twice if Loaded fires again.
    /// </summary>
    private bool attached;
    /// <summary>
    /// Lets Refresh skip restarting animations that are already in the state it wants.
    /// </summary>
    private bool motionRunning;
    internal ScannerPromoShieldView(Window owner)
    {
        this.owner = owner; Width = 54; Height = 54; IsHitTestVisible = false;
        RenderTransform = scale; RenderTransformOrigin = new(.5, .5);
        Grid halo = new() { Width = 54, Height = 54, Effect = lime };
        halo.Children.Add(new Image
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/ZennoRio.Security.Scanner;component/Assets/PromoShieldApproved.png", UriKind.Absolute)),
            Width = 54, Height = 54,
            Stretch = Stretch.Uniform,
            Effect = blue,
            SnapsToDevicePixels = true
        });
        Children.Add(halo);
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        IsVisibleChanged += (_, _) => Refresh();
    }
    /// <summary>
    /// Field initializers run before the constructor body, so both effects already exist when the
    /// constructor assigns them.
    /// </summary>
    readonly DropShadowEffect blue = new() { Color = Color.FromRgb(8, 119, 255), ShadowDepth = 0, BlurRadius = 3, Opacity = .25 };
    readonly DropShadowEffect lime = new() { Color = Color.FromRgb(183, 255, 57), ShadowDepth = 0, BlurRadius = 1, Opacity = .31 };
    void Attach() { if (!attached) { owner.StateChanged += OwnerChanged; owner.Closed += OwnerClosed; SystemParameters.StaticPropertyChanged += ParametersChanged; attached = true; } Refresh(); }
    void Detach() { if (attached) { owner.StateChanged -= OwnerChanged; owner.Closed -= OwnerClosed; SystemParameters.StaticPropertyChanged -= ParametersChanged; attached = false; } Stop(); }
    void OwnerChanged(object? sender, EventArgs e) => Refresh();
    void OwnerClosed(object? sender, EventArgs e) => Detach();
    /// <summary>
    /// A null property name means any static parameter may have changed, so that case also triggers
    /// a refresh.
    /// </summary>
    void ParametersChanged(object? sender, PropertyChangedEventArgs e) { if (e.PropertyName is null or nameof(SystemParameters.ClientAreaAnimation)) Refresh(); }
    /// <summary>
    /// Passing null to BeginAnimation removes the animation, so each property falls back to its
    /// base value, such as scale 1 or blue's opacity .25.
    /// </summary>
    void Stop()
    {
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        blue.BeginAnimation(DropShadowEffect.BlurRadiusProperty, null);
        blue.BeginAnimation(DropShadowEffect.OpacityProperty, null);
        lime.BeginAnimation(DropShadowEffect.BlurRadiusProperty, null);
        lime.BeginAnimation(DropShadowEffect.OpacityProperty, null);
        motionRunning = false;
    }
    /// <summary>
    /// Each leg lasts 1.2 s, and AutoReverse makes a full cycle 2.4 s.
    /// </summary>
    static DoubleAnimation Pulse(double from, double to) => new(from, to, TimeSpan.FromSeconds(1.2)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
    void Refresh()
    {
        bool run = attached && IsLoaded && IsVisible && owner.IsVisible && owner.WindowState != WindowState.Minimized && SystemParameters.ClientAreaAnimation;
        // Stopping first clears the old animations before a restart or when motion must switch
        // off.
        if (run == motionRunning) return; Stop(); if (!run) return;
        // The pulse grows from the centre because the transform origin is (.5, .5).
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, Pulse(.97, 1.035));
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, Pulse(.97, 1.035));
        blue.BeginAnimation(DropShadowEffect.BlurRadiusProperty, Pulse(2, 6));
        blue.BeginAnimation(DropShadowEffect.OpacityProperty, Pulse(.22, .44));
        lime.BeginAnimation(DropShadowEffect.BlurRadiusProperty, Pulse(1, 3));
        lime.BeginAnimation(DropShadowEffect.OpacityProperty, Pulse(.31, .5));
        motionRunning = true;
    }
}
