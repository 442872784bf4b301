/*
 * Lists four edge positions, Top, Right, Bottom and Left, numbered 0 to 3.
 */
namespace ImageUI
{
    public enum MovePointerLocation
    {
        Top,
        Right,
        Bottom,
        Left,
    }
}
