using VelriFen.Setup.Core;

namespace VelriFen.Setup;

/// <summary>The start: one service over the Windows probes, the forms, and the tray icon that reaches them.</summary>
static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment, because dialogs and COM-based controls fail
    /// on other threads.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        // This must run before any window is created, or it throws.
        Application.SetCompatibleTextRenderingDefault(false);
        var roots = new SetupRoots(Env("ProgramFiles"), Env("ProgramFiles(x86)"), Env("LOCALAPPDATA"), Env("APPDATA"));
        var recorder = new WindowsProcessGate();
        var service = new SetupService(roots, recorder, new WindowsGameGate(), new WindowsGpuProbe(roots), new WindowsConflictProbe(roots), WindowsFileHolders.Instance);
        var status = new StatusForm(service);
        var wizard = new WizardForm(service, null);

        var menu = new ContextMenuStrip();
        menu.Items.Add("Folder match", null, (_, _) => { status.RefreshStatus(); status.Show(); status.Activate(); });
        menu.Items.Add("Set up clips", null, (_, _) => { wizard.Show(); wizard.Activate(); });
        menu.Items.Add("Restore a backup…", null, (_, _) => { using var restore = new RestoreForm(service); restore.ShowDialog(); });
        menu.Items.Add("Exit", null, (_, _) => { status.AllowClose(); Application.Exit(); });
        using var tray = new NotifyIcon { Text = "VelriFen Configurator", ContextMenuStrip = menu };
        try { tray.Icon = Ui.WindowIcon(); } catch { tray.Icon = SystemIcons.Application; }
        tray.Visible = true;

        // Only a full match opens the ready form. Any other level opens the wizard.
        if (service.ReadMatch().Level == MatchLevel.Ok)
        {
            var ready = new ReadyForm();
            var report = service.Diagnose();
            // A restart is offered only when another recorder was found and OBS Studio is running.
            ready.SetNotice(report.Text, report.Found && recorder.IsRecorderRunning());
            // Each request gets a new wizard owned by the ready form. Because it does not hide on
            // close, closing it ends that instance.
            ready.ChangeSettings += (_, _) => new WizardForm(service, ready) { HideOnUserClose = false }.Show();
            ready.RestartRequested += (_, _) => ready.SetNotice(service.RestartRecorder().Message, offerRestart: false);
            ready.Show();
        }
        else
        {
            wizard.Show();
        }

        // No main form is given, so closing a form does not end the program. The tray's Exit item
        // ends it.
        Application.Run();
    }

    /// <summary>A folder from the environment; Windows sets these, stubs/start sets them elsewhere.</summary>
    static string Env(string name) => Environment.GetEnvironmentVariable(name) ?? "";
}
