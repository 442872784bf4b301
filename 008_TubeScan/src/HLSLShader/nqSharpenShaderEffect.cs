/*
 * Sharpens an element's image on the GPU. The sampler Input is register s0, and the three other
 * dependency properties feed constant registers c0 to c2. The constructor pushes every current
 * value once, so the shader starts with the defaults. The bytecode is compiled on first
 * construction and shared by all instances.
 */
using System.Windows;
using System.Windows.Media.Effects;

namespace HLSLShader
{
    /// <summary>
    /// Unsharp mask: adds Amount times the difference between a pixel and the mean of its neighbours Width pixels away.
    /// </summary>
    public class nqSharpenShaderEffect : ShaderEffect
    {
        /// <summary>
        /// Width 1 on a 100 x 50 texture gives d = (0.01, 0.02), one pixel; with Amount 2, c = 0.5
        /// and mean = 0.4 give 0.5 + 2 * 0.1 = 0.7. Alpha is kept from the centre pixel.
        /// </summary>
        private const string Source = @"
sampler2D input : register(s0);
float2 textureSize : register(c0);
float width : register(c1);
float amount : register(c2);
float4 main(float2 uv : TEXCOORD) : COLOR
{
    float2 d = width / textureSize;
    float4 c = tex2D(input, uv);
    float4 mean = (tex2D(input, uv + float2(d.x, 0)) + tex2D(input, uv - float2(d.x, 0)) + tex2D(input, uv + float2(0, d.y)) + tex2D(input, uv - float2(0, d.y))) / 4;
    float4 result = c + amount * (c - mean);
    result.a = c.a;
    return result;
}";

        private static PixelShader pixelShader;

        public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty("Input", typeof(nqSharpenShaderEffect), 0);
        /// <summary>
        /// Defaults to 1 x 1; set it to the image's pixel size, or Width is measured in whole
        /// texture widths.
        /// </summary>
        public static readonly DependencyProperty TextureSize2DProperty = DependencyProperty.Register("TextureSize2D", typeof(Size), typeof(nqSharpenShaderEffect), new UIPropertyMetadata(new Size(1, 1), PixelShaderConstantCallback(0)));
        public static readonly DependencyProperty WidthProperty = DependencyProperty.Register("Width", typeof(double), typeof(nqSharpenShaderEffect), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(1)));
        /// <summary>
        /// Amount 0 by default, so the effect leaves the image unchanged until it is set.
        /// </summary>
        public static readonly DependencyProperty AmountProperty = DependencyProperty.Register("Amount", typeof(double), typeof(nqSharpenShaderEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(2)));

        private nqSharpenShaderEffect()
        {
            PixelShader = pixelShader ?? (pixelShader = nqShaderCompiler.Compile(Source));
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(TextureSize2DProperty);
            UpdateShaderValue(WidthProperty);
            UpdateShaderValue(AmountProperty);
        }

        public static nqSharpenShaderEffect Create()
        {
            return new nqSharpenShaderEffect();
        }

        public Size TextureSize2D { get { return (Size)GetValue(TextureSize2DProperty); } set { SetValue(TextureSize2DProperty, value); } }

        public double Width { get { return (double)GetValue(WidthProperty); } set { SetValue(WidthProperty, value); } }

        public double Amount { get { return (double)GetValue(AmountProperty); } set { SetValue(AmountProperty, value); } }
    }
}
