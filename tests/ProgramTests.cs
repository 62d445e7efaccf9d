/*
 * Tests the launcher by loading its assembly and running its entry point, then checking the
 * message box it leaves open, the batch script it writes to the temp folder and the error log it
 * appends to. Each test creates or deletes ES.EXE beside the launcher before calling RunMain,
 * which waits for the box, runs the test's checks while it is open, then closes it and waits for
 * Main to end. Every test uses the same script and log paths.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace KillExplorerGameLauncher.Tests
{
    public class ProgramTests
    {
        static Assembly launcher = Assembly.Load("Launcher");
        // xunit shadow-copies the launcher, so its folder is where CodeBase points, not Location.
        static string gamePath = Path.GetDirectoryName(new Uri(launcher.CodeBase).LocalPath);
        /// <summary>
        /// The launcher is expected to look for the game in its own folder.
        /// </summary>
        static string gameEXE = Path.Combine(gamePath, "ES.EXE");
        static string script = Path.Combine(Path.GetTempPath(), "ES2.bat");
        static string ErrLog = Path.Combine(Path.GetTempPath(), "Earthsiege 2_ERR.LOG");

        // Runs Main on a thread of its own, since its Application.Exit() leaves a quit message on
        // the calling thread, and hands over the message box it shows; the box is closed after.
        static void RunMain(Assembly program, Action<Form> whileOpen)
        {
            Thread main = new Thread(() => program.EntryPoint.Invoke(null, new object[] { new string[0] }));
            main.Start();
            Form box = null;
            // Polls every 100 ms for up to 300 tries, about 30 seconds. It stops early if a form
            // appears or Main has already returned, and in that last case box stays null and the
            // assert fails.
            for (int i = 0; i < 300 && box == null && main.IsAlive; i++)
            {
                Thread.Sleep(100);
                if (Application.OpenForms.Count > 0)
                    box = Application.OpenForms[0];
            }
            Assert.NotNull(box);
            try
            {
                whileOpen(box);
            }
            finally
            {
                // Close has to run on the thread that owns the box, hence Invoke. Closing lets
                // Main return, so Join can succeed.
                box.Invoke((MethodInvoker)box.Close);
                Assert.True(main.Join(30000));
            }
        }

        [Fact]
        public void Launch_WritesScriptRunsItAndDeletesIt()
        {
            File.WriteAllText(gameEXE, "game");
            // Counts the existing log lines so that only the line this run adds is checked
            // afterwards.
            int logged = File.Exists(ErrLog) ? File.ReadAllLines(ErrLog).Length : 0;
            try
            {
                RunMain(launcher, box =>
                {
                    // The script must be read while the box is open, because it is gone once Main
                    // ends.
                    Assert.Equal(new[] {
                        "@echo off",
                        "taskkill /F /IM explorer.exe",
                        "\"" + gamePath + "\\ES.EXE\"",
                        "start  %WINDIR%\\explorer.exe",
                        "exit" }, File.ReadAllLines(script));
                    // Mono has no Windows command processor, so the start fails here.
                    Assert.Equal("Error", box.Text);
                });
            }
            finally
            {
                File.Delete(gameEXE);
            }
            Assert.False(File.Exists(script));
            string[] lines = File.ReadAllLines(ErrLog);
            Assert.Equal(logged + 1, lines.Length);
            Assert.StartsWith("Error: ", lines[logged]);
        }

        [Fact]
        public void Launch_FromFolderWithNonAsciiLetters_FindsTheGame()
        {
            // A folder name with non-ASCII letters checks that the path written into the script
            // keeps them intact.
            string folder = Path.Combine(Path.GetTempPath(), "Jeux \u00e9t\u00e9");
            Directory.CreateDirectory(folder);
            // Overwrite is set so a copy left by an earlier run does not make the copy fail.
            File.Copy(Path.Combine(gamePath, "Launcher.exe"), Path.Combine(folder, "Launcher.exe"), true);
            File.WriteAllText(Path.Combine(folder, "ES.EXE"), "game");
            try
            {
                RunMain(Assembly.LoadFile(Path.Combine(folder, "Launcher.exe")), box =>
                {
                    Assert.Equal("\"" + folder + "\\ES.EXE\"", File.ReadAllLines(script)[2]);
                    Assert.Equal("Error", box.Text);
                });
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void MissingGame_ShowsPanicAndAppendsToLog()
        {
            File.Delete(gameEXE);
            // Seeding one line shows that the launcher appends to the log rather than replacing
            // it.
            File.WriteAllText(ErrLog, "earlier run" + Environment.NewLine);
            RunMain(launcher, box => Assert.Equal("Panic!", box.Text));
            string[] lines = File.ReadAllLines(ErrLog);
            Assert.Equal("earlier run", lines[0]);
            Assert.Equal(2, lines.Length);
            // Requires a time such as 1:23:45 followed by a space somewhere after "Error: ".
            Assert.Matches(@"^Error: .*\d:\d\d:\d\d ", lines[1]);
            Assert.Contains("not found in \"" + gamePath + "\\ES.EXE\"", lines[1]);
        }
    }
}
