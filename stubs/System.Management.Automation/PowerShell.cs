// Stands in for Windows PowerShell's hosting API (System.Management.Automation), which Mono does not have.
// Only what InDepthAnalysis.Scan calls: the command and its script-block parameter are run by PowerShell 7 (pwsh, found on
// PATH, else /opt/pwsh/pwsh) in its own process, and each line it writes to standard output comes back as a PSObject.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace System.Management.Automation
{
    public enum RunspaceMode { NewRunspace }

    public class PSObject
    {
        private readonly object baseObject;

        public PSObject(object obj) { baseObject = obj; }

        public override string ToString() => baseObject?.ToString() ?? "";
    }

    public class ScriptBlock
    {
        private readonly string text;

        private ScriptBlock(string script) { text = script; }

        public static ScriptBlock Create(string script) => new ScriptBlock(script);

        public override string ToString() => text;
    }

    public class PSDataCollection<T> : Collection<T> { }

    public sealed class PowerShell : IDisposable
    {
        private readonly StringBuilder script = new StringBuilder();
        private readonly PSDataCollection<PSObject> output = new PSDataCollection<PSObject>();
        private Process process;

        private PowerShell() { }

        public static PowerShell Create(RunspaceMode runspace) => new PowerShell();

        public PowerShell AddCommand(string cmdlet)
        {
            script.Append("& '").Append(cmdlet.Replace("'", "''")).Append("'");
            return this;
        }

        public PowerShell AddParameter(string parameterName, ScriptBlock value)
        {
            script.Append(" -").Append(parameterName).Append(" {").Append(value).Append("}");
            return this;
        }

        // Starts pwsh and returns at once; the result's wait handle is set when pwsh has ended
        public IAsyncResult BeginInvoke()
        {
            string pwsh = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':')
                .Select(dir => Path.Combine(dir, "pwsh")).FirstOrDefault(File.Exists) ?? "/opt/pwsh/pwsh";

            // warnings, verbose, debug and host/information messages are, as errors, not output
            string command = "& { " + script + " } 3>$null 4>$null 5>$null 6>$null";
            var info = new ProcessStartInfo(pwsh, "-NoLogo -NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(command)))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            process = Process.Start(info);
            process.ErrorDataReceived += (s, e) => { };
            process.BeginErrorReadLine();

            Process p = process;
            return Task.Run(() =>
            {
                string line;
                while ((line = p.StandardOutput.ReadLine()) != null)
                    output.Add(new PSObject(line));
                p.WaitForExit();
            });
        }

        public PSDataCollection<PSObject> EndInvoke(IAsyncResult asyncResult)
        {
            ((Task)asyncResult).GetAwaiter().GetResult();
            return output;
        }

        // Ends a pwsh that still runs
        public void Dispose()
        {
            if (process != null && !process.HasExited)
                Kill(process.Id);
            process?.Dispose();
        }

        // pwsh as a .NET tool is a launcher that runs the real pwsh (dotnet pwsh.dll) as its child: end the whole tree, children first
        private static void Kill(int pid)
        {
            foreach (string dir in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
            {
                try
                {
                    string stat = File.ReadAllText(Path.Combine(dir, "stat")); // "pid (comm) state ppid ..."
                    if (int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]) == pid)
                        Kill(int.Parse(Path.GetFileName(dir)));
                }
                catch (Exception) { } // it ended meanwhile
            }

            try
            {
                Process.GetProcessById(pid).Kill();
            }
            catch (Exception) { } // it ended meanwhile
        }
    }
}
