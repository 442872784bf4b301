/*
 * Plain data carriers: a zoom-out button flag, and a detail view's center, shift and bounding box
 * before a shift.
 */
using System.Drawing;

namespace ImageUI
{
    public class ButtonsActiveState
    {
        public bool CanZoomOut { get; set; }
    }

    public class DetailViewPositionChangedArguments
    {
        public Point CenterBeforeShift { get; set; }
        public Point Shift { get; set; }
        public global::System.Drawing.Rectangle BoundingBoxBeforeShift { get; set; }
    }
}
