using VelriFen.Setup.Core;

namespace VelriFen.Setup;

/// <summary>
/// The four-screen setup: find OBS Studio, choose the clip folder, set up, then the other-recorder
/// diagnostic. Each showing starts again at screen 1.
/// </summary>
sealed class WizardForm : Form
{
    readonly SetupService _service;
    readonly Label _title = Ui.Label("", Ui.TitleFont, Ui.Text);
    readonly Label _body = Ui.Label("", Ui.BodyFont, Ui.Text);
    readonly TextBox _folder = new();
    readonly FoundCard _found = new();
    readonly GlassButton _next = Ui.Button("Next", primary: true);
    // Asks again every 2 seconds while OBS Studio is not installed yet.
    readonly System.Windows.Forms.Timer _watcher = new() { Interval = 2000 };
    /// <summary>
    /// Screens run from 1 to 4. Any number past 3 shows the diagnostic screen.
    /// </summary>
    int _screen;
    bool _setUp;

    public WizardForm(SetupService service, Form? owner)
    {
        _service = service;
        Text = "Set up clips";
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
        Owner = owner;
        ClientSize = new Size(520, 360); BackColor = Ui.Canvas; ForeColor = Ui.Text; Font = Ui.BodyFont;
        try { Icon = Ui.WindowIcon(); } catch { }
        _title.Location = new Point(24, 20);
        // A fixed box, so every screen's text wraps in the same place.
        _body.AutoSize = false; _body.SetBounds(24, 70, 470, 90);
        _folder.Location = new Point(24, 170); _folder.Width = 470; _folder.BackColor = Ui.Panel; _folder.ForeColor = Ui.Text; _folder.BorderStyle = BorderStyle.FixedSingle;
        _found.Location = new Point(24, 170);
        _next.Location = new Point(336, 292);
        _next.Click += (_, _) => Next();
        _watcher.Tick += (_, _) => LookForRecorder();
        Controls.AddRange(new Control[] { _title, _body, _folder, _found, _next });
        AcceptButton = _next;
    }

    /// <summary>When true, a user close only hides the wizard, as the status form does.</summary>
    public bool HideOnUserClose { get; set; } = true;

    protected override void OnVisibleChanged(EventArgs e)
    {
        // Hiding stops the watcher so a hidden wizard does not keep polling.
        if (Visible) ShowScreen(1); else _watcher.Stop();
        base.OnVisibleChanged(e);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only user closes become hides. Closes for any other reason, such as Application.Exit, go
        // through.
        if (HideOnUserClose && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }

    void ShowScreen(int screen)
    {
        _screen = screen;
        // Stops a watcher left over from an earlier screen before the new one decides whether it
        // needs it.
        _watcher.Stop();
        _found.Visible = false;
        _folder.Visible = screen == 2;
        _next.Enabled = true;
        _next.Text = screen == 4 ? "Finish" : "Next";
        switch (screen)
        {
            case 1:
                _title.Text = "Find OBS Studio";
                _body.Text = "Looking for OBS Studio. Install it and this screen finds it.";
                // Fills the folder from the current OBS Studio path, or from the user's Videos
                // folder plus "Clips" when there is none.
                _folder.Text = _service.ReadMatch().RecorderPath
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Clips");
                // Next stays off until the recorder is found. The immediate check avoids a
                // 2-second wait when OBS Studio is already there, and the watcher starts only if
                // it was not found.
                _next.Enabled = false;
                LookForRecorder();
                if (!_next.Enabled) _watcher.Start();
                break;
            case 2:
                _title.Text = "Clip folder";
                _body.Text = "OBS Studio saves clips here, and Testicle watches the same folder.";
                break;
            case 3:
                // Setup runs on entering screen 3, so going back to screen 2 and forward again
                // runs it once more.
                var result = _service.SetUp(_folder.Text.Trim());
                _setUp = result.Ok;
                _title.Text = "Set up";
                _body.Text = result.Message;
                break;
            default:
                var report = _service.Diagnose();
                _title.Text = "Other recorders";
                // A blank report still shows a sentence, so the screen is never empty.
                _body.Text = string.IsNullOrWhiteSpace(report.Text) ? "No other recorder was found." : report.Text;
                break;
        }
    }

    void LookForRecorder()
    {
        string? exe = _service.FindRecorder();
        // Not found leaves the watcher ticking and Next disabled.
        if (exe is null) return;
        _watcher.Stop();
        _body.Text = "OBS Studio is installed.";
        _found.Pop(Path.GetFileName(exe));
        _next.Enabled = true;
    }

    void Next()
    {
        // A blank folder keeps the wizard on screen 2 with a prompt.
        if (_screen == 2 && string.IsNullOrWhiteSpace(_folder.Text)) _body.Text = "Choose a folder for clips.";
        // A failed setup goes back to the folder, where the user can change it and try again.
        else if (_screen == 3 && !_setUp) ShowScreen(2);
        else if (_screen == 4) Close();
        else ShowScreen(_screen + 1);
    }
}
