/*
 * Base class for windows whose tabs each hold a property grid over a settings object. Each page
 * keeps its grid together with a getter instead of the object, so Reload can point every grid at
 * the object its getter returns now. Edits in a grid go straight into that object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TubeForms
{
    /// <summary>
    /// A window that edits settings objects, one property page each; Reload shows the current objects again.
    /// </summary>
    public class nqPropertyPagesWindow : Form
    {
        private readonly TabControl tabControl = new TabControl() { Dock = DockStyle.Fill };
        private readonly List<KeyValuePair<PropertyGrid, Func<object>>> pages = new List<KeyValuePair<PropertyGrid, Func<object>>>();

        protected nqPropertyPagesWindow(string aTitle)
        {
            Text = aTitle;
            ClientSize = new Size(520, 600);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(tabControl);
        }

        protected PropertyGrid AddPage(string aName, Func<object> aSettingsObject)
        {
            var page = new TabPage(aName);
            // The getter runs once here for the first display and again on every Reload.
            var grid = new PropertyGrid() { Dock = DockStyle.Fill, SelectedObject = aSettingsObject() };
            page.Controls.Add(grid);
            tabControl.TabPages.Add(page);
            pages.Add(new KeyValuePair<PropertyGrid, Func<object>>(grid, aSettingsObject));
            return grid;
        }

        public void Reload()
        {
            foreach (var page in pages)
            {
                page.Key.SelectedObject = page.Value();
            }
        }
    }
}
