namespace TubeWpfControls
{
    /// <summary>
    /// Contains the selection informations of a selection on a canvas.<para>(It works well only in the case if the canvas's width or height equals with the width or height of the passed areaWidth or areaHeight!)</para><para><see cref="public nqWPFBookmarkCanvas.SelectionFinished"><para>#</para></see></para>
    /// </summary>
    public class SelectionEventArgs
    {
        /// <summary>
        /// All fields are assigned only in the constructor and exposed read-only, so an instance
        /// cannot change after it is raised.
        /// </summary>
        private double mX;
        //<summary>Gets the 'scaled' x coordinate of the upper left corner of the selection</summary>
        public double X { get { return mX; } }
        private double mY;
        //<summary>Gets the 'scaled' y coordinate of the upper left corner of the selection</summary>
        public double Y { get { return mY; } }
        private double mWidth;
        //<summary>Gets the width of the selection</summary>
        public double Width { get { return mWidth; } }
        private double mHeight;
        //<summary>Gets the height of the selection</summary>
        public double Height { get { return mHeight; } }

        /// <summary>
        /// The area size travels with the selection so a receiver can relate X, Y, Width and Height
        /// to the canvas they were measured on.
        /// </summary>
        private double mAreaWidth;
        //<summary>Gets the width of the canvas's area</summary>
        public double AreaWidth { get { return mAreaWidth; } }
        private double mAreaHeight;
        //<summary>Gets the height of the canvas's area</summary>
        public double AreaHeight { get { return mAreaHeight; } }

        /// <summary>
        /// Carries the caller's zoom mode unchanged; this class does not act on it.
        /// </summary>
        private bool mInverseZoom;

        /// <summary>
        /// <para>Indicates that the zoom will be performed according to the selection.</para>
        /// <para>False - the canvas key property determines the zooming level (The canvas will be fully occupied in this case by the selection).</para>
        /// </summary>
        public bool InverseZoom
        {
            get { return mInverseZoom; }
        }

        /// <summary>
        /// Initialize a new SelectionEventArg
        /// </summary>
        /// <param name="x">X position of the topleft corner of the selection in % of the supplied width</param>
        /// <param name="y">Y position of the topleft corner of the selection in % of the supplied height</param>
        /// <param name="width">Width of the selection</param>
        /// <param name="height">Height of the selection</param>
        /// <param name="areaWidth">The width of the area</param>
        /// <param name="areaHeight">The height of the area</param>
        /// <param name="inverseZoom">
        /// <para>'true' indicates that the zoom will be performed according to the selection.</para>
        /// <para>'false' indicates that the canvas key property determines the zooming (The canvas will be fully occupied in this case by the selection.)</para>
        /// </param>
        public SelectionEventArgs(double x, double y, double width, double height, double areaWidth, double areaHeight, bool inverseZoom)
        {
            // Values are stored exactly as passed, with no range checks, so zero or negative sizes
            // reach the handler as given.
            this.mX = x;
            this.mY = y;
            this.mWidth = width;
            this.mHeight = height;
            this.mAreaWidth = areaWidth;
            this.mAreaHeight = areaHeight;
            this.mInverseZoom = inverseZoom;
        }
    }
}
