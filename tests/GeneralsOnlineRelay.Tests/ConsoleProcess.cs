/*
 * Starts a built program under `script` with the relay's master endpoint in its environment,
 * copies everything it prints into a locked buffer on a background task, and lets tests wait for
 * text, answer prompts and type keys. Expect keeps a cursor into that buffer, so successive calls
 * must match text in the order it is printed, and the same prompt can be matched twice. Parallel
 * runs are turned off because the tests use fixed ports and RelayMemory needs exactly one relay
 * process running. Dispose kills the whole process tree, so a hung program cannot outlive its
 * test.
 */
using System.Diagnostics;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GeneralsOnlineRelay.Tests
{
    // Runs one of the built programs as a user does, under util-linux `script`, which gives it a
    // terminal (Console.ReadKey needs one); types into it and reads what it prints.
    sealed class ConsoleProcess : IDisposable
    {
        readonly Process m_process;
        readonly StringBuilder m_output = new StringBuilder();
        int m_seen = 0;

        public ConsoleProcess(string dll, string args, string workDir, string endpoint)
        {
            // -q keeps script quiet, -f flushes output at once, -e passes on the child's exit code
            // and -c runs the command; the arguments go through the shell unquoted, so "5315
            // 'hello relay'" gives the program two arguments.
            var info = new ProcessStartInfo("script", new[] { "-qfec", $"dotnet '{Path.Combine(AppContext.BaseDirectory, dll)}' {args}", "/dev/null" })
            {
                WorkingDirectory = workDir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            info.Environment["RELAY_SERVICE_ENDPOINT"] = endpoint;
            m_process = Process.Start(info)!;
            Task.Run(() =>
            {
                var buffer = new char[4096];
                int n;
                // Read gives 0 once the process closes its output, which ends this task.
                while ((n = m_process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
                    lock (m_output) m_output.Append(buffer, 0, n);
            });
        }

        public static ConsoleProcess Relay(string dir, int masterPort) =>
            new ConsoleProcess("GeneralsOnlineRelay.dll", "", dir, $"http://127.0.0.1:{masterPort}/{{0}}");

        public static ConsoleProcess Master(int port, string args = "")
        {
            var master = new ConsoleProcess("MasterServer.dll", $"http://127.0.0.1:{port}/ {args}", AppContext.BaseDirectory, "");
            // Waiting for the banner makes sure the HTTP listener is up before any relay calls it.
            master.Expect("listening");
            return master;
        }

        // A folder holding a relayconf.json, as a first start leaves it.
        public static string ConfiguredFolder(int relayPort, int maxPlayers = 200)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(dir, "relayconf.json"),
                $"{{\"display_name\":\"Test Relay\",\"location\":\"Here\",\"flag\":\"us\",\"max_players\":{maxPlayers},\"port\":{relayPort}}}");
            return dir;
        }

        public string Output { get { lock (m_output) return m_output.ToString(); } }

        // Waits for the text to be printed after what earlier calls found, and returns what was
        // printed up to its end.
        public string Expect(string text, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                string output = Output;
                // Searching from m_seen skips matches already returned by an earlier call.
                int at = output.IndexOf(text, m_seen, StringComparison.Ordinal);
                if (at >= 0)
                {
                    m_seen = at + text.Length;
                    // The returned text starts at the beginning of all output, not at the previous
                    // match, so callers' regexes also see earlier lines.
                    return output.Substring(0, m_seen);
                }
                Thread.Sleep(50);
            }
            throw new Xunit.Sdk.XunitException($"\"{text}\" was not printed; the output was:\n{Output}");
        }

        public void Answer(string prompt, string value)
        {
            Expect(prompt);
            // A carriage return is what the Enter key sends on a terminal.
            Type(value + "\r");
        }

        public void Type(string text)
        {
            m_process.StandardInput.Write(text);
            m_process.StandardInput.Flush();
        }

        public bool WaitForExit(int seconds) => m_process.WaitForExit(seconds * 1000);

        public void Dispose()
        {
            // Kill(true) takes down both script and the dotnet process it started.
            if (!m_process.HasExited)
                m_process.Kill(true);
            m_process.WaitForExit();
        }
    }
}
