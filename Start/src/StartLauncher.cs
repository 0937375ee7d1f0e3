/*
 * Starts App\CalbeRel.exe from the folder containing this executable and exits with a status code.
 * A single --self-test argument only checks that the target exists. Otherwise, a missing target or
 * a failed start shows a bilingual error box, and the command-line arguments are not passed on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal static class StartLauncher
{
    [STAThread]
    private static int Main(string[] args)
    {
        // The trailing separator is trimmed so the working directory set below has no trailing
        // slash.
        string appRoot = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar
        );
        string target = Path.Combine(Path.Combine(appRoot, "App"), "CalbeRel.exe");

        if (args.Length == 1 && string.Equals(args[0], "--self-test", StringComparison.OrdinalIgnoreCase))
        {
            // Returns 0 if the target exists and 1 if not, without starting anything.
            return File.Exists(target) ? 0 : 1;
        }

        if (!File.Exists(target))
        {
            ShowError(
                "App\\CalbeRel.exe was not found next to Start.exe.\r\n" +
                "Build it with builder_main.cmd, step [01] BUILD APP.\r\n\r\n" +
                "Рядом со Start.exe нет App\\CalbeRel.exe.\r\n" +
                "Соберите программу: builder_main.cmd, шаг [01] BUILD APP."
            );
            // Code 2 separates a missing target from a start failure, which returns 1.
            return 2;
        }

        try
        {
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = target;
            info.WorkingDirectory = appRoot;
            info.UseShellExecute = true;
            // The process handle is disposed at once, so the launcher returns 0 without waiting
            // for the app to exit.
            using (Process.Start(info))
            {
            }
            return 0;
        }
        catch (Exception ex)
        {
            ShowError(
                "Could not start Briterel Cars Counter.\r\n\r\n" +
                "Не удалось запустить Briterel Cars Counter.\r\n\r\n" +
                ex.Message
            );
            return 1;
        }
    }

    private static void ShowError(string message)
    {
        MessageBox.Show(
            message,
            "Briterel Cars Counter",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error
        );
    }
}
