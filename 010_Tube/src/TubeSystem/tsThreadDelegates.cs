using System.Threading;

namespace TubeSystem
{
    /// <summary>
    /// Standard background thread function
    /// </summary>
    /// <param name="aUI">
    /// The context of the calling thread
    /// </param>
    /// <param name="aThreadID">
    /// Thread ID assigned by factory
    /// </param>
    public delegate void nqThreadBody( SynchronizationContext aUI, int aThreadID );

    /// <summary>
    /// Custom parameters background thread function
    /// </summary>
    /// <param name="aUI">
    /// The context of the calling thread
    /// </param>
    /// <param name="aThreadID">
    /// Thread ID assigned by factory
    /// </param>
    /// <param name="aThreadParams">
    /// Caller-certain parameter(s)
    /// </param>
    public delegate void nqParametrizedThreadBody( SynchronizationContext aUI, int aThreadID, object aThreadParams );

    /// <summary>
    /// Standard background thread break/stop function
    /// </summary>
    /// <param name="aUI">
    /// The context of the calling thread
    /// </param>
    /// <param name="aThreadID">
    /// Thread ID assigned by factory
    /// </param>
    public delegate void nqThreadStop( SynchronizationContext aUI, int aThreadID );
}
