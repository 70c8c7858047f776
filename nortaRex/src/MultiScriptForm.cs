/*
 * Collects one script path, an ordered list of drawing paths and a save flag, and hands them to
 * the caller through three properties with private setters once OK passes validation. The
 * constructor builds the controls in code and wires each button to its handler. Add, remove, clear
 * and load edit the list box directly, and nothing is copied out until BtnOK_Click succeeds. Save
 * and load round-trip the controls' state through a plain text file of KEY=value lines, and
 * UpdateControlPositions reflows the lower controls whenever the form or the list resizes.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace nortaRex
{
    /// <summary>
    /// Callers should read SelectedScriptFile, SelectedDwgFiles and SaveAfterScript only after
    /// ShowDialog returns OK; on Cancel they keep their constructor values of null, an empty list
    /// and false.
    /// </summary>
    public class MultiScriptForm : Form
    {
        private TextBox txtScriptFile;
        private Button btnBrowseScript;
        private ListBox lstDwgFiles;
        private Button btnAddDwg;
        private Button btnRemoveDwg;
        private Button btnClearDwg;
        private Button btnOK;
        private Button btnCancel;
        private Label lblScriptFile;
        private Label lblDwgFiles;
        private CheckBox chkSaveAfterScript;
        private Button btnSaveSelection;
        private Button btnLoadSelection;
        private PictureBox picIcon;
        /// <summary>
        /// Starting folder for the drawing picker, used only when it is non-empty and the directory
        /// exists; otherwise the dialog opens in its own default folder.
        /// </summary>
        private string _initialDirectory;
        /// <summary>
        /// Same rule as _initialDirectory, but for the script picker.
        /// </summary>
        private string _scriptFolder;
        /// <summary>
        /// Holds only the container made in InitializeComponent; the controls built in BuildForm
        /// are not added to it and are disposed through the form's Controls collection instead.
        /// </summary>
        private System.ComponentModel.IContainer components;

        public string SelectedScriptFile { get; private set; }
        /// <summary>
        /// Starts as an empty list so callers never see null, and is replaced by a fresh copy of
        /// the list box items on a successful OK.
        /// </summary>
        public List<string> SelectedDwgFiles { get; private set; }
        public bool SaveAfterScript { get; private set; }

        public MultiScriptForm(string initialDirectory = null, string scriptFolder = null)
        {
            // Must run first, because it sets a client size and caption that BuildForm then
            // overwrites.
            InitializeComponent();
            SelectedDwgFiles = new List<string>();
            _initialDirectory = initialDirectory;
            _scriptFolder = scriptFolder;
            BuildForm();
        }

        private void BuildForm()
        {
            // Form settings
            this.Size = new Size(610, 550);
            this.Icon = global::nortaRex.Properties.Resources.telvaRelPluginIcon;
            this.Text = "Multi-File Script Runner";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = true;
            this.MinimizeBox = true;
            this.MinimumSize = new Size(610, 550);
            this.StartPosition = FormStartPosition.CenterScreen;

            // Script file selection section
            lblScriptFile = new Label
            {
                Text = "Script File:",
                Location = new Point(10, 15),
                Size = new Size(100, 20)
            };

            // Read-only, so the path changes only through Browse or Load Selection; BtnOK_Click
            // still checks that the file exists.
            txtScriptFile = new TextBox
            {
                Location = new Point(10, 40),
                Size = new Size(470, 25),
                ReadOnly = true
            };

            btnBrowseScript = new Button
            {
                Text = "Browse...",
                Location = new Point(490, 38),
                Size = new Size(100, 27)
            };
            btnBrowseScript.Click += BtnBrowseScript_Click;

            // DWG files section
            lblDwgFiles = new Label
            {
                Text = "DWG Files (in processing order):",
                Location = new Point(10, 80),
                Size = new Size(250, 20)
            };

            // Item order is the processing order handed to the caller, and MultiExtended lets
            // Shift and Ctrl select several rows for BtnRemoveDwg_Click to remove in one pass.
            lstDwgFiles = new ListBox
            {
                Location = new Point(10, 105),
                Size = new Size(470, 270),
                SelectionMode = SelectionMode.MultiExtended,
                HorizontalScrollbar = true
            };

            btnAddDwg = new Button
            {
                Text = "Add DWG(s)...",
                Location = new Point(485, 105),
                Size = new Size(105, 30)
            };
            btnAddDwg.Click += BtnAddDwg_Click;

            btnRemoveDwg = new Button
            {
                Text = "Remove",
                Location = new Point(485, 145),
                Size = new Size(105, 30)
            };
            btnRemoveDwg.Click += BtnRemoveDwg_Click;

            btnClearDwg = new Button
            {
                Text = "Clear All",
                Location = new Point(485, 185),
                Size = new Size(105, 30)
            };
            btnClearDwg.Click += BtnClearDwg_Click;

            picIcon = new PictureBox
            {
                Location = new Point(485, 225),
                Size = new Size(105, 105),
                SizeMode = PictureBoxSizeMode.Zoom,
                BorderStyle = BorderStyle.None
            };

            // Load icon safely
            try
            {
                // A failure to load the image is swallowed and leaves the picture box empty, so
                // the form still opens.
                picIcon.Image = global::nortaRex.Properties.Resources.telvaRelPlugin;
            }
            catch { }

            // Options section
            chkSaveAfterScript = new CheckBox
            {
                Text = "Save drawing after script execution",
                Location = new Point(10, 315),
                Size = new Size(300, 25),
                Checked = true
            };

            // The Top values given here and for the checkbox are replaced by
            // UpdateControlPositions at the end of BuildForm.
            btnSaveSelection = new Button
            {
                Text = "Save Selection",
                Location = new Point(10, 350),
                Size = new Size(110, 30)
            };
            btnSaveSelection.Click += BtnSaveSelection_Click;

            btnLoadSelection = new Button
            {
                Text = "Load Selection",
                Location = new Point(130, 350),
                Size = new Size(110, 30)
            };
            btnLoadSelection.Click += BtnLoadSelection_Click;

            // OK/Cancel buttons
            btnOK = new Button
            {
                Text = "OK",
                Location = new Point(390, 350),
                Size = new Size(90, 35),
                DialogResult = DialogResult.OK
            };
            // The button's DialogResult of OK would close the form after the click, so BtnOK_Click
            // resets it to None when validation fails.
            btnOK.Click += BtnOK_Click;

            btnCancel = new Button
            {
                Text = "Cancel",
                Location = new Point(490, 350),
                Size = new Size(100, 35),
                DialogResult = DialogResult.Cancel
            };

            // Add controls to form
            this.Controls.AddRange(new Control[]
            {
                lblScriptFile, txtScriptFile, btnBrowseScript,
                lblDwgFiles, lstDwgFiles, btnAddDwg, btnRemoveDwg, btnClearDwg,
                picIcon,
                chkSaveAfterScript,
                btnSaveSelection, btnLoadSelection,
                btnOK, btnCancel
            });

            // Set anchors for proper resizing
            txtScriptFile.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            btnBrowseScript.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Anchored on all four sides, the list grows and shrinks with the form, which raises
            // SizeChanged and moves the controls below it.
            lstDwgFiles.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
            btnAddDwg.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnRemoveDwg.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnClearDwg.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            picIcon.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            chkSaveAfterScript.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            btnSaveSelection.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            btnLoadSelection.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            // Enter performs btnOK's click, so the same validation runs; Escape returns Cancel
            // without any validation.
            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;

            // Handle window resize to keep checkbox below list
            this.Resize += (s, e) => UpdateControlPositions();
            lstDwgFiles.SizeChanged += (s, e) => UpdateControlPositions();
            // The size was set before these handlers were attached, so one explicit call is needed
            // to place the lower controls for the first layout.
            UpdateControlPositions();
        }

        /// <summary>
        /// Places controls relative to the list's bottom edge and the client edges, overriding
        /// their anchored positions. With the list at top 105 and height 270, its bottom is 375, so
        /// the checkbox goes to 385 and the two selection buttons to 420.
        /// </summary>
        private void UpdateControlPositions()
        {
            // Always keep checkbox below list box with 10px margin
            int listBoxBottom = lstDwgFiles.Bottom;
            int spacing = 10; // Pixels between controls
            
            chkSaveAfterScript.Top = listBoxBottom + spacing;
            
            // Position save/load selection buttons to the left, under the checkbox
            btnSaveSelection.Top = listBoxBottom + spacing + 35;
            btnLoadSelection.Top = listBoxBottom + spacing + 35;
            
            // Ensure OK/Cancel are at the bottom
            btnOK.Top = this.ClientSize.Height - btnOK.Height - 15;
            btnCancel.Top = this.ClientSize.Height - btnCancel.Height - 15;
            // OK's right edge lands at the client width minus 125 and Cancel starts at the width
            // minus 115, which leaves a 10-pixel gap between them and a 15-pixel right margin.
            btnOK.Left = this.ClientSize.Width - btnOK.Width - btnCancel.Width - 25;
            btnCancel.Left = this.ClientSize.Width - btnCancel.Width - 15;
        }

        /// <summary>
        /// Only updates the text box; whether the file exists is checked at OK time.
        /// </summary>
        private void BtnBrowseScript_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "Script Files (*.scr)|*.scr|All Files (*.*)|*.*";
                ofd.Title = "Select Script File";
                ofd.Multiselect = false;

                // Set initial directory to script folder if provided
                if (!string.IsNullOrEmpty(_scriptFolder) && Directory.Exists(_scriptFolder))
                {
                    ofd.InitialDirectory = _scriptFolder;
                }

                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    txtScriptFile.Text = ofd.FileName;
                }
            }
        }

        /// <summary>
        /// Appends the picked files after any existing entries, in the order the dialog returns
        /// them.
        /// </summary>
        private void BtnAddDwg_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "Drawing Files (*.dwg)|*.dwg|All Files (*.*)|*.*";
                ofd.Title = "Select DWG Files";
                ofd.Multiselect = true;

                if (!string.IsNullOrEmpty(_initialDirectory) && Directory.Exists(_initialDirectory))
                {
                    ofd.InitialDirectory = _initialDirectory;
                }

                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    foreach (string file in ofd.FileNames)
                    {
                        // Contains compares with string equality, which is case-sensitive, so the
                        // same path in different letter case is added twice; paths from Load
                        // Selection skip this check entirely.
                        if (!lstDwgFiles.Items.Contains(file))
                        {
                            lstDwgFiles.Items.Add(file);
                        }
                    }
                }
            }
        }

        private void BtnRemoveDwg_Click(object sender, EventArgs e)
        {
            if (lstDwgFiles.SelectedItems.Count > 0)
            {
                // Goes from the last selected index down, because each removal also drops that
                // entry from the live SelectedIndices and shifts later rows up. With rows 1 and 3
                // selected, row 3 goes first, and SelectedIndices[0] is still 1 when i reaches 0.
                for (int i = lstDwgFiles.SelectedIndices.Count - 1; i >= 0; i--)
                {
                    lstDwgFiles.Items.RemoveAt(lstDwgFiles.SelectedIndices[i]);
                }
            }
        }

        private void BtnClearDwg_Click(object sender, EventArgs e)
        {
            lstDwgFiles.Items.Clear();
        }

        private void BtnSaveSelection_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
                sfd.Title = "Save File Selection";
                sfd.DefaultExt = "txt";

                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        // Opening a StreamWriter on a path replaces any existing contents of that
                        // file.
                        using (StreamWriter writer = new StreamWriter(sfd.FileName))
                        {
                            // The SCRIPT line is written even when the box is empty; it then reads
                            // back as "SCRIPT=", which loads as an empty text box.
                            writer.WriteLine($"SCRIPT={txtScriptFile.Text}");
                            foreach (string dwg in lstDwgFiles.Items)
                            {
                                writer.WriteLine($"DWG={dwg}");
                            }
                            // bool.ToString writes True or False, which bool.Parse in the loader
                            // reads back.
                            writer.WriteLine($"SAVE={chkSaveAfterScript.Checked}");
                        }
                        MessageBox.Show("Selection saved successfully.", "Success", 
                                      MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error saving selection: {ex.Message}", "Error", 
                                      MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Clears both controls before reading, so a load replaces the selection instead of merging
        /// with it. If a line throws partway through, the entries read before it stay in the
        /// controls and the error message is shown.
        /// </summary>
        private void BtnLoadSelection_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
                ofd.Title = "Load File Selection";

                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        lstDwgFiles.Items.Clear();
                        txtScriptFile.Clear();

                        using (StreamReader reader = new StreamReader(ofd.FileName))
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                // Prefixes are matched case-sensitively, so unrecognised lines,
                                // blank ones and lowercase keys are skipped, and a later SCRIPT
                                // line overwrites an earlier one.
                                if (line.StartsWith("SCRIPT="))
                                {
                                    // 7 is the length of "SCRIPT=", so the rest of the line,
                                    // including any spaces, becomes the path.
                                    txtScriptFile.Text = line.Substring(7);
                                }
                                else if (line.StartsWith("DWG="))
                                {
                                    lstDwgFiles.Items.Add(line.Substring(4));
                                }
                                else if (line.StartsWith("SAVE="))
                                {
                                    // bool.Parse accepts True or False in any letter case and
                                    // throws FormatException for anything else, which lands in the
                                    // catch below.
                                    chkSaveAfterScript.Checked = bool.Parse(line.Substring(5));
                                }
                                else if (line.StartsWith("CLOSE="))
                                {
                                    chkSaveAfterScript.Checked = bool.Parse(line.Substring(6));
                                }
                            }
                        }
                        MessageBox.Show("Selection loaded successfully.", "Success", 
                                      MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error loading selection: {ex.Message}", "Error", 
                                      MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the checks in order and stops at the first failure: empty script path, missing
        /// script file, empty list, then each drawing in list order. Only when all of them pass are
        /// the three properties set.
        /// </summary>
        private void BtnOK_Click(object sender, EventArgs e)
        {
            // Validate inputs
            if (string.IsNullOrWhiteSpace(txtScriptFile.Text))
            {
                MessageBox.Show("Please select a script file.", "Validation Error", 
                              MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Undoes the OK result the button assigned before this handler ran, which keeps
                // the dialog open.
                this.DialogResult = DialogResult.None;
                return;
            }

            if (!File.Exists(txtScriptFile.Text))
            {
                MessageBox.Show("The selected script file does not exist.", "Validation Error", 
                              MessageBoxButtons.OK, MessageBoxIcon.Warning);
                this.DialogResult = DialogResult.None;
                return;
            }

            if (lstDwgFiles.Items.Count == 0)
            {
                MessageBox.Show("Please add at least one DWG file.", "Validation Error", 
                              MessageBoxButtons.OK, MessageBoxIcon.Warning);
                this.DialogResult = DialogResult.None;
                return;
            }

            // Validate all DWG files exist
            foreach (string file in lstDwgFiles.Items)
            {
                // The message names only the first missing file, and the return means files after
                // it are not checked.
                if (!File.Exists(file))
                {
                    MessageBox.Show($"The file does not exist:\n{file}", "Validation Error", 
                                  MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    this.DialogResult = DialogResult.None;
                    return;
                }
            }

            SelectedScriptFile = txtScriptFile.Text;
            // Copies the items into a new list, so later changes to the list box don't reach the
            // caller.
            SelectedDwgFiles = lstDwgFiles.Items.Cast<string>().ToList();
            SaveAfterScript = chkSaveAfterScript.Checked;
        }

        /// <summary>
        /// Disposing the base form also disposes its child controls; this override adds only the
        /// components container.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(800, 450);
            this.Text = "Form1";
        }
    }
}
