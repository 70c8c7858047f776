using System.Windows.Forms;

namespace telvaRel.Common
{
    public static class FormsHelper
    {
        /// <summary>
        /// Shows the list dialog and returns the chosen item, or null on Cancel.
        /// </summary>
        public static string GetSelectedItemFromList(List<string> items, string title, string preSelected)
        {
            using (var selector = new MyListSelector(items, title, preSelected))
            {
                return selector.ShowDialog() == DialogResult.OK ? selector.SelectedItem : null;
            }
        }
    }
}
