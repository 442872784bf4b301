/*
 * Receives each mouse event as an image point alongside the raw screen point, and answers through
 * the shared result.
 */
using System.Drawing;

namespace ImageUI.MouseActions
{
    public interface IMouseActionHandler
    {
        void OnMouseDown(Point imagePoint, Point screenPoint, ref MouseActionResult result);
        void OnMouseMove(Point imagePoint, Point screenPoint, ref MouseActionResult result);
        void OnMouseUp(Point imagePoint, Point screenPoint, ref MouseActionResult result);
        void OnMouseClick(Point imagePoint, Point screenPoint, ref MouseActionResult result);
    }
}
