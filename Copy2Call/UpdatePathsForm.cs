/*
 * The dialog behind UPDATE PATH in the settings. It edits a copy of the Update section: the update
 * URL and the update sources, one grid row per source (enabled, type, path, user name, password,
 * order); rows can be added and deleted. Passwords never enter the config: the grid shows only a
 * mask, and a typed password is kept in Copy2CallUpdateCredentialStore under the source's
 * CredentialKey when OK is pressed. OK leaves the edited copy in UpdateConfig for the caller to
 * save; Cancel changes neither the config nor the stored passwords.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Copy2Call
{
    internal sealed class UpdatePathsForm : Form
    {
        private const string PasswordMask = "********";
        private readonly TextBox txtUrl = new TextBox();
        private readonly DataGridView gridSources = new DataGridView();
        private readonly Button btnOk = new Button();
        private readonly Button btnCancel = new Button();
        private readonly UpdateConfigSection original;

        /// <summary>
        /// A copy of the section given to the constructor until OK is pressed, then the edited
        /// copy; the caller's section is never changed.
        /// </summary>
        public UpdateConfigSection UpdateConfig { get; private set; }

        public UpdatePathsForm(UpdateConfigSection updateConfig)
        {
            original = CopySection(updateConfig ?? new UpdateConfigSection());
            UpdateConfig = CopySection(original);
            BuildLayout();

            txtUrl.Text = original.Url ?? string.Empty;
            foreach (UpdateSourceConfig source in original.Sources)
            {
                int index = gridSources.Rows.Add(source.Enabled, source.Type, source.Path, source.Username, null, source.Order.ToString(CultureInfo.InvariantCulture));
                DataGridViewRow row = gridSources.Rows[index];
                row.Tag = source;
                // Marks a stored password, so the cell shows the mask without the password.
                row.Cells["colPassword"].Tag = Copy2CallUpdateCredentialStore.HasPassword(source.CredentialKey);
            }
        }

        private void BuildLayout()
        {
            Text = "Update paths";
            ClientSize = new Size(820, 360);
            MinimumSize = new Size(600, 300);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;

            Label lblUrl = new Label { Text = "Update URL:", Location = new Point(12, 15), AutoSize = true };
            txtUrl.Location = new Point(100, 12);
            txtUrl.Width = 708;
            txtUrl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            Label lblSources = new Label
            {
                Text = "Update sources, read in Order; each holds the \"version\" file and Copy2Call-setup-auto.exe:",
                Location = new Point(12, 46),
                AutoSize = true
            };

            gridSources.Location = new Point(12, 66);
            gridSources.Size = new Size(796, 240);
            gridSources.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            gridSources.AllowUserToAddRows = true;
            gridSources.AllowUserToDeleteRows = true;
            gridSources.RowHeadersWidth = 24;
            gridSources.Columns.Add(new DataGridViewCheckBoxColumn { Name = "colEnabled", HeaderText = "Enabled", Width = 60 });
            gridSources.Columns.Add(new DataGridViewTextBoxColumn { Name = "colType", HeaderText = "Type", Width = 80 });
            gridSources.Columns.Add(new DataGridViewTextBoxColumn { Name = "colPath", HeaderText = "Path", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            gridSources.Columns.Add(new DataGridViewTextBoxColumn { Name = "colUsername", HeaderText = "User name", Width = 120 });
            gridSources.Columns.Add(new DataGridViewTextBoxColumn { Name = "colPassword", HeaderText = "Password", Width = 100 });
            gridSources.Columns.Add(new DataGridViewTextBoxColumn { Name = "colOrder", HeaderText = "Order", Width = 50 });
            gridSources.CellFormatting += GridSources_CellFormatting;
            gridSources.EditingControlShowing += GridSources_EditingControlShowing;
            gridSources.DefaultValuesNeeded += GridSources_DefaultValuesNeeded;

            btnOk.Text = "OK";
            btnOk.Size = new Size(90, 30);
            btnOk.Location = new Point(622, 318);
            btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnOk.Click += BtnOk_Click;
            btnCancel.Text = "Cancel";
            btnCancel.Size = new Size(90, 30);
            btnCancel.Location = new Point(718, 318);
            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnCancel.DialogResult = DialogResult.Cancel;
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            Controls.AddRange(new Control[] { lblUrl, txtUrl, lblSources, gridSources, btnOk, btnCancel });
        }

        /// <summary>
        /// The password column shows the mask when a password was typed or is already stored,
        /// and nothing otherwise.
        /// </summary>
        private void GridSources_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || gridSources.Columns[e.ColumnIndex].Name != "colPassword") return;
            DataGridViewCell cell = gridSources.Rows[e.RowIndex].Cells[e.ColumnIndex];
            bool hasPassword = !string.IsNullOrEmpty(cell.Value as string) || true.Equals(cell.Tag);
            e.Value = hasPassword ? PasswordMask : string.Empty;
            e.FormattingApplied = true;
        }

        /// <summary>
        /// The grid shares one editing text box between its text columns: it hides the characters
        /// only in the password column, where it starts from the typed password, never the mask.
        /// </summary>
        private void GridSources_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            TextBox editor = e.Control as TextBox;
            if (editor == null) return;
            bool isPassword = gridSources.CurrentCell.OwningColumn.Name == "colPassword";
            editor.UseSystemPasswordChar = isPassword;
            if (isPassword) editor.Text = gridSources.CurrentCell.Value as string ?? string.Empty;
        }

        /// <summary>
        /// A new source starts enabled and ordered after the existing ones.
        /// </summary>
        private void GridSources_DefaultValuesNeeded(object sender, DataGridViewRowEventArgs e)
        {
            int lastOrder = 0;
            foreach (DataGridViewRow row in gridSources.Rows)
            {
                int order;
                if (!row.IsNewRow && int.TryParse(CellText(row, "colOrder"), out order)) lastOrder = Math.Max(lastOrder, order);
            }
            e.Row.Cells["colEnabled"].Value = true;
            e.Row.Cells["colOrder"].Value = (lastOrder + 1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds the edited copy from the URL box and the rows (an Order that is not a number
        /// keeps the old one), stores the typed passwords and closes with OK. A failed password
        /// save is shown and keeps the dialog open.
        /// </summary>
        private void BtnOk_Click(object sender, EventArgs e)
        {
            gridSources.EndEdit();
            UpdateConfigSection edited = CopySection(original);
            edited.Url = string.IsNullOrWhiteSpace(txtUrl.Text) ? null : txtUrl.Text.Trim();
            edited.Sources = new List<UpdateSourceConfig>();
            List<KeyValuePair<string, string>> passwords = new List<KeyValuePair<string, string>>();
            foreach (DataGridViewRow row in gridSources.Rows)
            {
                if (row.IsNewRow) continue;
                UpdateSourceConfig source = CopySource(row.Tag as UpdateSourceConfig) ?? new UpdateSourceConfig { Id = Guid.NewGuid().ToString("N") };
                source.Enabled = true.Equals(row.Cells["colEnabled"].Value);
                source.Type = CellText(row, "colType");
                source.Path = CellText(row, "colPath");
                source.Username = CellText(row, "colUsername");
                int order;
                if (int.TryParse(CellText(row, "colOrder"), NumberStyles.Integer, CultureInfo.InvariantCulture, out order)) source.Order = order;
                string password = row.Cells["colPassword"].Value as string;
                if (!string.IsNullOrEmpty(password))
                {
                    passwords.Add(new KeyValuePair<string, string>(Copy2CallUpdateCredentialStore.EnsureCredentialKey(source), password));
                }
                edited.Sources.Add(source);
            }

            try
            {
                foreach (KeyValuePair<string, string> pair in passwords)
                {
                    Copy2CallUpdateCredentialStore.SavePassword(pair.Key, pair.Value);
                }
            }
            catch (Exception ex)
            {
                Copy2CallSelfUpdateLog.Write("update_credential_save_failed", "type=" + ex.GetType().Name + "; message=" + ex.Message);
                MessageBox.Show(this, "The password could not be saved:\r\n" + ex.Message, "Update paths", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            UpdateConfig = edited;
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// The trimmed cell text, or null for a blank cell.
        /// </summary>
        private static string CellText(DataGridViewRow row, string columnName)
        {
            object value = row.Cells[columnName].Value;
            string text = value == null || value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        private static UpdateConfigSection CopySection(UpdateConfigSection section)
        {
            return new UpdateConfigSection
            {
                Url = section.Url,
                LastAutoCheckUtc = section.LastAutoCheckUtc,
                LastAutoCheckVersion = section.LastAutoCheckVersion,
                Sources = (section.Sources ?? new List<UpdateSourceConfig>())
                    .Where(delegate(UpdateSourceConfig s) { return s != null; })
                    .Select(CopySource)
                    .ToList()
            };
        }

        private static UpdateSourceConfig CopySource(UpdateSourceConfig source)
        {
            if (source == null) return null;
            return new UpdateSourceConfig
            {
                Id = source.Id,
                Enabled = source.Enabled,
                Type = source.Type,
                Path = source.Path,
                Username = source.Username,
                CredentialKey = source.CredentialKey,
                Order = source.Order
            };
        }
    }
}
