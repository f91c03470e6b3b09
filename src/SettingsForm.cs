/*
 * Modal settings dialog for the memory limit, the client install root and the minimize-on-launch
 * flag. Edits stay in the controls until SaveSettings succeeds; only then is the shared Settings
 * object updated and DialogResult set to OK. The caller reads Repair to tell a repair request from
 * a plain save. Moving the root with installed clients can copy them through ClientFolders.Copy on
 * a background task. During that copy the dialog is disabled and cannot close.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BRITENEX
{
    public class SettingsForm : Form
    {
        Settings settings;
        TrackBar memory;
        TextBox folder;
        CheckBox minimize;
        /// <summary>
        /// Set only while ClientFolders.Copy runs; the FormClosing handler refuses to close while
        /// it is true.
        /// </summary>
        bool copying;
        /// <summary>
        /// True only when the dialog closed through the repair button after a successful save.
        /// </summary>
        public bool Repair;

        public SettingsForm(Settings value, string clientRoot)
        {
            settings = value;
            Text = "Настройки · BRITENEX";
            ClientSize = new System.Drawing.Size(542, 480);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = LauncherForm.BackgroundColor;
            ForeColor = LauncherForm.TextColor;
            Font = new System.Drawing.Font("Segoe UI", 10f);
            AutoScaleMode = AutoScaleMode.Dpi;

            LauncherForm.LabelAt(this, "Настройки лаунчера", 24, 20, 490, 35, 19f, ForeColor);
            var status = new MemoryStatus();
            int maxMemory = 8192;
            // Total bytes become MB, 2048 is reserved, and the rest is rounded down to 256 MB and
            // clamped to 512..8192. For example, 4096 MB gives 2048, while 2048 MB gives 0 and is
            // raised to 512. If the call fails, 8192 is used.
            if (GlobalMemoryStatusEx(status)) maxMemory = Math.Max(512, Math.Min(8192, ((int)(status.Total / 1048576UL) - 2048) / 256 * 256));
            var amount = LauncherForm.LabelAt(this, "", 24, 76, 490, 25, 11f, ForeColor);
            // The slider counts in 256 MB steps, so Minimum 2 is 512 MB. A stored 3000 MB becomes
            // 11 steps, which is 2816 MB.
            memory = new TrackBar
            {
                Location = new System.Drawing.Point(18, 106), Size = new System.Drawing.Size(500, 45),
                Minimum = 2, Maximum = Math.Max(2, maxMemory / 256), TickFrequency = 2,
                SmallChange = 1, LargeChange = 2,
                Value = Math.Max(2, Math.Min(maxMemory / 256, settings.MemoryMB / 256))
            };
            Controls.Add(memory);
            Action refresh = () => { amount.Text = "Максимальная память Minecraft: " + (memory.Value * 256) + " МБ"; };
            refresh();
            memory.ValueChanged += delegate { refresh(); };
            LauncherForm.LabelAt(this, "Beta: от 1024 МБ · Industrial: от 2048 МБ.\nЛаунчер оставляет около 2 ГБ для Windows, когда это возможно.", 24, 153, 495, 44, 9f, LauncherForm.MutedColor);

            LauncherForm.LabelAt(this, "Папка клиентов", 24, 214, 490, 24, 10f, ForeColor);
            folder = LauncherForm.TextBoxAt(this, settings.InstallRoot, 24, 243, 386);
            folder.Font = new System.Drawing.Font("Segoe UI", 9f);
            // The path can only change through the folder dialog below.
            folder.ReadOnly = true;
            var browse = LauncherForm.ButtonAt(this, "Выбрать", 421, 240, 96, 30, false);
            browse.Click += delegate
            {
                using (var dialog = new FolderBrowserDialog { Description = "Папка для клиентов BRITENEX", SelectedPath = folder.Text })
                    if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath;
            };
            LauncherForm.LabelAt(this, "Клиенты можно скопировать в новую папку без повторной загрузки.", 24, 278, 495, 24, 9f, LauncherForm.MutedColor);

            minimize = new CheckBox { Text = "Сворачивать лаунчер после запуска игры", Checked = settings.MinimizeOnLaunch, Location = new System.Drawing.Point(24, 315), Size = new System.Drawing.Size(495, 26) };
            Controls.Add(minimize);

            var repair = LauncherForm.ButtonAt(this, "Проверить файлы", 24, 365, 157, 36, false);
            var open = LauncherForm.ButtonAt(this, "Папка игры", 191, 365, 157, 36, false);
            var logs = LauncherForm.ButtonAt(this, "Журналы", 358, 365, 159, 36, false);
            repair.Click += async delegate
            {
                if (await SaveSettings()) { Repair = true; DialogResult = DialogResult.OK; }
            };
            // Uses the folder shown in the text box, which may be an unsaved new root, joined with
            // the last part of clientRoot.
            open.Click += delegate { OpenFolder(Path.Combine(folder.Text, Path.GetFileName(clientRoot))); };
            logs.Click += delegate { OpenFolder(Settings.Folder); };
            var save = LauncherForm.ButtonAt(this, "Сохранить", 358, 425, 159, 36, true);
            var cancel = LauncherForm.ButtonAt(this, "Отмена", 191, 425, 157, 36, false);
            save.Click += async delegate { if (await SaveSettings()) DialogResult = DialogResult.OK; };
            cancel.DialogResult = DialogResult.Cancel;
            CancelButton = cancel;
            AcceptButton = save;
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (copying) e.Cancel = true; };
        }

        async Task<bool> SaveSettings()
        {
            try
            {
                // GetFullPath throws on an invalid path; the catch below shows the message and
                // keeps the dialog open.
                string root = Path.GetFullPath(folder.Text);
                Updater.CheckNoLinks(root);
                string current = settings.InstallRoot.TrimEnd('\\');
                // Copying is offered only when the root really changes (ignoring case and a
                // trailing backslash) and the current root holds a beta or industrial folder.
                bool installed = !string.Equals(root.TrimEnd('\\'), current, StringComparison.OrdinalIgnoreCase) &&
                    new[] { "beta", "industrial" }.Any(id => Directory.Exists(Path.Combine(settings.InstallRoot, id)));
                if (installed)
                {
                    var choice = MessageBox.Show(this, "Скопировать установленные клиенты в новую папку?\n\nМиры, скриншоты и настройки тоже скопируются. Старая папка останется на месте.\n\n«Нет» — начать новую установку в выбранной папке.", "Смена папки клиентов", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    // Cancel leaves everything unchanged; No switches the root without copying.
                    if (choice == DialogResult.Cancel) return false;
                    if (choice == DialogResult.Yes)
                    {
                        copying = true;
                        ControlBox = false;
                        foreach (Control item in Controls) item.Enabled = false;
                        Text = "Копируем клиентов…";
                        // The copy runs on the thread pool, and the await resumes on the UI
                        // thread. A copy failure reaches the catch, so the settings keep the old
                        // root.
                        try { await Task.Run(delegate { ClientFolders.Copy(settings.InstallRoot, root); }); }
                        finally { copying = false; ControlBox = true; foreach (Control item in Controls) item.Enabled = true; Text = "Настройки · BRITENEX"; }
                    }
                }
                // Settings are assigned only after every check and any copy succeeded, so a
                // failure never leaves them half updated.
                settings.InstallRoot = root;
                settings.MemoryMB = memory.Value * 256;
                settings.MinimizeOnLaunch = minimize.Checked;
                return true;
            }
            catch (Exception exception) { MessageBox.Show(this, exception.Message, "Папка недоступна"); return false; }
        }

        void OpenFolder(string path)
        {
            try
            {
                // The path is quoted with Game.Quote before being passed to explorer.exe as its
                // argument.
                if (Directory.Exists(path)) Process.Start(new ProcessStartInfo("explorer.exe", Game.Quote(path)) { UseShellExecute = true });
                else MessageBox.Show(this, "Папка появится после первой установки.", "BRITENEX");
            }
            catch (Exception exception) { MessageBox.Show(this, exception.Message, "BRITENEX"); }
        }

        /// <summary>
        /// Sequential layout mirrors the Win32 MEMORYSTATUSEX structure, whose length field must
        /// hold the structure size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class MemoryStatus
        {
            public uint Length = (uint)Marshal.SizeOf(typeof(MemoryStatus));
            public uint Load;
            public ulong Total, Available, PageTotal, PageAvailable, VirtualTotal, VirtualAvailable, Extended;
        }

        [DllImport("kernel32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatus buffer);
    }
}
