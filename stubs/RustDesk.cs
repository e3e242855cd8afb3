// Stand-in for the RustDesk client, built by stubs/run as RustDesk/RustDesk.exe: it keeps its
// options in a file beside itself and answers the commands that Launcher runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

static class RustDesk {
    static int Main(string[] args) {
        var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RustDesk.options");
        var options = File.Exists(file)
            ? File.ReadAllLines(file).Select(line => line.Split(new[] { '=' }, 2))
                .ToDictionary(pair => pair[0], pair => pair[1])
            : new Dictionary<string, string>();
        if (args.Length == 1 && args[0] == "--version") {
            Console.WriteLine("1.4.0");
        } else if (args.Length == 2 && args[0] == "--option") {
            string value;
            Console.WriteLine(options.TryGetValue(args[1], out value) ? value : "");
        } else if (args.Length == 3 && args[0] == "--option") {
            options[args[1]] = args[2];
        } else if (args.Length == 2 && args[0] == "--config") {
            // The import string is base64 without padding of a JSON object, its characters
            // reversed.
            Dictionary<string, object> config;
            try {
                var text = new string(args[1].Reverse().ToArray());
                text = text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=');
                config = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                    Encoding.UTF8.GetString(Convert.FromBase64String(text)));
            } catch (Exception error) {
                Console.Error.WriteLine(error.Message);
                return 1;
            }
            var names = new Dictionary<string, string> {
                { "host", "custom-rendezvous-server" }, { "relay", "relay-server" },
                { "key", "key" }, { "api", "api-server" }
            };
            if (config == null ||
                    names.Keys.Any(name => !(config.ContainsKey(name) && config[name] is string)))
                return 1;
            foreach (var pair in names) options[pair.Value] = (string)config[pair.Key];
        } else {
            Console.Error.WriteLine("Unknown command.");
            return 2;
        }
        File.WriteAllLines(file, options.Select(pair => pair.Key + "=" + pair.Value));
        return 0;
    }
}
