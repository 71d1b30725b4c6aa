using System;
using System.Linq;
using System.Windows.Forms;
using VR180UtilityWin;
using Xunit;

/// <summary>Needs a display: the README runs the tests under Xvfb.</summary>
public class WindowTests
{
    /// <summary>Runs action, and while its message loop is idle hands each open form to onIdle once.</summary>
    private static void WhileIdle(Action action, Action<Form> onIdle)
    {
        EventHandler idle = (s, e) =>
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                onIdle(form);
        };
        Application.Idle += idle;
        try { action(); }
        finally { Application.Idle -= idle; }
    }

    [Fact]
    public void Start_opens_the_main_window()
    {
        Form? opened = null;
        var main = typeof(MainForm).Assembly.EntryPoint!;
        WhileIdle(() => main.Invoke(null, null), form => { opened = form; form.Close(); });
        Assert.IsType<MainForm>(opened);
    }

    [Fact]
    public void Help_button_opens_the_help_window()
    {
        using var main = new MainForm();
        main.Show();
        var help = main.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "Help");
        Form? opened = null;
        WhileIdle(help.PerformClick, form => { if (form is HelpForm) { opened = form; form.Close(); } });
        main.Close();
        Assert.Equal("Help", opened?.Text);
    }
}
