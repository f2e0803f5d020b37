using VelriFen.Setup.Core;

namespace VelriFen.Setup;

/// <summary>Asks for a licence key and hands it to the licence server; re-sync waits behind it.</summary>
sealed class ActivationForm : Form
{
    readonly SetupService _service;
    readonly TextBox _key = new();

    ActivationForm(SetupService service)
    {
        _service = service;
        Text = "Activate re-sync"; StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        ClientSize = new Size(440, 220); BackColor = Ui.Canvas; ForeColor = Ui.Text; Font = Ui.BodyFont;
        try { Icon = Ui.WindowIcon(); } catch { }
        var title = Ui.Label("Activate re-sync", Ui.TitleFont, Ui.Text); title.Location = new Point(24, 16);
        var subtitle = Ui.Label("Enter the licence key you were given.", Ui.SmallFont, Ui.Muted); subtitle.Location = new Point(24, 58);
        _key.Location = new Point(24, 90); _key.Width = 392; _key.BackColor = Ui.Panel; _key.ForeColor = Ui.Text; _key.BorderStyle = BorderStyle.FixedSingle;
        var activate = Ui.Button("Activate", primary: true); activate.Location = new Point(24, 140); activate.Click += (_, _) => DoActivate();
        var cancel = Ui.Button("Cancel", primary: false); cancel.Location = new Point(200, 140); cancel.Click += (_, _) => Close();
        Controls.AddRange(new Control[] { title, subtitle, _key, activate, cancel });
        AcceptButton = activate; CancelButton = cancel;
    }

    /// <summary>Returns at once when activated; else asks for a key in a modal dialog over owner.</summary>
    public static void Ensure(SetupService service, Form owner)
    {
        if (service.License().Activated) return;
        using var form = new ActivationForm(service);
        form.ShowDialog(owner);
    }

    void DoActivate()
    {
        var result = _service.Activate(_key.Text);
        MessageBox.Show(this, result.Message, "VelriFen Configurator");
        // A refusal keeps the dialog open for another try.
        if (result.Ok) DialogResult = DialogResult.OK;
    }
}
