namespace HLSLShader
{
    /// <summary>
    /// Marks a window that draws its images through the GPU shader effects of this namespace.
    /// </summary>
    public interface IGPUShader
    {
    }
}
