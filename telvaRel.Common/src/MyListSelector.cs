/*
 * A resizable dialog that lists fixed strings, with a box that narrows the list by
 * case-insensitive substring. OK, Enter or a double-click stores the selected item in SelectedItem
 * and closes with OK; Cancel or Escape clears it and closes with Cancel. The constructor builds
 * the controls, fills the list, preselects an exact match and wires the handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace telvaRel.Common
{
    public class MyListSelector : Form
    {
        private readonly List<string> _allItems;

        private TextBox txtFilter;
        private ListBox listBoxItems;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>Selected item after dialog closes with OK; null if cancelled.</summary>
        public string SelectedItem { get; private set; }

        public MyListSelector(List<string> items, string title = "Select an Item", string preSelectedItem = null)
        {
            _allItems = items ?? new List<string>();
            InitializeComponent();

            Text = title;
            PopulateList(_allItems);

            if (preSelectedItem != null)
            {
                // FindStringExact ignores case; a found item is selected and scrolled to the top,
                // otherwise nothing is selected.
                int index = listBoxItems.FindStringExact(preSelectedItem);
                if (index >= 0)
                {
                    listBoxItems.SelectedIndex = index;
                    listBoxItems.TopIndex = index;
                }
            }

            btnOk.Click += BtnOk_Click;
            btnCancel.Click += BtnCancel_Click;
            txtFilter.TextChanged += TxtFilter_TextChanged;
            listBoxItems.DoubleClick += ListBoxItems_DoubleClick;

            // Enter clicks btnOk and Escape clicks btnCancel, so both keys run the same handlers
            // as the buttons.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            StartPosition = FormStartPosition.CenterScreen;
        }

        private void PopulateList(IEnumerable<string> items)
        {
            listBoxItems.BeginUpdate();
            // Clearing drops the current selection, so any change of filter leaves nothing
            // selected.
            listBoxItems.Items.Clear();
            foreach (string item in items)
            {
                listBoxItems.Items.Add(item);
            }
            listBoxItems.EndUpdate();
        }

        private void TxtFilter_TextChanged(object sender, EventArgs e)
        {
            string filter = txtFilter.Text.Trim();
            if (string.IsNullOrEmpty(filter))
            {
                PopulateList(_allItems);
                return;
            }

            // Example: filter "dash" keeps "DASHED" and "Dashdot" but not "Center".
            IEnumerable<string> filtered = _allItems.Where(s => s.Contains(filter, StringComparison.OrdinalIgnoreCase));
            PopulateList(filtered);
        }

        private void ListBoxItems_DoubleClick(object sender, EventArgs e)
        {
            // With nothing selected a double-click does nothing, whereas OK shows a prompt.
            if (listBoxItems.SelectedItem != null)
            {
                ConfirmSelection();
            }
        }

        private void BtnOk_Click(object sender, EventArgs e) => ConfirmSelection();

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            SelectedItem = null;
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void ConfirmSelection()
        {
            if (listBoxItems.SelectedItem != null)
            {
                SelectedItem = listBoxItems.SelectedItem.ToString();
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                MessageBox.Show("Please select an item from the list.", "No Item Selected",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Anchors keep the filter and list stretching with the form and the buttons at the bottom
        /// right; the Text set here is replaced by the constructor's title.
        /// </summary>
        private void InitializeComponent()
        {
            txtFilter = new TextBox();
            listBoxItems = new ListBox();
            btnOk = new Button();
            btnCancel = new Button();
            SuspendLayout();

            txtFilter.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtFilter.Location = new Point(12, 12);
            txtFilter.PlaceholderText = "Filter...";
            txtFilter.Size = new Size(350, 23);
            txtFilter.TabIndex = 0;

            listBoxItems.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            listBoxItems.FormattingEnabled = true;
            listBoxItems.ItemHeight = 16;
            listBoxItems.Location = new Point(12, 42);
            listBoxItems.Size = new Size(350, 220);
            listBoxItems.TabIndex = 1;

            btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnOk.Location = new Point(206, 278);
            btnOk.Size = new Size(75, 29);
            btnOk.TabIndex = 2;
            btnOk.Text = "OK";
            btnOk.UseVisualStyleBackColor = true;

            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnCancel.Location = new Point(287, 278);
            btnCancel.Size = new Size(75, 29);
            btnCancel.TabIndex = 3;
            btnCancel.Text = "Cancel";
            btnCancel.UseVisualStyleBackColor = true;

            ClientSize = new Size(374, 319);
            MinimumSize = new Size(300, 280);
            Controls.Add(txtFilter);
            Controls.Add(listBoxItems);
            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "MyListSelector";
            Text = "Select an Item";
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
