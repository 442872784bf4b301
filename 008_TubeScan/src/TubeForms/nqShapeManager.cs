/*
 * Shows each shape in a list as a semi-transparent panel on ContainerControl, so the shapes can be
 * moved and resized as controls, and reads them back as new shape objects. FromShapeList builds
 * one panel per shape and keeps it in shapePanels, and ToShapeList copies each panel's current
 * location and size back into a clone of its shape. Both methods and Dispose go through
 * DeleteAllShapePanels, which removes and disposes every panel.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace TubeForms
{
    /// <summary>
    /// Shows a list of shapes as coloured panels on a container control and gives them back as a new shape list.
    /// </summary>
    public class nqShapeManager : Component
    {
        /// <summary>
        /// Holds every panel created by FromShapeList, in list order; ToShapeList returns shapes in
        /// this order.
        /// </summary>
        private readonly List<ShapePanel> shapePanels = new List<ShapePanel>();

        public Control ContainerControl { get; set; }

        /// <summary>
        /// An alpha of 128 makes the panels half transparent; ShapePanel turns on
        /// SupportsTransparentBackColor so that WinForms accepts this colour.
        /// </summary>
        public Color PanelForeColor { get; set; } = Color.FromArgb(128, 255, 255, 0);

        /// <summary>
        /// Replaces the shown shapes by the given ones (null: none).
        /// </summary>
        public void FromShapeList(List<nqShape> aShapes)
        {
            // Old panels are removed first, so a null list or a missing container still leaves
            // nothing shown.
            DeleteAllShapePanels();
            if (aShapes == null || ContainerControl == null)
            {
                return;
            }

            foreach (nqShape shape in aShapes)
            {
                // The panel keeps a clone, so later changes to the caller's shape do not affect
                // it.
                var panel = new ShapePanel(shape.Clone()) { Bounds = new Rectangle(shape.Location, shape.Size), BackColor = PanelForeColor };
                var polygon = shape as nqShapePolygon;
                if (polygon != null && polygon.PolygonPoints.Count > 2)
                {
                    var path = new GraphicsPath();
                    // Polygon points share the container's coordinates and are shifted into panel
                    // coordinates: with Location (100,50), the point (110,60) becomes (10,10).
                    path.AddPolygon(polygon.PolygonPoints.Select(p => new Point(p.X - shape.Location.X, p.Y - shape.Location.Y)).ToArray());
                    // The region clips the panel to the polygon; with fewer than three points the
                    // panel stays a full rectangle.
                    panel.Region = new Region(path);
                }
                shapePanels.Add(panel);
                ContainerControl.Controls.Add(panel);
                // Each new panel goes on top, so later shapes in the list cover earlier ones.
                panel.BringToFront();
            }
        }

        /// <summary>
        /// The shown shapes as new objects, at the place and size of their panels.
        /// </summary>
        public List<nqShape> ToShapeList()
        {
            return shapePanels.Select(panel =>
            {
                // Cloning keeps the shape's type; only Location and Size come from the panel, and
                // PolygonPoints are copied unchanged.
                nqShape shape = panel.Shape.Clone();
                shape.Location = panel.Location;
                shape.Size = panel.Size;
                return shape;
            }).ToList();
        }

        public void DeleteAllShapePanels()
        {
            foreach (ShapePanel panel in shapePanels)
            {
                // The null check skips panels that no longer have a parent.
                panel.Parent?.Controls.Remove(panel);
                panel.Dispose();
            }
            shapePanels.Clear();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DeleteAllShapePanels();
            }
            base.Dispose(disposing);
        }

        private class ShapePanel : Panel
        {
            public readonly nqShape Shape;

            public ShapePanel(nqShape aShape)
            {
                Shape = aShape;
                SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            }
        }
    }
}
