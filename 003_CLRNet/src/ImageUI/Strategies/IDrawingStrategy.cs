/*
 * Contract for rendering the two shape kinds, one method each.
 */
using ImageUI.Shapes;

namespace ImageUI.Strategies
{
    public interface IDrawingStrategy
    {
        void DrawRectangle(ImageUI.Shapes.Rectangle rectangle);
        void DrawPolygon(Polygon polygon);
    }
}
