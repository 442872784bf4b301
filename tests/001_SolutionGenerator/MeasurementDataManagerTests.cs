/*
 * Binds measurement zones to a settings form built in code and checks the round trip between the
 * two. The first test works through a MeasurementDataManager: it browses to a zone and reticle,
 * edits text boxes and writes the values back, then reads the synchronized data, adds a zone and
 * removes one. The second test calls WinFormsBinding directly on a table built from three zones.
 * The table columns and the form controls are matched by name, so the control names here have to
 * match the names the binding expects.
 */
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DomainObjects;
using DomainObjects.Inspection;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using Xunit;

namespace Tests
{
    public class MeasurementDataManagerTests
    {
        /// <summary>
        /// Builds a zone with two reticles whose values can be told apart by zone id: the location
        /// x is 10 * id and 10 * id + 100, and the resolution is 0.1 * (id + 1). For zone 2 that
        /// gives (20, 5) and 0.3, which is what the synchronized-data checks expect.
        /// </summary>
        static MeasurementData Zone(int id, double desired)
        {
            var zone = new MeasurementData { Id = id, DesiredValue = desired, CameraResolution = 0.1 * (id + 1) };
            zone.Reticles = new List<IReticleData>
            {
                new ReticleData { ParentId = id, Id = 0, Location = new Point(10 * id, 5), ProcessingAreaWidth = 20, ProcessingAreaHeight = 30 },
                new ReticleData { ParentId = id, Id = 1, Location = new Point(10 * id + 100, 5), ProcessingAreaWidth = 21, ProcessingAreaHeight = 31 },
            };
            return zone;
        }

        // The caller's settings form: controls whose names end with the [BindingProperty] names.
        static Form SettingsForm()
        {
            var form = new Form();
            var orientation = new ComboBox { Name = "comboBoxOrientation" };
            orientation.Items.AddRange(new object[] { "Horizontal", "Vertical" });
            form.Controls.Add(orientation);
            var panel = new Panel { Name = "panelReticle" };
            form.Controls.Add(panel);
            foreach (var name in new[] { "key", "textBoxDesiredValue", "textBoxNegativeTolerance", "textBoxPositiveTolerance" })
                form.Controls.Add(new TextBox { Name = name });
            foreach (var name in new[] { "foreignKey", "labelReticleIndex", "textBoxProcessingAreaWidth", "textBoxProcessingAreaHeight" })
                panel.Controls.Add(new TextBox { Name = name });
            return form;
        }

        /// <summary>
        /// Searches nested controls too, so text boxes inside panelReticle are found.
        /// </summary>
        static TextBox Box(Form form, string name) => (TextBox)form.Controls.Find(name, true)[0];

        [Fact]
        public void BindEditReadBackAddAndRemoveZones()
        {
            // Three zones with ids 0, 1 and 2, and desired values 1.0, 2.0 and 3.0.
            var zones = new List<MeasurementData> { Zone(0, 1.0), Zone(1, 2.0), Zone(2, 3.0) };
            zones[2].Orientation = MeasurementOrientation.Vertical;
            var manager = new MeasurementDataManager(() => zones);
            var changes = new List<int[]>();
            // Records every width change as { zone, reticle, value }, so the test can check that
            // only the width edit fires the callback.
            manager.OnProcessingAreaWidthChanged = (zone, reticle, value) => changes.Add(new[] { zone, reticle, value });

            using (var form = SettingsForm())
            {
                // The form is shown before binding, and the text boxes are then read through their
                // bound Text values.
                form.Show();
                manager.BindToForm(form);
                // Zone 1, reticle 1 shows width 21. Going back to reticle 0 of the same zone must
                // switch the panel to 20, while the zone fields stay on zone 1.
                manager.BrowseToData(1, 1);
                Assert.Equal("21", Box(form, "textBoxProcessingAreaWidth").Text);
                manager.BrowseToData(1, 0);
                Assert.Equal("2", Box(form, "textBoxDesiredValue").Text);
                Assert.Equal("20", Box(form, "textBoxProcessingAreaWidth").Text);

                Box(form, "textBoxDesiredValue").Text = "2.5";
                // WriteValue pushes the typed text into the bound source at once, without waiting
                // for focus to leave the box.
                Box(form, "textBoxDesiredValue").DataBindings[0].WriteValue();
                Box(form, "textBoxProcessingAreaWidth").Text = "44";
                Box(form, "textBoxProcessingAreaWidth").DataBindings[0].WriteValue();
                // Only the width edit reaches the callback, and it arrives as zone 1, reticle 0,
                // value 44. The desired-value edit fires nothing here.
                Assert.Equal(new[] { 1, 0, 44 }, changes.Single());

                var data = manager.GetSynchronizedData();
                // Only the zones with ids 1 and 2 come back; the zone with id 0 is not in the
                // result. data[0] is therefore zone 1, holding the edited 2.5, and data[1] is zone
                // 2, holding Vertical and the location (20, 5).
                Assert.Equal(new[] { 1, 2 }, data.Select(x => x.Id));
                Assert.Equal(2.5, data[0].DesiredValue);
                Assert.Equal(MeasurementOrientation.Vertical, data[1].Orientation);
                Assert.All(data, zone => Assert.Equal(2, zone.Reticles.Count));
                Assert.Equal(44, data[0].Reticles[0].ProcessingAreaWidth);
                Assert.Equal(new Point(20, 5), data[1].Reticles[0].Location);
                Assert.Equal(0.3, data[1].CameraResolution, 6);

                zones.Add(Zone(3, 4.0));
                // The new zone is added to the caller's list first. The manager reads its data
                // through the lambda given to it, so the order matters.
                manager.HandleDataAdded(zones[3]);
                Assert.Equal(new[] { 1, 2, 3 }, manager.GetSynchronizedData().Select(x => x.Id));

                // Removing key 1 drops zone 1 (desired 2.5). The remaining zones are renumbered 1
                // and 2, keeping desired values 3.0 and 4.0.
                manager.HandleDataRemoving(1);
                data = manager.GetSynchronizedData();
                Assert.Equal(new[] { 1, 2 }, data.Select(x => x.Id));
                Assert.Equal(new[] { 3.0, 4.0 }, data.Select(x => x.DesiredValue));
                // After the renumbering, every reticle's ParentId must follow its zone's new id.
                Assert.All(data, zone => Assert.All(zone.Reticles, r => Assert.Equal(zone.Id, ((IShapeData)r).ParentId)));
            }
        }

        [Fact]
        public void WinFormsBinding_RemovesByKeyAndCloseGapsInKeys()
        {
            // The form's control collection supplies the names used for the columns.
            var binder = new WinFormsBinding(new Form().Controls);
            var properties = new List<System.Reflection.PropertyInfo>();
            // Keys 1, 2 and 4 have a gap. CreateDataTable also fills the property list passed by
            // ref.
            var table = binder.CreateDataTable(new[] { Zone(1, 1), Zone(2, 2), Zone(4, 4) }, ref properties);

            binder.RemoveFromTable(table, 2);
            binder.IndexingRows(table);

            // Removing key 2 leaves 1 and 4, and IndexingRows closes the gap to 1 and 2. Column 0
            // holds the key, and the row that was zone 4 keeps its desired value 4.0 in the column
            // named after the text box.
            Assert.Equal(new[] { 1, 2 }, table.Rows.Cast<DataRow>().Select(r => (int)r[0]));
            Assert.Equal(4.0, (double)table.Rows[1]["textBoxDesiredValue"]);
        }
    }
}
