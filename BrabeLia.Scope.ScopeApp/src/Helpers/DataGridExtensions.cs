/*
 * Finds the row and cell containers a WPF DataGrid has generated for an item, for its current
 * position, or for its selected cells. GetCell searches the row's visual tree for the cells
 * presenter. If the presenter is not there yet, it scrolls the row into view and searches once
 * more. The current-row and current-cell helpers just feed CurrentItem and CurrentColumn into
 * GetRow and GetCell.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace BrabeLia.Scope.ScopeApp.Helpers {
    // http://blogs.msdn.com/b/wpfsdk/archive/2006/10/26/uncommon-wpf-control-practices--manipulating-rows-and-cells-in-a-datagrid.aspx
    public static class DataGridExtensions {
        public static DataGridRow GetRow(this DataGrid grid, object item) {
            // ContainerFromItem gives null when no row container exists for the item, so callers
            // get null rather than an exception.
            return grid.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow;
        }

        public static DataGridCell GetCell(this DataGrid grid, DataGridRow row, DataGridColumn column) {
            if (row == null) {
                return null;
            }

            DataGridCellsPresenter presenter = row.GetVisualDescendants().FirstOrDefault(n => n is DataGridCellsPresenter) as DataGridCellsPresenter;

            if (presenter == null) {
                // Scrolling lets the grid build the row's cells so the second search can find the
                // presenter; it may still be null, which is handled below.
                grid.ScrollIntoView(row, column);
                presenter = row.GetVisualDescendants().FirstOrDefault(n => n is DataGridCellsPresenter) as DataGridCellsPresenter;
            }

            if (presenter != null) {
                // The cell is looked up by the column's DisplayIndex; a cell container that was
                // not generated comes back as null.
                return presenter.ItemContainerGenerator.ContainerFromIndex(column.DisplayIndex) as DataGridCell;
            }

            return null;
        }

        public static DataGridRow GetCurrentRow(this DataGrid grid) {
            return grid.GetRow(grid.CurrentItem);
        }

        public static DataGridCell GetCurrentCell(this DataGrid grid) {
            return grid.GetCell(grid.GetCurrentRow(), grid.CurrentColumn);
        }

        public static System.Collections.Generic.IEnumerable<DataGridCell> GetSelectedCells(this DataGrid grid) {
            // Cells are reached through the content's Parent; null content or a non-cell parent is
            // skipped, so fewer cells than SelectedCells may be returned.
            return from cellInfo in grid.SelectedCells
                   let content = cellInfo.Column.GetCellContent(cellInfo.Item)
                   where content != null
                   let cell = content.Parent as DataGridCell
                   where cell != null
                   select cell;
        }
    }
}
