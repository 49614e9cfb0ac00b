using GalaSoft.MvvmLight.Command;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls;

namespace BrabeLia.Scope.ScopeApp.Helpers {
    // Command to swap items up and down in a DataGrid with an IList ItemsSource

    public static class DataGridIListCommands {
        private static RelayCommand<DataGrid> swapUpCommand;

        /// <summary>
        /// Created once and shared by every grid. The grid arrives as the command parameter.
        /// </summary>
        public static System.Windows.Input.ICommand SwapUpCommand {
            get {
                if (swapUpCommand == null) {
                    swapUpCommand = new RelayCommand<DataGrid>(SwapUp, CanSwapUp);
                }
                return swapUpCommand;
            }
        }

        private static void SwapUp(DataGrid dataGrid) {
            SwapBy(dataGrid, -1);
        }

        /// <summary>
        /// Both indexes must lie inside the list. CanSwapUp and CanSwapDown ensure this for
        /// distances -1 and 1, and nothing here checks it again.
        /// </summary>
        private static void SwapBy(DataGrid dataGrid, int distance) {
            IList list = dataGrid.ItemsSource as IList;
            int oldIndex = dataGrid.SelectedIndex;
            int newIndex = oldIndex + distance;

            object tmp = list[oldIndex];
            list[oldIndex] = list[newIndex];
            list[newIndex] = tmp;

            // Selection follows the moved item, so repeated presses keep moving the same row.
            dataGrid.SelectedIndex = newIndex;

            // if the ItemsSource is not notifying of changes, then refresh manually
            if (!(dataGrid.ItemsSource is INotifyCollectionChanged))
                dataGrid.Items.Refresh();

            dataGrid.ScrollIntoView(dataGrid.CurrentItem, dataGrid.CurrentColumn);

            // restore focus to current cell
            if (dataGrid.IsKeyboardFocusWithin)
                dataGrid.GetCurrentCell()?.Focus();
        }

        /// <summary>
        /// Needs a selection below the first row. With no selection SelectedIndex is -1, which
        /// fails the &gt; 0 test. The grid must also accept BeginEditCommand.
        /// </summary>
        private static bool CanSwapUp(DataGrid dataGrid) {
            if (dataGrid == null) {
                return false;
            }

            IList list = dataGrid.ItemsSource as IList;

            return (list != null
                    && dataGrid.SelectedIndex < list.Count
                    && dataGrid.SelectedIndex > 0
                    && DataGrid.BeginEditCommand.CanExecute(null, dataGrid));
        }

        public static System.Windows.Input.ICommand SwapDownCommand {
            get {
                if (swapDownCommand == null) {
                    swapDownCommand = new RelayCommand<DataGrid>(SwapDown, CanSwapDown);
                }
                return swapDownCommand;
            }
        }

        private static void SwapDown(DataGrid dataGrid) {
            SwapBy(dataGrid, 1);
        }

        /// <summary>
        /// Needs a selection above the last row. With 5 items only indexes 0 to 3 qualify, and -1
        /// (no selection) fails the &gt;= 0 test.
        /// </summary>
        private static bool CanSwapDown(DataGrid dataGrid) {
            if (dataGrid == null) {
                return false;
            }

            IList list = dataGrid.ItemsSource as IList;

            return (list != null
                    && dataGrid.SelectedIndex < list.Count - 1
                    && dataGrid.SelectedIndex >= 0
                    && DataGrid.BeginEditCommand.CanExecute(null, dataGrid));
        }

        private static RelayCommand<DataGrid> swapDownCommand;
        private static RelayCommand<DataGrid> swapUpMultiCommand;
        private static RelayCommand<DataGrid> swapDownMultiCommand;

        public static System.Windows.Input.ICommand SwapUpMultiCommand {
            get {
                if (swapUpMultiCommand == null) {
                    swapUpMultiCommand = new RelayCommand<DataGrid>(SwapUpMulti, CanSwapUpMulti);
                }
                return swapUpMultiCommand;
            }
        }

