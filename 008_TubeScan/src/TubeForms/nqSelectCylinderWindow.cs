/*
 * Edits GD.SystemSettings.CylinderSettings in place. Add and Delete change the list at once, and
 * the property grid edits the selected cylinder object directly, so nothing here undoes changes on
 * Cancel. After each change the list is rebuilt in sorted order and reselects the relevant
 * cylinder; SelectedCylinder gives the caller the choice after the dialog closes.
 */
using System;
using System.Windows.Forms;
using TubeBase;
using TubeControls;

namespace TubeForms
{
    /// <summary>
    /// Edits the cylinder list of the machine settings and selects a cylinder; the caller saves (OK) or reloads (Cancel) the list.
    /// </summary>
    public class nqSelectCylinderWindow : Form
    {
        private ListBox lbxCylinders;
        private PropertyGrid pgCylinder;

        public nqSelectCylinderWindow()
        {
            InitializeComponent();
            FillCylinders(GD.Settings.CurrentCylinderSetting);
        }

        public nqCylinderSetting SelectedCylinder { get { return lbxCylinders.SelectedItem as nqCylinderSetting; } }

        private void FillCylinders(nqCylinderSetting aSelected)
        {
            lbxCylinders.Items.Clear();
            foreach (nqCylinderSetting cylinder in GD.SystemSettings.CylinderSettings.ToSortedList())
            {
                lbxCylinders.Items.Add(cylinder);
            }
            // Selection is by object, so it works only when aSelected is one of the listed
            // objects; null leaves nothing selected.
            lbxCylinders.SelectedItem = aSelected;
        }

        private void butAdd_Click(object sender, EventArgs e)
        {
            string name = nqTextKeyboard.GetStringFromTextKeyboard(this, "Cylinder name");
            // Empty names and names already in the list are ignored without a message.
            if (!string.IsNullOrWhiteSpace(name) && GD.SystemSettings.CylinderSettings.ElementFromName(name) == null)
            {
                var cylinder = new nqCylinderSetting() { Name = name };
                GD.SystemSettings.CylinderSettings.Add(cylinder);
                FillCylinders(cylinder);
            }
        }

        private void butDelete_Click(object sender, EventArgs e)
        {
            if (SelectedCylinder != null)
            {
                GD.SystemSettings.CylinderSettings.Remove(SelectedCylinder);
                FillCylinders(null);
            }
        }

        private void InitializeComponent()
        {
            nqControlFactory.Dialog(this, "Cylinders", 620, 420);
            lbxCylinders = nqControlFactory.Place(this, new ListBox() { Font = nqControlFactory.ButtonFont, DisplayMember = "Name" }, 10, 10, 250, 340);
            pgCylinder = nqControlFactory.Place(this, new PropertyGrid() { ToolbarVisible = false }, 270, 10, 340, 340);
            lbxCylinders.SelectedIndexChanged += (sender, e) => pgCylinder.SelectedObject = SelectedCylinder;
            pgCylinder.PropertyValueChanged += (sender, e) => FillCylinders(SelectedCylinder);
            nqControlFactory.Button(this, "Add", 10, 360, 110, 50, butAdd_Click);
            nqControlFactory.Button(this, "Delete", 130, 360, 110, 50, butDelete_Click);
            Button butOK = nqControlFactory.Button(this, "OK", 380, 360, 110, 50, null);
            butOK.DialogResult = DialogResult.OK;
            Button butCancel = nqControlFactory.Button(this, "Cancel", 500, 360, 110, 50, null);
            butCancel.DialogResult = DialogResult.Cancel;
            CancelButton = butCancel;
        }
    }
}
