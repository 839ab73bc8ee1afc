// Stand-in for Windows' IMAPI2 and IMAPI2FS COM interop, which this machine lacks. IMAPI2FS builds
// a real ISO 9660 (+ Joliet) image through DiscUtils.Iso9660; IMAPI2's one "disc recorder" burns
// to a file: the path in BURN_DISC, else disc.iso in the current folder.
using System;
using System.Diagnostics;
using System.IO;
using DiscUtils.Iso9660;

namespace IMAPI2FS
{
    [Flags]
    public enum FsiFileSystems
    {
        FsiFileSystemISO9660 = 1,
        FsiFileSystemJoliet = 2
    }

    public class FsiDirectoryItem
    {
        internal CDBuilder Builder = new CDBuilder();

        /// <summary>
        /// Adds fileData under path, from the image's root.
        /// </summary>
        public void AddFile(string path, Stream fileData)
        {
            Builder.AddFile(path, fileData);
        }
    }

    public class FileSystemImageResult
    {
        public Stream ImageStream { get; internal set; }
    }

    public class MsftFileSystemImage
    {
        public FsiFileSystems FileSystemsToCreate { get; set; }

        public FsiDirectoryItem Root { get; } = new FsiDirectoryItem();

        public FileSystemImageResult CreateResultImage()
        {
            Root.Builder.UseJoliet = FileSystemsToCreate.HasFlag(FsiFileSystems.FsiFileSystemJoliet);
            return new FileSystemImageResult { ImageStream = Root.Builder.Build() };
        }
    }
}

namespace IMAPI2
{
    public delegate void DDiscFormat2DataEvents_UpdateEventHandler(object @object, object progress);

    public class MsftDiscMaster2
    {
        /// <summary>
        /// Lists one recorder, whose id is the path of the file that stands for its disc.
        /// </summary>
        public string this[int index]
        {
            get { return new string[] { Environment.GetEnvironmentVariable("BURN_DISC") ?? "disc.iso" }[index]; }
        }
    }

    public class MsftDiscRecorder2
    {
        internal string DiscPath;

        public void InitializeDiscRecorder(string recorderUniqueId)
        {
            DiscPath = recorderUniqueId;
        }
    }

    /// <summary>
    /// What Update hands on while writing; a blank disc starts at StartLba 0.
    /// </summary>
    public class DiscFormat2DataEventArgs
    {
        public int CurrentAction { get; internal set; }
        public int ElapsedTime { get; internal set; }
        public int TotalTime { get; internal set; }
        public int StartLba { get; internal set; }
        public int SectorCount { get; internal set; }
        public int LastWrittenLba { get; internal set; }
    }

    public class MsftDiscFormat2Data
    {
        private const int SectorSize = 2048;

        public MsftDiscRecorder2 Recorder { get; set; }

        public string ClientName { get; set; }

        public event DDiscFormat2DataEvents_UpdateEventHandler Update;

        /// <summary>
        /// Copies data to the recorder's disc file 32 sectors at a time, raising Update for each
        /// stage and after each chunk.
        /// </summary>
        public void Write(Stream data)
        {
            Stopwatch watch = Stopwatch.StartNew();
            DiscFormat2DataEventArgs progress = new DiscFormat2DataEventArgs();
            progress.SectorCount = (int)((data.Length + SectorSize - 1) / SectorSize);
            Raise(progress, 0, watch);
            Raise(progress, 2, watch);
            using (FileStream disc = File.Create(Recorder.DiscPath))
            {
                byte[] chunk = new byte[32 * SectorSize];
                int read;
                while ((read = data.ReadAtLeast(chunk, chunk.Length, false)) > 0)
                {
                    disc.Write(chunk, 0, read);
                    progress.LastWrittenLba = progress.StartLba + (int)((disc.Length + SectorSize - 1) / SectorSize);
                    Raise(progress, 4, watch);
                }
            }
            Raise(progress, 5, watch);
            Raise(progress, 6, watch);
        }

        private void Raise(DiscFormat2DataEventArgs progress, int action, Stopwatch watch)
        {
            int written = progress.LastWrittenLba - progress.StartLba;
            progress.CurrentAction = action;
            progress.ElapsedTime = (int)watch.Elapsed.TotalSeconds;
            progress.TotalTime = written == 0 ? 0 : progress.ElapsedTime * progress.SectorCount / written;
            Update?.Invoke(this, progress);
        }
    }
}
