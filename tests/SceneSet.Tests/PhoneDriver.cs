/*
 * Runs the text launcher as a child dotnet process with its own HOME, writing commands to its
 * standard input and reading back the screen it prints. Output and error lines are both queued
 * into one BlockingCollection by the asynchronous readers, with error lines prefixed "stderr: ",
 * so a panel's messages appear inside the screen text. ReadScreen gathers lines up to the "> "
 * prompt, and each Do sends one command, reads one screen and fails the test if it holds "CRASH:".
 * Number maps a text to the bracketed element number on the current screen, which Tap then sends
 * back.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace SceneSet.Tests
{
    /// <summary>
    /// Drives the launcher (the phone in text) as a user does: a process with its own HOME, commands on its
    /// standard input, the screen it prints after each one.
    /// </summary>
    public sealed class PhoneDriver : IDisposable
    {
        readonly Process process;
        /// <summary>
        /// Filled by both stream readers and drained by ReadScreen; stdout ending marks it
        /// complete.
        /// </summary>
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public string Home { get; }
        public string Screen { get; private set; }

        public PhoneDriver(string home = null, string panels = null, params string[] args)
        {
            // A null home gets a fresh, uniquely named temporary directory.
            Home = home ?? NewHome();
            // The launcher is expected next to the test assembly.
            var launcher = Path.Combine(AppContext.BaseDirectory, "Launcher.dll");
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // ArgumentList passes each argument as it is, with no quoting needed.
            start.ArgumentList.Add(launcher);
            foreach (var a in args)
                start.ArgumentList.Add(a);
            // With HOME set and the XDG variables removed, .NET resolves the user config and data
            // folders under Home, so the app cannot see or change the runner's own files.
            start.Environment["HOME"] = Home;
            start.Environment.Remove("XDG_CONFIG_HOME");
            start.Environment.Remove("XDG_DATA_HOME");
            if (panels != null)
            {
                // The panels file lives in the phone's home, so Rewrite can later overwrite it by
                // the same path.
                var file = Path.Combine(Home, "panels.json");
                File.WriteAllText(file, panels);
                start.Environment["SCENESET_PANELS"] = file;
            }
            process = Process.Start(start);
            // A null line means stdout closed; completing the collection lets ReadScreen return
            // instead of timing out. Stderr's end does not complete it.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); else lines.CompleteAdding(); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lines.Add("stderr: " + e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The launcher prints a first screen before reading any command.
            Screen = ReadScreen();
        }

        public static string NewHome() => Directory.CreateTempSubdirectory("sceneset-test-").FullName;

        /// <summary>Plays one command and returns the screen printed after it.</summary>
        public string Do(string command)
        {
            // The flush sends the command now, before this method blocks on reading the screen.
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
            Screen = ReadScreen();
            Assert.DoesNotContain("CRASH:", Screen);
            return Screen;
        }

        /// <summary>Plays commands until the screen shows the text (or fails after the time).</summary>
        public string WaitFor(string text, int seconds = 20)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            // Only the current screen is checked, unlike PanelPhone.Until, which searches every
            // screen logged since its mark.
            while (!Screen.Contains(text))
            {
                Assert.True(DateTime.UtcNow < end, $"'{text}' never showed; last screen:\n{Screen}");
                Do("wait 0.5");
            }
            return Screen;
        }

        /// <summary>The number of the first element on the screen whose line contains the text.</summary>
        public int Number(string text)
        {
            // Only lines starting with "[n]" count, and the text may be anywhere on the line, the
            // number included. For "  [12] button: Off", the text "Off" returns 12.
            foreach (var line in Screen.Split('\n'))
            {
                var m = Regex.Match(line, @"^\s*\[(\d+)\]");
                if (m.Success && line.Contains(text))
                    return int.Parse(m.Groups[1].Value);
            }
            // An xUnit exception, so a missing element fails the test with the screen shown.
            throw new Xunit.Sdk.XunitException($"'{text}' is not on the screen:\n{Screen}");
        }

        /// <summary>Taps the element whose line contains the text.</summary>
        public string Tap(string text) => Do($"tap {Number(text)}");

        string ReadScreen()
        {
            var sb = new StringBuilder();
            while (true)
            {
                // Each line may take up to 60 s; a silent phone ends in a timeout that carries the
                // partial screen.
                if (!lines.TryTake(out var line, TimeSpan.FromSeconds(60)))
                    throw new TimeoutException("the phone printed no screen:\n" + sb);
                // The prompt line ends the screen and is not part of it.
                if (line == "> ")
                    return sb.ToString();
                sb.AppendLine(line);
                // Once stdout has closed and nothing is queued, the partial screen is returned
                // rather than waiting for a prompt that will never come.
                if (lines.IsCompleted && lines.Count == 0)
                    return sb.ToString();
            }
        }

        public void Dispose()
        {
            try
            {
                // The phone is asked to quit, then killed with its child processes if it has not
                // exited after 10 s.
                if (!process.HasExited)
                {
                    process.StandardInput.WriteLine("quit");
                    process.StandardInput.Flush();
                    if (!process.WaitForExit(10000))
                        process.Kill(true);
                }
            }
            catch (Exception)
            {
            }
            // Any exception above is ignored, so the process object is always disposed.
            process.Dispose();
        }
    }
}
