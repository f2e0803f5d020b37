/*
 * Drives real forms on a shown window and runs the message loop by hand. Pump spins DoEvents in 10
 * ms steps until a deadline, so timers and animations advance without a blocking loop. Field reads
 * private instance fields by reflection to check where an animation ended. The wizard test walks
 * each page by clicking the one button and reading the first label as the title.
 */
using System.Windows.Forms;
using System.Reflection;

namespace VelriFen.Setup.Tests;

public class FormTests
{
    [Fact]
    public void ReadyFormGrowsForTheNoticeAndTheRestartAndShrinksWhenBlank()
    {
        using var ready = new ReadyForm();
        ready.SetNotice("Game Bar is on.", offerRestart: false);
        // A blank form is 168 high, the notice adds 68, and the restart offer adds 56 more.
        Assert.Equal(236, ready.ClientSize.Height);
        ready.SetNotice("Game Bar is on.", offerRestart: true);
        Assert.Equal(292, ready.ClientSize.Height);
        // A whitespace-only notice counts as blank, so the form shrinks and the text box is
        // hidden.
        ready.SetNotice(" ", offerRestart: true);
        Assert.Equal(168, ready.ClientSize.Height);
        Assert.False(ready.Controls.OfType<TextBox>().Single().Visible);
    }

    [Fact]
    public void FoundCardPopsVisibleAndSettles()
    {
        using var form = new Form();
        var card = new FoundCard();
        form.Controls.Add(card);
        // The card sits on a shown form so that Pump can run its pop animation.
        form.Show();
        card.Pop("obs64.exe");
        Assert.True(card.Visible);
        Assert.Equal("Found OBS, obs64.exe", card.AccessibleName);
        // Waits the animation time for 260 plus 300 ms of slack before checking that scale and
        // alpha have settled at 1.
        Pump(Ui.AnimationDuration(260) + 300);
        Assert.Equal(1f, Field(card, "_scale"));
        Assert.Equal(1f, Field(card, "_alpha"));
    }

    [Fact]
    public void WizardWaitsForTheRecorderThenSetsUpWithAChosenFolder()
    {
        using var pc = new TempPc();
        using var wizard = new WizardForm(pc.Service(), null) { HideOnUserClose = false };
        var next = wizard.Controls.OfType<GlassButton>().Single();
        var title = wizard.Controls.OfType<Label>().First();
        var card = wizard.Controls.OfType<FoundCard>().Single();
        wizard.Show();
        Assert.Equal("Find OBS Studio", title.Text);
        Assert.False(next.Enabled);

        // An empty file at the recorder's install path is enough for detection. The 2500 ms pump
        // gives the wizard time to see it.
        pc.Write(pc.P("Program Files", "obs-studio", "bin", "64bit", "obs64.exe"), "");
        Pump(2500);
        Assert.True(card.Visible);
        Assert.True(next.Enabled);

        next.PerformClick();
        var folder = wizard.Controls.OfType<TextBox>().Single();
        // A whitespace folder keeps the wizard on the folder page and shows the error label.
        folder.Text = " ";
        next.PerformClick();
        Assert.Equal("Clip folder", title.Text);
        Assert.Contains(wizard.Controls.OfType<Label>(), l => l.Text == "Choose a folder for clips.");

        folder.Text = pc.P("Clips");
        next.PerformClick();
        Assert.Equal("Set up", title.Text);
        // By the time the Set up title shows, the watch file already holds the chosen folder.
        Assert.Equal(pc.P("Clips"), IniFile.Load(pc.Watch).Get("Watch", "Folder"));
        next.PerformClick();
        Assert.Equal("Other recorders", title.Text);
    }

    static void Pump(int ms)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < until)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// The null-forgiving operators mean a misspelt or missing field throws here rather than
    /// returning null.
    /// </summary>
    static object Field(object target, string name) =>
        target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;
}
