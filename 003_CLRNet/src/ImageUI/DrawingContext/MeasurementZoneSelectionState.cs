/*
 * Lists four selection states for measurement zones, with None as the zero value.
 */
namespace ImageUI
{
    public enum MeasurementZoneSelectionState
    {
        None,
        OneOfOne,
        OneOfTwo,
        TwoOfTwo
    }
}
