/*
 * Shows a modal one-line text prompt and returns what was typed. Ask is the only way in: it builds
 * the form, shows it over the owner, and returns the text on OK or null otherwise, disposing the
 * form when it is done.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TorvoLia
{
    public class InputForm : Form
    {
        private TextBox tb;
        public override string Text { get { return base.Text; } set { base.Text = Brand.Title(value); } }

        /// <summary>
        /// Returns null when the dialog ends by any means other than OK, so callers can tell a
        /// cancel apart from an empty answer confirmed with OK.
        /// </summary>
        public static string Ask(IWin32Window owner, string title, string prompt, string def)
        {
            using (var f = new InputForm(title, prompt, def))
            {
                // The text is read inside the using block, before the form is disposed.
                return f.ShowDialog(owner) == DialogResult.OK ? f.tb.Text : null;
            }
        }

        private InputForm(string title, string prompt, string def)
        {
            AutoScaleMode = AutoScaleMode.None;
            Text = title; Font = new Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(Dpi.Px(420), Dpi.Px(130));
            Label lb = new Label { Text = prompt, AutoSize = true, Location = new Point(Dpi.Px(12), Dpi.Px(14)) };
            // A null default gives an empty box.
            tb = new TextBox { Text = def ?? "", Location = new Point(Dpi.Px(12), Dpi.Px(40)), Width = Dpi.Px(396) };
            Button ok = new Button { Text = "Đồng ý", DialogResult = DialogResult.OK, Location = new Point(Dpi.Px(220), Dpi.Px(84)), Size = new Size(Dpi.Px(90), Dpi.Px(30)) };
            Button cn = new Button { Text = "Hủy", DialogResult = DialogResult.Cancel, Location = new Point(Dpi.Px(318), Dpi.Px(84)), Size = new Size(Dpi.Px(90), Dpi.Px(30)) };
            Controls.AddRange(new Control[] { lb, tb, ok, cn });
            // Enter triggers OK and Escape triggers Cancel; the buttons' DialogResult values close
            // the modal dialog and set the result Ask checks.
            AcceptButton = ok; CancelButton = cn;
        }
    }
}
