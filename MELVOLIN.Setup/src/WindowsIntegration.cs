using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace MELVOLIN.Setup
{
    /// <summary>
    /// Per-user registration: Chrome's native-messaging host key, the shortcuts and the uninstall
    /// entry. Everything lives under HKCU and the user's own folders, so no administrator access is
    /// needed.
    /// </summary>
    public sealed class WindowsIntegration : IWindowsIntegration
    {
        const string HostKey = @"Software\Google\Chrome\NativeMessagingHosts\" + InstallEngine.HostName;
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SecureDownloadAgent";
        const string ShortcutName = InstallEngine.ProductName + ".lnk";

        public void Apply(string root, InstalledRelease release, bool desktopShortcut)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(HostKey)) key.SetValue("", Path.Combine(root, InstallEngine.HostName + ".json"));
            var app = Path.Combine(release.AppDirectory, "MELVOLIN.exe");
            CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ShortcutName), app);
            var desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName);
            if (desktopShortcut) CreateShortcut(desktop, app);
            else if (File.Exists(desktop)) File.Delete(desktop);
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", InstallEngine.ProductName);
                key.SetValue("DisplayVersion", release.Version);
                key.SetValue("Publisher", "MELVOLIN");
                key.SetValue("DisplayIcon", app);
                key.SetValue("InstallLocation", root);
                key.SetValue("UninstallString", Quote(Path.Combine(release.AppDirectory, "MELVOLIN.Maintenance.exe")) + " " + SetupProgram.UninstallArgument);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        public void Remove(string root)
        {
            Registry.CurrentUser.DeleteSubKeyTree(HostKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            foreach (var folder in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory })
            {
                var shortcut = Path.Combine(Environment.GetFolderPath(folder), ShortcutName);
                if (File.Exists(shortcut)) File.Delete(shortcut);
            }
        }

        public static void OpenChrome() { Process.Start(new ProcessStartInfo("chrome.exe", "chrome://extensions") { UseShellExecute = true }); }

        public static string Quote(string path) { return "\"" + path + "\""; }

        /// <summary>
        /// Shell links are written through the Windows Script Host's COM object.
        /// </summary>
        static void CreateShortcut(string path, string target)
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            var link = shell.CreateShortcut(path);
            link.TargetPath = target;
            link.WorkingDirectory = Path.GetDirectoryName(target);
            link.IconLocation = target + ",0";
            link.Save();
        }
    }
}
