using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

static class Launcher {
    const string Title = "Configurar RustDesk para Mimetra";
    const string Version = "1.5.3";
    static readonly string[] NetworkOptions = {
        "custom-rendezvous-server", "relay-server", "key", "api-server"
    };

    [STAThread]
    static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        const string Message =
            "Este equipo se conectará a " + Profile.Host + ".\n\n" +
            "Si RustDesk ya está instalado, se actualizará su configuración de red. " +
            "Si hace falta instalarlo, se descargará el paquete oficial.\n\n" +
            "Una sesión remota en curso puede interrumpirse. ¿Continuar?";
        if (MessageBox.Show(Message, Title,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

        using (var window = new Form {
            Text = Title, Width = 470, Height = 138,
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            ControlBox = false, ShowInTaskbar = true
        })
        using (var status = new Label {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter
        })
        using (var worker = new BackgroundWorker { WorkerReportsProgress = true }) {
            window.Controls.Add(status);
            worker.ProgressChanged += (sender, e) => status.Text = (string)e.UserState;
            worker.DoWork += delegate { Configure(m => worker.ReportProgress(0, m)); };
            worker.RunWorkerCompleted += (sender, e) => {
                if (e.Error == null) {
                    MessageBox.Show(window,
                        "Configuración aplicada. Abre RustDesk desde Inicio y verifica que aparece " +
                        "«Listo».",
                        Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                } else {
                    MessageBox.Show(window, e.Error.Message +
                        "\n\nPuedes usar la opción «Importar configuración» en el sitio de soporte.",
                        Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                window.Close();
            };
            window.Shown += (sender, e) => worker.RunWorkerAsync();
            Application.Run(window);
        }
    }

    /// <summary>
    /// Holds a machine-wide mutex for the whole run, so two configurators never change the client
    /// at once, even from different sessions.
    /// </summary>
    static void Configure(Action<string> progress) {
        using (var mutex = new Mutex(false, @"Global\MimetraRustDeskConfigure")) {
            try {
                if (!mutex.WaitOne(0))
                    throw new InvalidOperationException(
                        "Ya hay un configurador de RustDesk en ejecución.");
            } catch (AbandonedMutexException) {
            }
            try {
                progress("Buscando RustDesk en este equipo…");
                var exe = FindInstalled();
                // A silent install should register the service, so the search runs again instead
                // of guessing the install path.
                if (exe == null) {
                    Install(progress);
                    exe = FindInstalled();
                }
                if (exe == null || !File.Exists(exe))
                    throw new InvalidOperationException(
                        "Windows no encontró el cliente instalado.");

                // The file stays open with read-only sharing while its signature and version are
                // checked and it is run, so it cannot be replaced or rewritten in between.
                using (var executable = File.Open(exe, FileMode.Open, FileAccess.Read,
                        FileShare.Read)) {
                    if (!TrustedPublisher(exe))
                        throw new InvalidOperationException(
                            "Windows no validó la firma del cliente instalado.");
                    // The version text is parsed strictly; output that is not a version number
                    // throws here and stops the run.
                    var installed = new Version(ReadLine(exe, "--version"));
                    if (installed < new Version(1, 4, 0))
                        throw new InvalidOperationException(
                            "Esta versión requiere importar la configuración desde RustDesk.");
                    progress("Aplicando la configuración de red…");
                    EnsureServiceRunning();
                    ApplyProfile(args => ReadLine(exe, args),
                        args => Run(exe, args, 20));
                }
            } finally {
                mutex.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Prefers the path of the registered service over the default folders, because the client may
    /// be installed somewhere else.
    /// </summary>
    static string FindInstalled() {
        using (var key = Registry.LocalMachine
                .OpenSubKey(@"SYSTEM\CurrentControlSet\Services\RustDesk")) {
            var imagePath = key == null ? null : key.GetValue("ImagePath") as string;
            if (!string.IsNullOrWhiteSpace(imagePath)) {
                imagePath = Environment.ExpandEnvironmentVariables(imagePath.Trim());
                // ImagePath may be quoted and may carry arguments. Cutting after the first ".exe"
                // (+4 keeps the extension) and dropping the leading quote leaves only the
                // executable path.
                var end = imagePath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (end < 0)
                    throw new InvalidOperationException(
                        "No se pudo identificar el ejecutable del servicio RustDesk.");
                return Path.GetFullPath(imagePath.Substring(0, end + 4).TrimStart('"'));
            }
        }
        // PROCESSOR and folder lookups differ for a 32-bit process on 64-bit Windows. ProgramW6432
        // points to the native Program Files, so it is listed first.
        var roots = new[] {
            Environment.GetEnvironmentVariable("ProgramW6432"),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        };
        return roots.Where(p => !string.IsNullOrEmpty(p))
            .Select(p => Path.Combine(p, "RustDesk", "RustDesk.exe"))
            .FirstOrDefault(File.Exists);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct TrustFile { public uint Size; [MarshalAs(UnmanagedType.LPWStr)] public string Path;
        public IntPtr Handle, KnownSubject; }
    [StructLayout(LayoutKind.Sequential)]
    struct TrustData { public uint Size; public IntPtr Policy, Sip; public uint Ui,
        Revocation, Choice; public IntPtr File; public uint StateAction;
        public IntPtr State, Url; public uint Flags, Context;
        public IntPtr SignatureSettings; }
    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

    /// <summary>
    /// Accepts the file only when Windows verifies its Authenticode signature and the signer's
    /// simple name matches the expected publisher.
    /// </summary>
    internal static bool TrustedPublisher(string exe) {
        var file = new TrustFile { Size = (uint)Marshal.SizeOf(typeof(TrustFile)), Path = exe };
        var pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFile)));
        Marshal.StructureToPtr(file, pointer, false);
        try {
            var data = new TrustData {
                Size = (uint)Marshal.SizeOf(typeof(TrustData)), Ui = 2,
                Choice = 1, File = pointer,
                Flags = 0x00001000
            };
            // WINTRUST_ACTION_GENERIC_VERIFY_V2, the standard Authenticode check. With Ui = 2, no
            // dialog is shown. A zero result means trusted.
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0) return false;
            using (var signature = new X509Certificate2(X509Certificate.CreateFromSignedFile(exe)))
                return string.Equals(signature.GetNameInfo(
                    X509NameType.SimpleName, false), "PURSLANE", StringComparison.OrdinalIgnoreCase);
        } finally {
            // The TrustFile holds a marshalled string, so it is destroyed before the block is
            // freed.
            Marshal.DestroyStructure(pointer, typeof(TrustFile));
            Marshal.FreeHGlobal(pointer);
        }
    }

    /// <summary>
    /// The desired values follow the order of NetworkOptions; an empty api-server is expected after
    /// import. If nothing differs, the client is left untouched.
    /// </summary>
    internal static void ApplyProfile(Func<string, string> readLine,
            Action<string> run) {
        var desired = new[] {
            Profile.Host, Profile.Relay, Profile.Key, ""
        };
        Func<string[]> current = () => NetworkOptions
            .Select(name => readLine("--option " + name)).ToArray();
        var before = current();
        if (before.SequenceEqual(desired)) return;

        try {
            run("--config " + Quote(Profile.Import));
            if (!current().SequenceEqual(desired))
                throw new InvalidOperationException(
                    "RustDesk no confirmó la nueva configuración.");
        } catch {
            try {
                foreach (var line in NetworkOptions.Zip(before, (name, value) =>
                        name + " " + Quote(value)))
                    run("--option " + line);
                if (!current().SequenceEqual(before))
                    throw new InvalidOperationException();
            } catch {
                throw new InvalidOperationException(
                    "No se pudo comprobar la configuración anterior. " +
                    "Revisa Ajustes → Red en RustDesk.");
            }
            throw;
        }
    }

    /// <summary>
    /// The option commands expect the service to be running. A stopped service is started and given
    /// 15 seconds before a timeout is thrown.
    /// </summary>
    static void EnsureServiceRunning() {
        using (var service = new ServiceController("RustDesk")) {
            if (service.Status == ServiceControllerStatus.Stopped) service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
        }
    }

    static void Install(Action<string> progress) {
        // PROCESSOR_ARCHITEW6432 is set only for a 32-bit process on 64-bit Windows and gives the
        // real architecture there.
        var architecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")
            ?? Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
        var rustArchitecture = string.Equals(architecture, "ARM64",
                StringComparison.OrdinalIgnoreCase) ? "aarch64"
            : string.Equals(architecture, "AMD64",
                StringComparison.OrdinalIgnoreCase) ? "x86_64" : null;
        if (rustArchitecture == null)
            throw new InvalidOperationException(
                "La instalación automática está disponible para Windows x64 y ARM64.");
        // Each architecture has its own pinned installer hash. The download must match it exactly
        // and also carry a valid signature.
        var expectedHash = rustArchitecture == "x86_64"
            ? "27f6bfb48a93d524860dd7f4a79e349be14b6dc71295746cf132a060ba4869c8"
            : "b41893aed2cf411d557babc3cd02b74836dd199fc152a3b63147591f52f981aa";

        var temporary = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData),
            "Mimetra-RustDesk-" + Guid.NewGuid().ToString("N"));
        // Inheritance is cut off and only Administrators and SYSTEM get access, so a user without
        // rights cannot swap the installer between the check and msiexec.
        var folderSecurity = new DirectorySecurity();
        folderSecurity.SetAccessRuleProtection(true, false);
        foreach (var sid in new[] { WellKnownSidType.BuiltinAdministratorsSid,
                WellKnownSidType.LocalSystemSid }) {
            folderSecurity.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        }
        Directory.CreateDirectory(temporary, folderSecurity);
        var fileName = "rustdesk-" + Version + "-" + rustArchitecture + ".msi";
        var msi = Path.Combine(temporary, fileName);
        try {
            progress("Descargando el instalador oficial de RustDesk…");
            // Downloads from GitHub need TLS 1.2, which .NET Framework 4.5 does not enable by
            // default.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (var client = new WebClient())
                client.DownloadFile("https://github.com/rustdesk/rustdesk/releases/download/" +
                    Version + "/" + fileName, msi);
            string actualHash;
            using (var file = File.OpenRead(msi))
            using (var sha256 = SHA256.Create())
                actualHash = BitConverter.ToString(sha256.ComputeHash(file))
                    .Replace("-", "").ToLowerInvariant();
            if (actualHash != expectedHash || !TrustedPublisher(msi))
                throw new InvalidOperationException(
                    "El instalador descargado no pasó la verificación de integridad y firma.");
            progress("Instalando RustDesk…");
            // Runs a quiet install with no reboot and skips the printer component. Exit code 3010
            // is caught in Run.
            Run(Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
                "/i " + Quote(msi) + " /qn /norestart INSTALLPRINTER=0", 300);
        } finally {
            // Cleanup also runs after a failed download or check, so no installer is left behind.
            File.Delete(msi);
            Directory.Delete(temporary);
        }
    }

    /// <summary>
    /// Quotes by the Windows argument rules. Backslashes are doubled only before a quote or the
    /// closing quote: a\"b becomes "a\\\"b" and C:\dir\ becomes "C:\dir\\". Plain backslashes stay
    /// single.
    /// </summary>
    internal static string Quote(string text) {
        var result = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var ch in text) {
            if (ch == '\\') { backslashes++; continue; }
            result.Append('\\', ch == '"' ? 2 * backslashes + 1 : backslashes);
            result.Append(ch);
            backslashes = 0;
        }
        return result.Append('\\', 2 * backslashes).Append('"').ToString();
    }

    internal static string ReadLine(string exe, string args) {
        var output = Run(exe, args, 20);
        // Expects exactly one line. Empty output, several lines, or the client's known refusal
        // messages mean no usable value was read.
        if (output.Length == 0 || output.Trim().Contains("\n") ||
                output.StartsWith("Settings are disabled!", StringComparison.Ordinal) ||
                output.StartsWith("Installation and administrative privileges required!", StringComparison.Ordinal))
            throw new InvalidOperationException(
                "RustDesk no respondió a la consulta de configuración.");
        return output.Trim();
    }

    static string Run(string exe, string args, int seconds) {
        using (var process = Process.Start(new ProcessStartInfo(exe, args) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(exe)
        })) {
            // Standard output is read before waiting, so a full pipe cannot block the child while
            // it is waited on.
            var output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(seconds * 1000)) {
                process.Kill();
                throw new System.TimeoutException("RustDesk tardó demasiado en responder.");
            }
            // 3010 is the Windows Installer code for success with a reboot still needed.
            if (process.ExitCode == 3010)
                throw new InvalidOperationException(
                    "Reinicia Windows y vuelve a abrir el configurador.");
            if (process.ExitCode != 0 || !output.Wait(5000))
                throw new InvalidOperationException(
                    "La operación de RustDesk no se completó (código " + process.ExitCode + ").");
            return output.Result;
        }
    }
}
