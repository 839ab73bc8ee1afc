/*
 * Burns the files listed in BWfilesToAdd to a disc in the first recorder using IMAPI2. Main builds
 * an ISO9660 plus Joliet image from those files, hands the image stream to a data writer, and
 * attaches one of two progress handlers. Main sets the shared ShowOnlyPercent flag from the
 * arguments before anything reads it. That flag picks the handler, silences ConsoleWriteLine and
 * decides whether Main pauses at the end. A failure during setup or writing gives exit code -1.
 */
using System;
using System.IO;
using IMAPI2FS;
using IMAPI2;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace BWBurnCD
{
    class Program
    {
        /// <summary>
        /// The names are relative paths, so they are opened from the current working directory and
        /// also used as the names on the disc.
        /// </summary>
        public static string[] BWfilesToAdd = { SETUP_NAME };
        
        public const int IdLanguagePTB = 1046;
        public const int IdLanguageDEU = 1031;
        public const int IdLanguageESP = 3082;
        public const int IdLanguageENG = 1033;

        /// <summary>
        /// These are single-bit values so they can be OR-ed together into an FsiFileSystems mask.
        /// </summary>
        public const int FsiFileSystemISO9660 = 1;

        public const int FsiFileSystemJoliet = 2;

        public const int FsiFileSystemUDF102 = 4;

        public static bool ShowOnlyPercent = true;
        public const string SETUP_NAME = "BWASetup.exe";

        /// <summary>
        /// Reads an integer key from an INI-style file, returning nDefault when the key is absent.
        /// </summary>
        [DllImport("kernel32")]
        private static extern uint GetPrivateProfileInt(
            string lpAppName,
            string lpKeyName,
            int nDefault,
            string lpFileName
            );

        /// <summary>
        /// Burns each file of BWfilesToAdd, from the current folder, to the first disc recorder.
        /// With -v it prints messages for a person and pauses at the end; else only percentages.
        /// </summary>
        static int Main(string[] args)
        {
            // "-v" anywhere in the arguments switches to verbose mode; without it, stdout carries
            // only bare percentages.
            ShowOnlyPercent = Array.IndexOf(args, "-v") < 0;
            int result = 0;
            try
            {
                MsftDiscMaster2 discMaster = new MsftDiscMaster2();
                MsftDiscRecorder2 recorder = new MsftDiscRecorder2();
                // discMaster[0] is the identifier of the first recorder; with no recorder present
                // this throws and Main returns -1.
                recorder.InitializeDiscRecorder(discMaster[0]);
                MsftFileSystemImage image = new MsftFileSystemImage();
                // 1 | 2 gives 3, so the image carries both ISO9660 and Joliet file systems.
                image.FileSystemsToCreate = (FsiFileSystems)(FsiFileSystemISO9660 | FsiFileSystemJoliet);
                foreach (string file in BWfilesToAdd)
                {
                    ConsoleWriteLine("Adding " + file);
                    // A missing file throws here, before any disc writing starts.
                    image.Root.AddFile(file, File.OpenRead(file));
                }
                MsftDiscFormat2Data dataWriter = new MsftDiscFormat2Data();
                dataWriter.Recorder = recorder;
                dataWriter.ClientName = "BWBurnCD";
                // The handler is chosen once, before Write, so later changes to ShowOnlyPercent do
                // not switch it.
                dataWriter.Update += ShowOnlyPercent ? dataWriter_UpdatePercent : dataWriter_Update;
                // Write blocks until the burn ends and raises Update events while it runs.
                dataWriter.Write(image.CreateResultImage().ImageStream);
            }
            catch (Exception e)
            {
                // In percent mode this message is suppressed, so the caller sees only the -1 exit
                // code.
                ConsoleWriteLine("Error: " + e.Message);
                result = -1;
            }
            if (!ShowOnlyPercent)
            {
                SystemPause();
            }
            return result;
        }

        private static void dataWriter_UpdatePercent(object @object, dynamic progress)
        {
            try
            {
                int curAction = progress.CurrentAction;
                // Action 4 is the data-writing phase, the only phase with sector progress; other
                // phases print nothing here.
                if (curAction == 4)
                {
                    dynamic sectorCount = progress.SectorCount;
                    dynamic startLba = progress.StartLba;
                    dynamic writtenLba = progress.LastWrittenLba;
                    dynamic writtenLbaDec = Convert.ToDecimal(writtenLba - startLba);
                    dynamic sectorCountDec = Convert.ToDecimal(sectorCount);
                    dynamic completePercent = writtenLbaDec / sectorCountDec * 100;
                    Console.WriteLine(completePercent.ToString("0"));
                }
            }
            catch (Exception unexpected)
            {
                // Any failure in this handler ends the whole process with -1, so the caller sees
                // no partial output afterwards.
                Environment.Exit(-1);
            }
        }

        private static void dataWriter_Update(object @object, dynamic progress)
        {
            try
            {
                string text = "Time: " + progress.ElapsedTime + " / " + progress.TotalTime;
                int currentAction = progress.CurrentAction;
                switch (currentAction)
                {
                    case 1:
                        Console.WriteLine("Formatting media " + text);
                        break;
                    case 3:
                        Console.WriteLine("Calibrating Power (OPC) " + text);
                        break;
                    case 2:
                        Console.WriteLine("Initializing Hardware " + text);
                        break;
                    case 0:
                        Console.WriteLine("Validating media " + text);
                        break;
                    case 5:
                        Console.WriteLine("Finishing the writing " + text);
                        break;
                    case 4:
                        {
                            dynamic sectorCount = progress.SectorCount;
                            dynamic startLba = progress.StartLba;
                            dynamic writtenLba = progress.LastWrittenLba;
                            dynamic writtenLbaDec = Convert.ToDecimal(writtenLba - startLba);
                            dynamic sectorCountDec = Convert.ToDecimal(sectorCount);
                            // The "0%" format multiplies by 100, so 0.5 becomes "50%".
                            dynamic completePercent = FormatPercent(writtenLbaDec / sectorCountDec);
                            Console.WriteLine("Progress:  " + completePercent + "  " + text);
                            break;
                        }
                    case 6:
                        Console.WriteLine("Completed the burn.");
                        break;
                    case 7:
                        Console.WriteLine("Verifying the data.");
                        break;
                    default:
                        Console.WriteLine("Unknown action: " + progress.CurrentAction.ToString());
                        break;
                }
            }
            catch (Exception shit)
            {
                // Unlike the percent handler, this one reports the error and lets the burn
                // continue.
                Console.WriteLine("Error: " + shit.Message);
            }
        }

        private static dynamic FormatPercent(dynamic d)
        {
            return d.ToString("0%");
        }

        public static void SystemPause()
        {
            Console.Out.WriteLine("");
            Console.Out.WriteLine("Press any key to continue...");
            // Blocks until a whole line is read from standard input.
            Console.In.ReadLine();
        }

        public static void ConsoleWriteLine(string text)
        {
            // Keeps human-readable text out of stdout in percent mode, so the output holds only
            // numbers.
            if (!ShowOnlyPercent)
            {
                Console.Out.WriteLine(text);
            }
        }
    }

}
