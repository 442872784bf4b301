/*
 * Turns the result blobs of D3DCompile into a WPF PixelShader. The bytecode blob is copied into a
 * managed array and handed over as a stream. A failed compile becomes an InvalidOperationException
 * carrying the compiler's error text when there is any. The effect classes cache the returned
 * shader in a static field.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Effects;

namespace HLSLShader
{
    /// <summary>
    /// Compiles the HLSL source of an effect to pixel-shader bytecode at run time with the Direct3D shader compiler of Windows.
    /// </summary>
    internal static class nqShaderCompiler
    {
        [ComImport, Guid("8BA5FB08-5195-40e2-AC58-0D989C3A0102"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ID3DBlob
        {
            /// <summary>
            /// Only the first two blob methods are declared; COM interop maps them by declaration
            /// order after IUnknown, so they must stay in this order.
            /// </summary>
            [PreserveSig] IntPtr GetBufferPointer();
            [PreserveSig] IntPtr GetBufferSize();
        }

        [DllImport("d3dcompiler_47.dll", CharSet = CharSet.Ansi)]
        private static extern int D3DCompile(string aSource, IntPtr aSourceSize, string aSourceName, IntPtr aDefines, IntPtr aInclude,
            string aEntryPoint, string aTarget, uint aFlags1, uint aFlags2, out ID3DBlob aCode, out ID3DBlob aErrors);

        internal static PixelShader Compile(string aSource)
        {
            ID3DBlob code, errors;
            // A negative HRESULT means failure; every source passed in must define main and fit
            // pixel shader model 2.0.
            if (D3DCompile(aSource, (IntPtr)aSource.Length, null, IntPtr.Zero, IntPtr.Zero, "main", "ps_2_0", 0, 0, out code, out errors) < 0)
            {
                throw new InvalidOperationException(errors == null ? "Pixel shader compilation failed." : Marshal.PtrToStringAnsi(errors.GetBufferPointer()));
            }

            var bytecode = new byte[(int)code.GetBufferSize()];
            Marshal.Copy(code.GetBufferPointer(), bytecode, 0, bytecode.Length);
            var pixelShader = new PixelShader();
            pixelShader.SetStreamSource(new MemoryStream(bytecode));
            return pixelShader;
        }
    }
}
