/*
 * Shows a text editor pre-filled with a given string and reports the user's changed text. The
 * constructor sets up the component container, then builds a label, a multiline box and OK/Cancel
 * buttons. Only the OK path copies the box's text into EditedText, so callers should read it after
 * an OK result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace nortaRex
{
    public class TextEditForm : Form
    {
        private TextBox txtContent;
        private Button btnOK;
        private Button btnCancel;
        private Label lblInfo;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Stays null unless OK is clicked or Enter triggers the accept button, so a cancelled
        /// dialog leaves it null.
        /// </summary>
        public string EditedText { get; private set; }

        /// <summary>
        /// When attributeTag is null or empty, the label leaves out the tag part.
        /// </summary>
        public TextEditForm(string currentText, string textType, string attributeTag = null)
        {
            // Runs first so that the container and font-based scaling exist before BuildForm adds
            // the controls.
            InitializeComponent();
            BuildForm(currentText, textType, attributeTag);
        }

        private void BuildForm(string currentText, string textType, string attributeTag)
        {
            this.Text = "Edit Text";
            // A width of 500 fits controls from x=10 to x=470, and the buttons end at 305+80 and
            // 390+80, the second matching the box's right edge.
            this.Size = new Size(500, 200);
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MinimumSize = new Size(400, 150);

            // Info label
            lblInfo = new Label()
            {
                Location = new Point(10, 10),
                Size = new Size(460, 20),
                Text = string.IsNullOrEmpty(attributeTag) ?
                    $"Editing {textType}:" :
                    $"Editing {textType} - Tag: {attributeTag}:",
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            // Text content box
            txtContent = new TextBox()
            {
                Location = new Point(10, 35),
                Size = new Size(460, 80),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Text = currentText,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
            };

            // OK button
            btnOK = new Button()
            {
                Text = "OK",
                Location = new Point(305, 125),
                Size = new Size(80, 30),
                DialogResult = DialogResult.OK,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            // This handler runs before the button's DialogResult closes the form, so EditedText is
            // set in time.
            btnOK.Click += BtnOK_Click;

            // Cancel button
            btnCancel = new Button()
            {
                Text = "Cancel",
                Location = new Point(390, 125),
                Size = new Size(80, 30),
                DialogResult = DialogResult.Cancel,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };

            this.Controls.AddRange(new Control[] { lblInfo, txtContent, btnOK, btnCancel });
            // Enter and Escape map to these buttons, and since the box does not accept returns,
            // Enter confirms instead of starting a new line.
            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;

            // Select all text in text box for easy editing
            txtContent.SelectAll();
            txtContent.Focus();
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            EditedText = txtContent.Text;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }
    }
}
