/*
 * Flag values for image move directions, combinable as bits; for example, North|East is 3.
 */
using System;

namespace ImageUI
{
    [Flags]
    public enum ImageMoveDirection
    {
        None = 0,
        North = 1,
        East = 2,
        South = 4,
        West = 8
    }
}
