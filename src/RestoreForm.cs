/*
 * A dialog that lists the service's backups and restores the one the user picks. _items and the
 * list rows are filled together in the same order, so a row's index is also its index in _items.
 * DoRestore sends the chosen backup's Id and both checkbox states to SetupService.Restore and
 * shows the returned message. Only a successful result sets DialogResult, which closes the form
 * when it was shown as a dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using VelriFen.Setup.Core;

namespace VelriFen.Setup;

sealed class RestoreForm : Form
{
    readonly SetupService _service;
    readonly ListBox _list = new();
    readonly CheckBox _confirm = new();
    readonly CheckBox _watch = new();
    /// <summary>
    /// Holds the backups in row order, so SelectedIndex maps straight into this list.
    /// </summary>
    readonly List<BackupSummary> _items = new();
    public RestoreForm(SetupService service)
    {
        _service = service;
        Text = "Restore a backup"; StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        ClientSize = new Size(520, 420); BackColor = Ui.Canvas; ForeColor = Ui.Text; Font = Ui.BodyFont;
        try { Icon = Ui.WindowIcon(); } catch { }
        var title = Ui.Label("Restore a backup", Ui.TitleFont, Ui.Text); title.Location = new Point(24, 16);
        var subtitle = Ui.Label("Quit OBS Studio first. This replaces recorder settings with the copy made before setup.", Ui.SmallFont, Ui.Muted);
        subtitle.Location = new Point(24, 58); subtitle.MaximumSize = new Size(470, 0);
        _list.Location = new Point(24, 100); _list.Size = new Size(470, 180); _list.BackColor = Ui.Panel; _list.ForeColor = Ui.Text; _list.BorderStyle = BorderStyle.FixedSingle;
        _confirm.Text = "I quit the recorder and want these files replaced"; _confirm.ForeColor = Ui.Text; _confirm.BackColor = Ui.Canvas; _confirm.AutoSize = true; _confirm.Location = new Point(24, 296);
        // Starts checked, so the watch folder is restored unless the user opts out.
        _watch.Text = "Also restore Testicle's watch folder"; _watch.ForeColor = Ui.Text; _watch.BackColor = Ui.Canvas; _watch.AutoSize = true; _watch.Checked = true; _watch.Location = new Point(24, 322);
        var restore = Ui.Button("Restore", primary: true); restore.Location = new Point(24, 360); restore.Click += (_, _) => DoRestore();
        Controls.AddRange(new Control[] { title, subtitle, _list, _confirm, _watch, restore });
        Reload();
    }
    void Reload()
    {
        _items.Clear();
        _items.AddRange(_service.ListBackups());
        _list.Items.Clear();
        // Each row shows only the creation time and reason, so the Id is found through _items.
        foreach (var item in _items) _list.Items.Add(item.CreatedUtc + "  ·  " + item.Reason);
    }
    void DoRestore()
    {
        // Covers both no selection (-1) and an index past the loaded backups.
        if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _items.Count)
        {
            MessageBox.Show(this, "Choose a backup first.", "VelriFen Configurator");
            return;
        }
        // The confirm box is passed to the service and not checked here, so the service decides
        // whether an unconfirmed restore goes ahead.
        var result = _service.Restore(_items[_list.SelectedIndex].Id, _confirm.Checked, _watch.Checked);
        MessageBox.Show(this, result.Message, "VelriFen Configurator");
        // On failure the dialog stays open, so the user can change the choices and try again.
        if (result.Ok) DialogResult = DialogResult.OK;
    }
}
