/*
 * Selects which shape creation tool is active, and Off, the zero value, means none.
 */
namespace ImageUI
{
    public enum ShapeCreationState
    {
        Off,
        Rectangle,
        Ellipse,
        Polygon,
        MeasurementRepeat,
        MeasurementDual,
        ImageBox
    }
}
