/*
 * IComparer that orders ListViewItem objects by the text of one sub-item column, chosen at
 * construction, using culture-sensitive string.Compare.
 */
using System.Collections;
using System.Windows.Forms;

namespace privono
{
    class ListViewItemComparer : IComparer
    {
        private int _column;

        internal ListViewItemComparer(int col)
        {
            _column = col;
        }

        public int Compare(object x, object y)
        {
            ListViewItem itemX = (ListViewItem)x;
            ListViewItem itemY = (ListViewItem)y;

            return string.Compare(itemX.SubItems[_column].Text
                , itemY.SubItems[_column].Text);
        }
    }
}
