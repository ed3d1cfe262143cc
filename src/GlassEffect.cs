/*
 * Wraps a compiled pixel shader as a WPF effect, feeding it a sampled brush and two four-component
 * constants, plus a static helper that sizes the rounded end of a progress band.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;

namespace LiteratureClock;

public sealed class GlassEffect : ShaderEffect
{
    /// <summary>
    /// Binds the brush to shader sampler register 0.
    /// </summary>
    public static readonly DependencyProperty InputProperty = ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(GlassEffect), 0);
    /// <summary>
    /// Each change pushes the value to shader constant register 0; the default is (1, 1, 0, 0).
    /// </summary>
    public static readonly DependencyProperty GeometryProperty = DependencyProperty.Register("Geometry", typeof(Point4D), typeof(GlassEffect),
        new UIPropertyMetadata(new Point4D(1, 1, 0, 0), ShaderEffect.PixelShaderConstantCallback(0)));
    /// <summary>
    /// Pushed to constant register 1; the default is all zeros.
    /// </summary>
    public static readonly DependencyProperty TintProperty = DependencyProperty.Register("Tint", typeof(Point4D), typeof(GlassEffect),
        new UIPropertyMetadata(new Point4D(0, 0, 0, 0), ShaderEffect.PixelShaderConstantCallback(1)));
    public Brush? Input { get => (Brush?)GetValue(InputProperty); set => SetValue(InputProperty, value); }
    public Point4D Geometry { get => (Point4D)GetValue(GeometryProperty); set => SetValue(GeometryProperty, value); }
    public Point4D Tint { get => (Point4D)GetValue(TintProperty); set => SetValue(TintProperty, value); }

    // Rounds the end of the completed band, at most half its height or width.
    // Smooths the end cap to zero at completion.
    public static double Radius(double progress, double width, double height)
    {
        // Ramps from 0 at progress 0.92 to 1 at completion; progress 0.96 gives 0.5.
        double rounding = Math.Clamp((progress - .92) / .08, 0, 1);
        // Smoothstep fade: width 200, height 40, progress 0.96 gives min(28, 20, 96) = 20 × 0.5 =
        // 10.
        return Math.Min(28, Math.Min(height / 2, width * progress / 2)) * (1 - rounding * rounding * (3 - 2 * rounding));
    }
    // Loads the compiled pixel shader from the application's resources.
    public GlassEffect() { PixelShader = new PixelShader { UriSource = new("pack://application:,,,/Literature Clock;component/Shaders/OpticalGlass.ps") }; UpdateShaderValue(InputProperty); UpdateShaderValue(GeometryProperty); UpdateShaderValue(TintProperty); }
}
