/*
 * Modal dialog that collects a one-time linking code. The text box upper-cases what is entered,
 * and Code returns it trimmed. The accept button closes with OK only when the code matches the
 * expected pattern; otherwise it warns and the dialog stays open. Cancel closes through its
 * DialogResult without any check.
 */
using System.Text.RegularExpressions;

namespace BradeLix;

public sealed class ActivationForm : Form
{
    private readonly TextBox code = new() { CharacterCasing = CharacterCasing.Upper };
    public string Code => code.Text.Trim();

    public ActivationForm()
    {
        Icon = Branding.Icon;
        Text = "Vincular este cine";
        ClientSize = new Size(620, 210);
        StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; Font = new Font("Segoe UI", 10); BackColor = Color.White;
        var label = new Label { Text = "Pegá el código que te envió ZALVILIA. Es de un solo uso y vence en 24 horas.", AutoSize = false };
        label.SetBounds(25, 20, 570, 55); Controls.Add(label);
        code.SetBounds(25, 85, 570, 32); Controls.Add(code);
        var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel };
        cancel.SetBounds(330, 145, 120, 36);
        var accept = new Button { Text = "Vincular", BackColor = Color.FromArgb(0, 178, 207), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        accept.SetBounds(470, 145, 125, 36);
        accept.Click += (_, _) =>
        {
            // Requires CG, then six dash-separated groups of four uppercase hex digits. For
            // example, CG-1A2B-3C4D-5E6F-7A8B-9C0D-1E2F passes, while the same code missing its
            // last group fails and keeps the dialog open.
            if (!Regex.IsMatch(Code, "^CG-[A-F0-9]{4}(?:-[A-F0-9]{4}){5}$")) { MessageBox.Show("Pegá el código completo, incluyendo CG y los guiones."); return; }
            DialogResult = DialogResult.OK; Close();
        };
        Controls.AddRange([cancel, accept]); AcceptButton = accept; CancelButton = cancel;
    }
}
