using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LauncherTests : IDisposable {
    // stubs/run points ProgramW6432 at the folder that holds the signed stand-in client.
    static readonly string SignedClient = Path.Combine(
        Environment.GetEnvironmentVariable("ProgramW6432"), "RustDesk", "RustDesk.exe");
    const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\RustDesk";
    static readonly Action<string> Ignore = message => { };
    readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly Dictionary<string, string> saved = new Dictionary<string, string>();

    public LauncherTests() {
        Directory.CreateDirectory(Path.Combine(folder, "RustDesk"));
        SetVariable("ProgramW6432", folder);
    }

    public void Dispose() {
        Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);
        foreach (var pair in saved) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
        Directory.Delete(folder, true);
    }

    void SetVariable(string name, string value) {
        if (!saved.ContainsKey(name)) saved[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    string CopyClient(string source) {
        var exe = Path.Combine(folder, "RustDesk", "RustDesk.exe");
        File.Copy(source, exe);
        return exe;
    }

    static object CallPrivate(string name, params object[] args) {
        try {
            return typeof(Launcher).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, args);
        } catch (TargetInvocationException error) {
            throw error.InnerException;
        }
    }

    static string Refusal(Action action) {
        return Assert.ThrowsAny<Exception>(action).Message;
    }

    [Fact]
    public void ConfigureSetsTheProfileThroughTheSignedClient() {
        var exe = CopyClient(SignedClient);
        var messages = new List<string>();
        CallPrivate("Configure", (Action<string>)messages.Add);
        Assert.Equal(new[] { "Buscando RustDesk en este equipo…", "Aplicando la configuración de red…" },
            messages);
        Assert.Equal(new[] { Profile.Host, Profile.Relay, Profile.Key, "" }, new[] {
            "custom-rendezvous-server", "relay-server", "key", "api-server"
        }.Select(name => Launcher.ReadLine(exe, "--option " + name)));
    }

    [Fact]
    public void ConfigureRefusesAnUnsignedClientAndASecondConfigurator() {
        CopyClient(typeof(Launcher).Assembly.Location);
        Assert.Equal("Windows no validó la firma del cliente instalado.",
            Refusal(() => CallPrivate("Configure", Ignore)));

        using (var held = new ManualResetEvent(false))
        using (var done = new ManualResetEvent(false)) {
            var holder = new Thread(() => {
                using (var mutex = new Mutex(true, @"Global\MimetraRustDeskConfigure")) {
                    held.Set();
                    done.WaitOne();
                    mutex.ReleaseMutex();
                }
            });
            holder.Start();
            held.WaitOne();
            try {
                Assert.Equal("Ya hay un configurador de RustDesk en ejecución.",
                    Refusal(() => CallPrivate("Configure", Ignore)));
            } finally {
                done.Set();
                holder.Join();
            }
        }
    }

    [Fact]
    public void ConfigureRefusesToInstallOnAnotherArchitecture() {
        SetVariable("PROCESSOR_ARCHITEW6432", null);
        SetVariable("PROCESSOR_ARCHITECTURE", "x86");
        Assert.Equal("La instalación automática está disponible para Windows x64 y ARM64.",
            Refusal(() => CallPrivate("Configure", Ignore)));
    }

    [Fact]
    public void FindInstalledReadsTheServiceImagePath() {
        using (var key = Registry.LocalMachine.CreateSubKey(ServiceKey)) {
            key.SetValue("ImagePath", "\"" + Path.Combine("%ProgramW6432%", "RustDesk", "RustDesk.exe") +
                "\" --service");
            Assert.Equal(Path.Combine(folder, "RustDesk", "RustDesk.exe"), CallPrivate("FindInstalled"));
            key.SetValue("ImagePath", Path.Combine(folder, "RustDesk", "RustDesk"));
        }
        Assert.Equal("No se pudo identificar el ejecutable del servicio RustDesk.",
            Refusal(() => CallPrivate("FindInstalled")));
    }

    [Fact]
    public void ApplyProfileLeavesMatchingValuesAndRollsBackAnUnconfirmedImport() {
        var runs = new List<string>();
        var desired = new Dictionary<string, string> {
            { "--option custom-rendezvous-server", Profile.Host },
            { "--option relay-server", Profile.Relay },
            { "--option key", Profile.Key },
            { "--option api-server", "" }
        };
        Launcher.ApplyProfile(args => desired[args], runs.Add);
        Assert.Empty(runs);

        // The client ignores the import, so the old values stay and are set again.
        Assert.Equal("RustDesk no confirmó la nueva configuración.",
            Refusal(() => Launcher.ApplyProfile(args => "old " + args.Split(' ')[1], runs.Add)));
        Assert.Equal(new[] {
            "--config " + Launcher.Quote(Profile.Import),
            "--option custom-rendezvous-server \"old custom-rendezvous-server\"",
            "--option relay-server \"old relay-server\"",
            "--option key \"old key\"",
            "--option api-server \"old api-server\""
        }, runs);

        // The import leaves other values, which the rollback does not undo.
        var reads = 0;
        Assert.StartsWith("No se pudo comprobar la configuración anterior.",
            Refusal(() => Launcher.ApplyProfile(args => reads++ < 4 ? "old" : "other", runs.Add)));
    }

    [Theory]
    [InlineData("/bin/true", "")]
    [InlineData("/usr/bin/seq", "2")]
    [InlineData("/bin/echo", "Settings are disabled!")]
    [InlineData("/bin/echo", "Installation and administrative privileges required!")]
    public void ReadLineRefusesOutputThatIsNoSingleValue(string program, string args) {
        Assert.Equal("RustDesk no respondió a la consulta de configuración.",
            Refusal(() => Launcher.ReadLine(program, args)));
    }

    [Fact]
    public void QuoteFollowsTheWindowsArgumentRules() {
        Assert.Equal("\"a\\\\\\\"b\"", Launcher.Quote("a\\\"b"));
        Assert.Equal("\"C:\\dir\\\\\"", Launcher.Quote("C:\\dir\\"));
        Assert.Equal("\"\"", Launcher.Quote(""));
    }
}
