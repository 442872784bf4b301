using System.Collections.Generic;
using System.Drawing;
using System.Xml.Serialization;

namespace TubeForms
{
    public enum nqShapeType { Rectangle, Polygon }

    /// <summary>
    /// An exclusion region of the reference image: a rectangle, or (nqShapePolygon) a polygon inside its bounds.
    /// </summary>
    [XmlInclude(typeof(nqShapePolygon))]
    public class nqShape
    {
        public Point Location { get; set; }

        public Size Size { get; set; }

        public virtual nqShapeType ShapeType { get { return nqShapeType.Rectangle; } }

        public virtual nqShape Clone()
        {
            return new nqShape() { Location = Location, Size = Size };
        }
    }

    /// <summary>
    /// A polygon exclusion region; its points are in the same coordinates as Location.
    /// </summary>
    public class nqShapePolygon : nqShape
    {
        public List<Point> PolygonPoints { get; set; } = new List<Point>();

        public override nqShapeType ShapeType { get { return nqShapeType.Polygon; } }

        public override nqShape Clone()
        {
            return new nqShapePolygon() { Location = Location, Size = Size, PolygonPoints = new List<Point>(PolygonPoints) };
        }
    }
}
