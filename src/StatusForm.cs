/*
 * A status window that shows how the recorder's output path, the Testicle watch folder and the
 * replay setting line up, colored by the service's match level. Re-sync first requires an
 * activated license, offers activation through ActivationForm.Ensure, and checks again before
 * calling ResyncWatchFolder. Each click on Set up clips opens a new modeless WizardForm. When the
 * user closes the window it is hidden instead, until AllowClose has been called.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using VelriFen.Setup.Core;

namespace VelriFen.Setup;

sealed class StatusForm : Form
{
    readonly SetupService _service;
    readonly Label _body;
    /// <summary>
    /// Set only by AllowClose, and never reset.
    /// </summary>
    bool _allowClose;
    public StatusForm(SetupService service)
    {
        _service = service;
        Text = "VelriFen Configurator";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(560, 460);
        BackColor = Ui.Canvas; ForeColor = Ui.Text; Font = Ui.BodyFont;
        try { Icon = Ui.WindowIcon(); } catch { }

        var title = Ui.Label("Folder match", Ui.TitleFont, Ui.Text);
        title.Location = new Point(24, 20);
        _body = Ui.Label("", Ui.BodyFont, Ui.Text);
        _body.Location = new Point(24, 70);
        _body.MaximumSize = new Size(510, 0);

        var sync = Ui.Button("Re-sync folders", primary: true);
        sync.Location = new Point(24, 360);
        sync.Click += (_, _) =>
        {
            if (!_service.License().Activated)
            {
                ActivationForm.Ensure(_service, this);
                // Ensure may finish without activating, so the license is checked again and the
                // re-sync is skipped, with the status refreshed.
                if (!_service.License().Activated) { RefreshStatus(); return; }
            }
            var result = _service.ResyncWatchFolder();
            MessageBox.Show(this, result.Message, "VelriFen Configurator");
            RefreshStatus();
        };

        var wizardBtn = Ui.Button("Set up clips", primary: false);
        wizardBtn.Location = new Point(240, 360);
        wizardBtn.Click += (_, _) =>
        {
            // A new wizard is made on every click, so several can be open at once.
            var wizard = new WizardForm(_service, null);
            wizard.HideOnUserClose = false;
            wizard.Show();
        };

        Controls.Add(title); Controls.Add(_body); Controls.Add(sync); Controls.Add(wizardBtn);
        RefreshStatus();
    }

    /// <summary>
    /// A call to Close() also reports UserClosing, so the owner has to call this first to really
    /// close the window.
    /// </summary>
    public void AllowClose() { _allowClose = true; }

    public void RefreshStatus()
    {
        var m = _service.ReadMatch();
        // Ok shows in accent color, Notify in amber, and any other level in red.
        _body.ForeColor = m.Level switch { MatchLevel.Ok => Ui.Accent, MatchLevel.Notify => Ui.Amber, _ => Ui.Red };
        // A null recorder path or an empty watch path shows as a dash.
        _body.Text = m.Summary + Environment.NewLine + Environment.NewLine
            + "Recorder: " + (m.RecorderPath ?? "—") + Environment.NewLine
            + "Testicle watch: " + (string.IsNullOrEmpty(m.WatchPath) ? "—" : m.WatchPath) + Environment.NewLine
            + "Replay: " + (m.ReplayOn ? "on" : "off") + Environment.NewLine + Environment.NewLine
            + "Settings for this app live in %AppData%\\VelriFenConfig.";
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only user closes are stopped, and the hidden form keeps its state for the next Show.
        // Closes for other reasons go through.
        if (!_allowClose && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        // This runs even when the close is cancelled, so FormClosing handlers still see the event.
        base.OnFormClosing(e);
    }
}
