/*
 * Gives the tests temporary folders, reflection calls into the programs' private static methods,
 * and Run, which starts a built exe with all three streams redirected and returns its exit code,
 * stdout bytes and stderr text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// Starts a program of the solution as a user would: its built exe, under Mono where Mono runs.
internal static class Programs
{
    /// <summary>
    /// For an output folder such as bin/Debug/net48, Output.Parent.Name is Debug, the configuration
    /// Run looks under.
    /// </summary>
    static readonly DirectoryInfo Output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);

    internal sealed class Result
    {
        public int Code; public byte[] Output; public string Error;
        public string Text => Encoding.UTF8.GetString(Output);
    }

    internal static string Temp()
    {
        string path = Path.Combine(Path.GetTempPath(), "helpers-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    // Private members of the programs, reached as the programs' own callers reach them.
    internal static object Call(Type type, string method, params object[] arguments)
    {
        // Only non-public static methods are found; the TargetInvocationException is unwrapped so
        // Assert.Throws sees the program's own exception type.
        try { return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    /// <summary>Runs name/bin/(this configuration)/net48/name.exe; stdin is closed after input.</summary>
    internal static Result Run(string name, string arguments, string home = null, Action<Stream> input = null, params string[] environment)
    {
        string root = Output.FullName, exe;
        while (!File.Exists(Path.Combine(root, "Directory.Build.props"))) root = Path.GetDirectoryName(root);
        // The solution root is the nearest ancestor holding Directory.Build.props, and each
        // program sits there in a folder of its own name.
        exe = Path.Combine(root, name, "bin", Output.Parent.Name, "net48", name + ".exe");
        bool mono = Type.GetType("Mono.Runtime") != null;
        var info = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + arguments) {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8 };
        // HOME and XDG_CONFIG_HOME point into the given folder, so per-user files the program
        // writes stay there.
        if (home != null) { info.EnvironmentVariables["HOME"] = home; info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config"); }
        // environment holds names and values in turn.
        for (int i = 0; i < environment.Length; i += 2) info.EnvironmentVariables[environment[i]] = environment[i + 1];
        using (var process = Process.Start(info))
        {
            var output = new MemoryStream();
            // Both output streams are drained before stdin is written, so a child that fills a
            // pipe cannot stall the input.
            Task copy = process.StandardOutput.BaseStream.CopyToAsync(output);
            Task<string> error = process.StandardError.ReadToEndAsync();
            // An IOException from writing or closing stdin, as when the child has already exited,
            // is ignored.
            try { input?.Invoke(process.StandardInput.BaseStream); process.StandardInput.Close(); }
            catch (IOException) { }
            if (!process.WaitForExit(60000)) { process.Kill(); Assert.Fail(name + " " + arguments + " did not exit"); }
            copy.Wait(); error.Wait();
            return new Result { Code = process.ExitCode, Output = output.ToArray(), Error = error.Result };
        }
    }
}