        /// <summary>
        /// Moves each selected item up one row. An item stays put if it is first or directly below
        /// a selected item that just stayed or moved. Example: selected 0, 1, 3 gives 0 and 1
        /// staying and 3 moving to 2. Selected 2, 3 gives both moving, to 1 and 2.
        /// </summary>
        private static void SwapUpMulti(DataGrid dataGrid) {
            IList list = dataGrid.ItemsSource as IList;

            // Ascending order matters: each check depends on where the selected item just above
            // ended up.
            var indexes = from o in dataGrid.SelectedItems.Cast<object>()
                          let i = list.IndexOf(o)
                          orderby i ascending
                          select i;

            int lowestIndex = -1;
            object[] selectedItems = null;
            bool swapped = false;

            foreach (int index in indexes) {
                // test if the item can be swapped up without passing an already selected item
                if (index > 0 && index != lowestIndex + 1) {
                    // if we need to swap, store all selected items so we can restore the selection after the swap
                    if (!swapped && dataGrid.ItemsSource is INotifyCollectionChanged) {
                        selectedItems = new object[dataGrid.SelectedItems.Count];
                        dataGrid.SelectedItems.CopyTo(selectedItems, 0);
                    }

                    // after the first swap we need to refresh all items, not just updated ones
                    swapped = true;

                    lowestIndex = index - 1;
                    object tmp = list[index];
                    list[index] = list[lowestIndex];
                    list[lowestIndex] = tmp;
                } else {
                    lowestIndex = index;
                }
            }

            // if no swaps occurred, there's nothing more to do
            if (swapped) {
                // A snapshot exists only for a notifying source, so re-adding it is enough.
                // Otherwise the grid never saw the swaps and must refresh.
                if (selectedItems != null) {
                    dataGrid.SelectedItems.Clear();

                    foreach (object o in selectedItems) {
                        dataGrid.SelectedItems.Add(o);
                    }
                } else {
                    // if the ItemsSource is not notifying of changes, then refresh manually
                    dataGrid.Items.Refresh();
                }

                dataGrid.ScrollIntoView(dataGrid.CurrentItem, dataGrid.CurrentColumn);

                // restore focus to current cell
                if (dataGrid.IsKeyboardFocusWithin)
                    dataGrid.GetCurrentCell()?.Focus();
            }
        }

        /// <summary>
        /// Only needs a non-empty selection. Items that cannot move are skipped inside the command,
        /// so it may run and change nothing. The grid must also accept SelectAllCommand.
        /// </summary>
        private static bool CanSwapUpMulti(DataGrid dataGrid) {
            return (dataGrid != null
                    && (dataGrid.ItemsSource as IList) != null
                    && dataGrid.SelectedItems.Count > 0
                    && DataGrid.SelectAllCommand.CanExecute(null, dataGrid));
        }

        public static System.Windows.Input.ICommand SwapDownMultiCommand {
            get {
                if (swapDownMultiCommand == null) {
                    swapDownMultiCommand = new RelayCommand<DataGrid>(SwapDownMulti, CanSwapDownMulti);
                }
                return swapDownMultiCommand;
            }
        }

        /// <summary>
        /// Mirror of SwapUpMulti, working from the bottom. Example with 6 items and 2, 4, 5
        /// selected: 5 is last and 4 sits directly above it, so both stay, and 2 moves to 3.
        /// </summary>
        private static void SwapDownMulti(DataGrid dataGrid) {
            IList list = dataGrid.ItemsSource as IList;

            var indexes = from o in dataGrid.SelectedItems.Cast<object>()
                          let i = list.IndexOf(o)
                          where i >= 0
                          orderby i descending
                          select i;

            // Starts one past the end, so the last row is compared against a position below the
            // list.
            int highestIndex = list.Count;
            int lastIndex = list.Count - 1;
            object[] selectedItems = null;
            bool swapped = false;

            foreach (int index in indexes) {
                // test if the item can be swapped down without passing an already selected item
                if (index < lastIndex && index != highestIndex - 1) {
                    // if we need to swap, store all selected items so we can restore the selection after the swap
                    if (!swapped && dataGrid.ItemsSource is INotifyCollectionChanged) {
                        selectedItems = new object[dataGrid.SelectedItems.Count];
                        dataGrid.SelectedItems.CopyTo(selectedItems, 0);
                    }

                    // after the first swap we need to refresh all items, not just updated ones
                    swapped = true;

                    highestIndex = index + 1;
                    object tmp = list[index];
                    list[index] = list[highestIndex];
                    list[highestIndex] = tmp;
                } else {
                    highestIndex = index;
                }
            }

            // if no swaps occurred, there's nothing more to do
            if (swapped) {
                if (selectedItems != null) {
                    dataGrid.SelectedItems.Clear();

                    foreach (object o in selectedItems) {
                        dataGrid.SelectedItems.Add(o);
                    }
                } else {
                    // if the ItemsSource is not notifying of changes, then refresh manually
                    dataGrid.Items.Refresh();
                }

                dataGrid.ScrollIntoView(dataGrid.CurrentItem, dataGrid.CurrentColumn);

                // restore focus to current cell
                if (dataGrid.IsKeyboardFocusWithin)
                    dataGrid.GetCurrentCell()?.Focus();
            }
        }

        private static bool CanSwapDownMulti(DataGrid dataGrid) {
            return (dataGrid != null
                    && (dataGrid.ItemsSource as IList) != null
                    && dataGrid.SelectedItems.Count > 0
                    && DataGrid.SelectAllCommand.CanExecute(null, dataGrid));
        }
    }
}
