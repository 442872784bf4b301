namespace TubeSystem
{
    /// <summary>
    /// Data update methods
    /// </summary>
    public enum nqUpdateMethod
    {
        /// <summary>
        /// No method,
        /// undefined behaivor
        /// </summary>
        None = 0,

        /// <summary>
        /// Skip the file,
        /// do not update data
        /// </summary>
        Skip,

        /// <summary>
        /// Preserve data loaded from the file,
        /// do not modify its values
        /// </summary>
        Preserve,

        /// <summary>
        /// Override data loaded from the file,
        /// modify its values according to the overrides
        /// </summary>
        Override,

        /// <summary>
        /// Take all parameters from the file
        /// </summary>
        FromFile,
    }
}
