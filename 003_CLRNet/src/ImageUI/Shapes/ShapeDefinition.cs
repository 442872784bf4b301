/*
 * Declares empty shape definition types, a rectangle and a polygon under one abstract base, plus a
 * two-flag selection result.
 */
namespace ImageUI.Shapes
{
    public abstract class ShapeDefinition
    {
    }

    public class ShapeDefinitionRectangle : ShapeDefinition
    {
    }

    public class ShapeDefinitionPolygon : ShapeDefinition
    {
    }

    public class ShapeSelectionResult
    {
        public bool IsNoLongerSelected { get; set; }
        public bool ChildSelectionHasChanged { get; set; }
    }
}
