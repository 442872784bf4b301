/*
 * Binds a list of traversing-camera calibration positions to a DataGridView and manages selection,
 * import, export, sorting and offset updates. Import and Export copy every entry, so the grid
 * edits its own objects, and Export leaves out empty entries. Sort keeps the first entry in place
 * and orders the rest by XPosition, then restores the selection by value. UpdateRow either fills
 * an empty selected row or adds offsets to it, negating the X offset for row 0.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

using TubeBase;



namespace TubeScan
{
    public class TraversingCameraCalibrationPositionViewer
    {
        private DataGridView dataGridView;
        private BindingList<nqTraversingCameraCalibrationPosition> bindingList = new BindingList<nqTraversingCameraCalibrationPosition>();



        public TraversingCameraCalibrationPositionViewer(DataGridView dataGridView)
        {
            this.dataGridView = dataGridView;
            this.dataGridView.AutoGenerateColumns = true;
            this.dataGridView.DataSource = bindingList;
        }

        /// <summary>
        /// Returns false, not true, when no row is selected.
        /// </summary>
        public bool SelectedRowIsEmpty
        {
            get
            {
                var selectedRow = SelectedRow;
                if (selectedRow == null)
                {
                    return false;
                }
                return bindingList[selectedRow.Index].IsEmpty;
            }
        }

        public nqTraversingCameraCalibrationPosition SelectedPosition
        {
            get {

                var selectedRow = SelectedRow;
                if (selectedRow == null)
                {
                    return null;
                }

                return selectedRow.DataBoundItem as nqTraversingCameraCalibrationPosition;
            }
        }

        public DataGridViewRow SelectedRow
        {
            get
            {
                if (dataGridView.SelectedRows.Count < 1)
                {
                    return null;
                }
                return dataGridView.SelectedRows[0];
            }
        }

        private DataGridViewRow LastRow
        {
            get {

                if (dataGridView.Rows.Count == 0)
                {
                    return null;
                }

                return dataGridView.Rows[dataGridView.RowCount - 1];
            }
        }



        /// <summary>
        /// Replaces the grid contents with copies of the given entries and clears the selection.
        /// </summary>
        public void Import(System.Collections.Generic.List<nqTraversingCameraCalibrationPosition> data)
        {
            bindingList.Clear();

            data.ForEach(x => bindingList.Add(x.Copy()));

            dataGridView.ClearSelection();
        }

        public System.Collections.Generic.List<nqTraversingCameraCalibrationPosition> Export()
        {
            System.Collections.Generic.List<nqTraversingCameraCalibrationPosition> data = new System.Collections.Generic.List<nqTraversingCameraCalibrationPosition>();

            bindingList.Where(x => x.IsEmpty == false).ToList().ForEach(x => data.Add(x.Copy()));

            return data;
        }

        /// <summary>
        /// Entry 0 stays first and only the rest are ordered, for example XPositions [50, 30, 10,
        /// 20] become [50, 10, 20, 30]. Import creates new copies, so the old selection is found
        /// again by HasEqualValues and not by reference.
        /// </summary>
        public void Sort()
        {
            if (bindingList.Count < 2)
            {
                return;
            }

            var selectedRow = SelectedRow;
            nqTraversingCameraCalibrationPosition selected = null;
            if (selectedRow != null)
            {
                selected = selectedRow.DataBoundItem as nqTraversingCameraCalibrationPosition;
            }

            var data = bindingList.ToList();
            var result = new System.Collections.Generic.List<nqTraversingCameraCalibrationPosition>();

            result.Add(data.First());
            data.RemoveAt(0);

            data = data.OrderBy(x => x.XPosition).ToList();
            result.AddRange(data);

            Import(result);

            dataGridView.ClearSelection();
            var index = result.FindIndex(x => x.HasEqualValues(selected));

            if (index >= 0)
            {
                dataGridView.Rows[index].Selected = true;
            }
        }

        /// <summary>
        /// If an all-zero row already exists, that row is selected instead of adding another.
        /// </summary>
        public void AddRow()
        {
            var index = GetIndexOfEmptyRow();
            if (index > -1)
            {
                dataGridView.Rows[index].Selected = true;
                return;
            }

            var newPosition = new nqTraversingCameraCalibrationPosition();
            bindingList.Add(newPosition);
        }

        public void SelectLastRow()
        {
            var lastRow = LastRow;
            if (lastRow == null)
            {
                return;
            }

            lastRow.Selected = true;
        }

        /// <summary>
        /// For row 0 the XOffset of the passed object is negated before use, which changes the
        /// caller's object. For example, a stored offset of 5 and an incoming 3 give 5 + (-3) = 2.
        /// </summary>
        public void UpdateRow(nqTraversingCameraCalibrationPosition position, bool doSwapXPosition)
        {
            var row = SelectedRow;
            if (row == null)
            {
                return;
            }

            var positionInRow = row.DataBoundItem as nqTraversingCameraCalibrationPosition;
            if (row.Index == 0)
            {
                position.XOffset = -position.XOffset;
            }

            // An empty row takes all values from the given position; a filled row only accumulates
            // XOffset and YOffset.
            if (positionInRow.IsEmpty)
            {
                positionInRow.CopyFromOther(position);
            }
            else
            {
                positionInRow.XOffset += position.XOffset;
                positionInRow.YOffset += position.YOffset;
            }
        }

        /// <summary>
        /// After removing the row, selection moves to the last remaining row, if any.
        /// </summary>
        public void DeleteSelectedRow()
        {
            if (dataGridView.SelectedRows.Count > 0)
            {
                dataGridView.Rows.Remove(dataGridView.SelectedRows[0]);
                SelectLastRow();
            }
        }

        public void DeleteEmptyRow()
        {
            var index = GetIndexOfEmptyRow();
            if (index >= 0)
            {
                dataGridView.Rows.Remove(dataGridView.Rows[index]);
                SelectLastRow();
            }
        }

        /// <summary>
        /// A row counts as empty when every cell's text is exactly "0". Returns the first such row
        /// index, or -1 if there is none.
        /// </summary>
        private int GetIndexOfEmptyRow()
        {
            foreach (DataGridViewRow row in dataGridView.Rows)
            {
                bool isEmpty = true;

                foreach (DataGridViewCell cell in row.Cells)
                {

                    if (cell.Value.ToString() != "0")
                    {
                        isEmpty = false;
                        break;
                    }
                }

                if (isEmpty)
                {
                    return dataGridView.Rows.IndexOf(row);
                }
            }

            return -1;
        }
    }
}
