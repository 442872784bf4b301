using System;

namespace TubeUtilities
{
    public static class nqDisposeExtensions
    {
        /// <summary>Disposes the object unless it is null</summary>
        public static void SafeDispose(this IDisposable aObject)
        {
            if (aObject != null)
            {
                aObject.Dispose();
            }
        }
    }
}
