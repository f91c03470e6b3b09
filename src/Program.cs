/*
 * Entry point with three modes. "--apply-update" hands the arguments to LauncherUpdate.Apply and
 * returns its exit code. "--preview <png>" renders the launcher and settings forms to image files.
 * Otherwise the launcher runs as a single instance guarded by a session-local mutex. The file also
 * declares the transport interface used for reading and downloading remote files.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace BRITENEX
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Checked before the mutex, so an update can be applied while another launcher
            // instance holds it.
            if (args.Length > 0 && args[0] == "--apply-update") return LauncherUpdate.Apply(args);
            if (args.Length == 2 && args[0] == "--preview")
            {
                using (var form = new LauncherForm(new Settings { Nickname = "Player" }, true))
                {
                    Render(form, args[1]);
                    // The settings preview is saved beside the first image as
                    // "settings-preview.png".
                    using (var settings = new SettingsForm(new Settings(), @"C:\BRITENEX\industrial")) Render(settings, Path.Combine(Path.GetDirectoryName(args[1]), "settings-preview.png"));
                }
                return 0;
            }
            bool first;
            // first is false when another process in this session already owns the mutex; that
            // instance is left alone and this one exits with 0.
            using (new Mutex(true, @"Local\BRITENEX-Launcher-v1", out first))
            {
                if (!first) { MessageBox.Show("BRITENEX Launcher уже запущен.", "BRITENEX"); return 0; }
                // Any exception escaping the form is shown once and turned into exit code 1.
                try { Application.Run(new LauncherForm(Settings.Load(), false)); }
                catch (Exception exception)
                {
                    MessageBox.Show(exception.Message, "BRITENEX Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
            }
            return 0;
        }
        static void Render(Form form, string path)
        {
            // DoEvents lets the shown form paint before DrawToBitmap captures it.
            form.Show(); Application.DoEvents();
            using (var bitmap = new Bitmap(form.Width, form.Height)) { form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size)); bitmap.Save(path); }
            form.Hide();
        }
    }

    public interface ITransport
    {
        System.Threading.Tasks.Task<byte[]> Read(string relative, int limit, CancellationToken token);
        System.Threading.Tasks.Task Download(string relative, string target, long size, Action<int> progress, CancellationToken token);
    }
}
