/*
 * Builds a throwaway topmost dialog with a wrapping label, a text box that is masked when password
 * is true, and OK and Cancel buttons, and disposes it when Show returns.
 */
using System.Windows.Forms;

/// <summary>
/// A small modal input box: Show gives what was typed, or null when it is cancelled.
/// </summary>
internal static class Prompt {
    public static string Show(string text, string caption, bool password) {
        using (Form form = new Form { Text = caption, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen, TopMost = true, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink }) {
            TextBox input = new TextBox { Width = 300, UseSystemPasswordChar = password };
            Button ok = new Button { Text = "确定", DialogResult = DialogResult.OK, AutoSize = true };
            Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, AutoSize = true };
            FlowLayoutPanel layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12) };
            layout.Controls.AddRange(new Control[] { new Label { Text = text, AutoSize = true, MaximumSize = new System.Drawing.Size(300, 0) }, input, ok, cancel });
            form.Controls.Add(layout);
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            // Enter and Esc act through AcceptButton and CancelButton, and closing the window also
            // gives Cancel, so all of these give null. OK with an empty box gives "", not null.
            return form.ShowDialog() == DialogResult.OK ? input.Text : null;
        }
    }
}
