using PcLink.Desktop.Ui;

namespace PcLink.Desktop;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        StartOptions options;
        try { options = StartOptions.Parse(args); }
        catch (ArgumentException ex)
        {
            MessageBox.Show(ex.Message, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 2;
        }

        // Started elevated by Firewall.RequestAsync; the exit code is its answer.
        if (options.SetupFirewall) return Firewall.ApplyRule();

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (options.AboutShotPath is not null)
        {
            Theme.Use(options.Theme == "dark");
            AboutDialog.SaveSample(options.AboutShotPath);
            return 0;
        }
        Application.Run(new MainForm(options));
        return 0;
    }
}
