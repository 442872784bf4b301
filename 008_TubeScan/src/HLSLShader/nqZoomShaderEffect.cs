/*
 * Shows a magnified part of an image through a pixel shader. Each dependency property is tied to a
 * shader register: the sampler to s0 and the others to c0 to c4 in declaration order. The
 * constructor pushes all current values once. The bytecode is compiled on first construction and
 * shared by every instance. Paddings have no property wrapper and are set only through
 * SetPaddings.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;

namespace HLSLShader
{
    /// <summary>
    /// Shows a zoomed part of an image: the area inside the paddings shows the image from (OffsetX, OffsetY)
    /// (fractions of the image) magnified by Zoom; the paddings stay transparent.
    /// </summary>
    public class nqZoomShaderEffect : ShaderEffect
    {
        /// <summary>
        /// Texture 200 x 100 with paddings 20, 10, 20, 10 maps uv (0.5, 0.5) to local (80 / 160, 40
        /// / 80) = (0.5, 0.5). With zoom 2 and offsetX 0.25, x is sampled at 0.25 + 0.25 = 0.5.
        /// Outside the padded area, inside is 0 and zeroes every channel, alpha included.
        /// </summary>
        private const string Source = @"
sampler2D input : register(s0);
float zoom : register(c0);
float offsetX : register(c1);
float offsetY : register(c2);
float4 paddings : register(c3);
float2 textureSize : register(c4);
float4 main(float2 uv : TEXCOORD) : COLOR
{
    float2 local = (uv * textureSize - paddings.xy) / (textureSize - paddings.xy - paddings.zw);
    float inside = step(0, local.x) * step(0, local.y) * step(local.x, 1) * step(local.y, 1);
    return tex2D(input, float2(offsetX, offsetY) + local / max(zoom, 1)) * inside;
}";

        private static PixelShader pixelShader;

        public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty("Input", typeof(nqZoomShaderEffect), 0);
        /// <summary>
        /// The shader treats zoom values below 1 as 1, so the effect never shrinks the image.
        /// </summary>
        public static readonly DependencyProperty ZoomProperty = DependencyProperty.Register("Zoom", typeof(double), typeof(nqZoomShaderEffect), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(0)));
        public static readonly DependencyProperty OffsetXProperty = DependencyProperty.Register("OffsetX", typeof(double), typeof(nqZoomShaderEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(1)));
        public static readonly DependencyProperty OffsetYProperty = DependencyProperty.Register("OffsetY", typeof(double), typeof(nqZoomShaderEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(2)));
        /// <summary>
        /// Point4D maps to the float4 paddings as X left, Y top, Z right, W bottom, all in pixels.
        /// </summary>
        public static readonly DependencyProperty PaddingsProperty = DependencyProperty.Register("Paddings", typeof(Point4D), typeof(nqZoomShaderEffect), new UIPropertyMetadata(new Point4D(), PixelShaderConstantCallback(3)));
        /// <summary>
        /// Must be the element's pixel size, because the shader uses it to turn uv into pixels
        /// before comparing against the paddings.
        /// </summary>
        public static readonly DependencyProperty TextureSize2DProperty = DependencyProperty.Register("TextureSize2D", typeof(Size), typeof(nqZoomShaderEffect), new UIPropertyMetadata(new Size(1, 1), PixelShaderConstantCallback(4)));

        private nqZoomShaderEffect()
        {
            PixelShader = pixelShader ?? (pixelShader = nqShaderCompiler.Compile(Source));
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(ZoomProperty);
            UpdateShaderValue(OffsetXProperty);
            UpdateShaderValue(OffsetYProperty);
            UpdateShaderValue(PaddingsProperty);
            UpdateShaderValue(TextureSize2DProperty);
        }

        public static nqZoomShaderEffect Create()
        {
            return new nqZoomShaderEffect();
        }

        public double Zoom { get { return (double)GetValue(ZoomProperty); } set { SetValue(ZoomProperty, value); } }

        public double OffsetX { get { return (double)GetValue(OffsetXProperty); } set { SetValue(OffsetXProperty, value); } }

        public double OffsetY { get { return (double)GetValue(OffsetYProperty); } set { SetValue(OffsetYProperty, value); } }

        public Size TextureSize2D { get { return (Size)GetValue(TextureSize2DProperty); } set { SetValue(TextureSize2DProperty, value); } }

        /// <summary>
        /// Transparent borders in pixels of the element.
        /// </summary>
        public void SetPaddings(double left, double top, double right, double bottom)
        {
            // Left plus right and top plus bottom must stay below the texture size, or the
            // shader's divisor reaches zero or turns negative.
            SetValue(PaddingsProperty, new Point4D(left, top, right, bottom));
        }
    }
}
