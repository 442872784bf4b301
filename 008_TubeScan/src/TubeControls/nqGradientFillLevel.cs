/*
 * Every setter stores its value and calls Invalidate; OnPaint then draws the filled part and the
 * border.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TubeControls
{
    /// <summary>
    /// A gauge that fills the given part (0..1) of its area with a two-colour gradient:
    /// from the left when it is wider than high, else from the bottom.
    /// </summary>
    public class nqGradientFillLevel : Control
    {
        private double fillLevel;
        private Color gradientColorOne = Color.LimeGreen;
        private Color gradientColorTwo = Color.Red;
        private LinearGradientMode gradientMode = LinearGradientMode.Horizontal;

        public nqGradientFillLevel()
        {
            // User painting with double buffering and redraw on resize, so the bar is repainted
            // whenever the control is resized.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        public double FillLevel
        {
            get { return fillLevel; }
            set
            {
                // Clamped: 1.3 is stored as 1 and -0.2 as 0.
                fillLevel = Math.Max(0, Math.Min(1, value));
                Invalidate();
            }
        }

        public Color GradientColorOne { get { return gradientColorOne; } set { gradientColorOne = value; Invalidate(); } }

        public Color GradientColorTwo { get { return gradientColorTwo; } set { gradientColorTwo = value; Invalidate(); } }

        public LinearGradientMode GradientMode { get { return gradientMode; } set { gradientMode = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Rectangle area = ClientRectangle;
            if (area.Width < 1 || area.Height < 1)
            {
                return;
            }

            // Orientation follows the control's Width and Height: a 200×20 gauge at 0.25 fills 50
            // px from the left, and a 20×100 gauge at 0.3 fills 30 px starting at y 70.
            Rectangle filled = Width >= Height
                ? new Rectangle(0, 0, (int)Math.Round(area.Width * fillLevel), area.Height)
                : new Rectangle(0, area.Height - (int)Math.Round(area.Height * fillLevel), area.Width, (int)Math.Round(area.Height * fillLevel));
            if (filled.Width > 0 && filled.Height > 0)
            {
                // The brush spans the whole area, not just the filled part, so each pixel keeps
                // its colour as the level changes.
                using (var brush = new LinearGradientBrush(area, gradientColorOne, gradientColorTwo, gradientMode))
                {
                    e.Graphics.FillRectangle(brush, filled);
                }
            }
            // The border is drawn in ForeColor at any level, including zero.
            ControlPaint.DrawBorder(e.Graphics, area, ForeColor, ButtonBorderStyle.Solid);
        }
    }
}
