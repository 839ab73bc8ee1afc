/*
 * Runs the built BWBurnCD.dll as a child process in a fresh temp folder and checks its exit code,
 * its output lines and the disc.iso image it leaves there. Folder seeds the folder with a random
 * BWASetup.exe or leaves it empty, and Run starts the program there and collects its output. The
 * burn test reads the image back with DiscUtils and compares bytes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DiscUtils.Iso9660;
using Xunit;

namespace BWBurnCD.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own random payload.
        /// </summary>
        private readonly byte[] setup = new byte[300000];

        public ProgramTests()
        {
            Random.Shared.NextBytes(setup);
        }

        /// <summary>
        /// Makes a fresh folder, holding the made BWASetup.exe when withSetup is set.
        /// </summary>
        private string Folder(bool withSetup)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            if (withSetup)
            {
                File.WriteAllBytes(Path.Combine(folder, "BWASetup.exe"), setup);
            }
            return folder;
        }

        /// <summary>
        /// Starts BWBurnCD.dll in folder as its users do, answers Enter, and returns its exit code
        /// and output lines.
        /// </summary>
        private static (int, string[]) Run(string folder, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", args.Prepend(Path.Combine(AppContext.BaseDirectory, "BWBurnCD.dll")));
            start.WorkingDirectory = folder;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                // Enter is written before any output is read, so the program's final pause can
                // finish without a console.
                process.StandardInput.WriteLine();
                // Reading all output before WaitForExit keeps a full output pipe from stalling the
                // child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Blank lines are dropped; a trailing '\r' from Windows line ends stays, and
                // int.Parse accepts it as trailing white space.
                return (process.ExitCode, output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
            }
        }

        [Fact]
        public void BurnPrintsRisingPercentagesAndLeavesTheSetupOnTheDisc()
        {
            string folder = Folder(true);
            (int code, string[] lines) = Run(folder);
            Assert.Equal(0, code);
            int[] percents = lines.Select(int.Parse).ToArray();
            // A sequence equal to its sorted copy never falls.
            Assert.Equal(percents.Order(), percents);
            Assert.Equal(100, percents.Last());
            using (FileStream disc = File.OpenRead(Path.Combine(folder, "disc.iso")))
            using (Stream burnt = new CDReader(disc, true).OpenFile("BWASetup.exe", FileMode.Open))
            {
                MemoryStream copy = new MemoryStream();
                burnt.CopyTo(copy);
                Assert.Equal(setup, copy.ToArray());
            }
        }

        [Fact]
        public void VerboseBurnPrintsStagesInOrderAndPauses()
        {
            (int code, string[] lines) = Run(Folder(true), "-v");
            Assert.Equal(0, code);
            string[] stages = { "Validating media Time: ", "Progress:  100%", "Completed the burn.", "Press any key to continue..." };
            int[] found = stages.Select(stage => Array.FindIndex(lines, line => line.StartsWith(stage))).ToArray();
            // Stages missing from the output give -1; with the first stage found, any later -1
            // would break the ascending order checked next.
            Assert.True(found[0] >= 0);
            Assert.Equal(found.Order(), found);
        }

        [Fact]
        public void MissingSetupFailsInBothModes()
        {
            string folder = Folder(false);
            (int code, string[] lines) = Run(folder);
            Assert.Equal(255, code);
            // Without -v a failure prints nothing.
            Assert.Empty(lines);
            (code, lines) = Run(folder, "-v");
            Assert.Equal(255, code);
            Assert.Contains(lines, line => line.StartsWith("Error: "));
        }
    }
}
