/*
 * A fixed-size dialog that tells the user the recorder is already set up and offers to change
 * settings or close. It does no work itself: the two buttons and the optional restart button raise
 * ChangeSettings or RestartRequested for the owner to handle. SetNotice adds a read-only, copyable
 * notice below the buttons, creating the notice box and restart button on first use and reusing
 * them later, and resizes the window for each state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VelriFen.Setup;

sealed class ReadyForm : Form
{
    TextBox? _notice; GlassButton? _restart;

    public ReadyForm()
    {
        Text = "VelriFen Configurator";
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(420, 168); BackColor = Ui.Canvas; ForeColor = Ui.Text; Font = Ui.BodyFont; ShowInTaskbar = true;
        // If the icon cannot be loaded, the form keeps its default icon.
        try { Icon = Ui.WindowIcon(); } catch { }
        var body = Ui.Label("OBS is already set up for clipping.", Ui.BodyFont, Ui.Text); body.Location = new Point(24, 28); body.MaximumSize = new Size(372, 0);

        var changeBtn = Ui.Button("Change settings", primary: true);
        changeBtn.Location = new Point(24, 96); changeBtn.Width = 180;
        changeBtn.Click += (_, _) => ChangeSettings?.Invoke(this, EventArgs.Empty);

        var closeBtn = Ui.Button("Close", primary: false);
        closeBtn.Location = new Point(220, 96);
        closeBtn.Click += (_, _) => Close();

        Controls.Add(body); Controls.Add(changeBtn); Controls.Add(closeBtn);
        // Esc triggers Close and Enter triggers Change settings.
        CancelButton = closeBtn; AcceptButton = changeBtn;
    }

    public event EventHandler? ChangeSettings;
    public event EventHandler? RestartRequested;

    string? _shownNotice;

    public void SetNotice(string text, bool offerRestart)
    {
        var has = !string.IsNullOrWhiteSpace(text);
        var shown = has ? text : null;
        // Nothing changes when the same text (ordinal compare) is already shown and the restart
        // button's visibility already equals has && offerRestart. Before the controls exist, only
        // the text is compared, so a first blank call returns here.
        if (string.Equals(_shownNotice, shown, StringComparison.Ordinal)
            && (_restart is null || _restart.Visible == (has && offerRestart)))
            return;
        _shownNotice = shown;

        // Blank or whitespace text hides both controls without disposing them and restores the
        // original 168-pixel height.
        if (!has)
        {
            if (_notice is not null) _notice.Visible = false;
            if (_restart is not null) _restart.Visible = false;
            ClientSize = new Size(420, 168);
            return;
        }

        // The notice box and restart button are created together, so _restart is non-null after
        // this block, which the ! on _restart relies on.
        if (_notice is null)
        {
            // Selectable and copyable.
            _notice = new TextBox
            {
                ReadOnly = true, Multiline = true, WordWrap = true, ScrollBars = ScrollBars.Vertical,
                HideSelection = false, ShortcutsEnabled = true, BackColor = Ui.Panel, ForeColor = Ui.Text, Font = Ui.SmallFont,
                BorderStyle = BorderStyle.FixedSingle,
            };
            var copy = new ContextMenuStrip();
            copy.Items.Add("Copy", null, (_, _) => CopyNotice());
            _notice.ContextMenuStrip = copy;

            _restart = Ui.Button("Restart OBS", primary: true);
            _restart.Width = 160;
            _restart.Click += (_, _) => RestartRequested?.Invoke(this, EventArgs.Empty);

            Controls.Add(_notice); Controls.Add(_restart);
        }
        _notice.Text = text;
        _notice.Visible = true;
        // The notice spans y 148 to 220 and the restart button spans 228 to 272. A height of 292
        // leaves 20 pixels under the button, and 236 leaves 16 under the notice when there is no
        // restart.
        _notice.SetBounds(24, 148, 372, 72);
        _restart!.Visible = offerRestart;
        _restart.Text = "Restart OBS";
        _restart.SetBounds(24, 228, 160, 44);
        ClientSize = new Size(420, offerRestart ? 292 : 236);
    }

    void CopyNotice()
    {
        // If the clipboard cannot be written, the copy does nothing.
        try { Clipboard.SetText(_notice!.Text); } catch (System.Runtime.InteropServices.ExternalException) { }
    }
}
