// Stand-in for the SharpZipLib build XBook was written against, whose namespace is SharpZipLib.Zip
// and whose FastZip has members the published package lacks (RootXPath, ExtractProgress). Only the
// members XBook calls; reading the archives is handed to the NuGet package SharpZipLib.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Core;
using Package = ICSharpCode.SharpZipLib.Zip;

namespace SharpZipLib.Zip
{
    public enum UseZip64 { Off, On, Dynamic }

    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(float percentComplete) { PercentComplete = percentComplete; }
        public float PercentComplete { get; private set; }
    }

    public class ZipEntry
    {
        internal ZipEntry(Package.ZipEntry entry) { Entry = entry; }
        internal Package.ZipEntry Entry { get; private set; }
        public string Name { get { return Entry.Name; } }
    }

    public class ZipFile : IEnumerable<ZipEntry>, IDisposable
    {
        readonly Package.ZipFile zip;

        public ZipFile(string name) { zip = new Package.ZipFile(name); }

        public int Count { get { return (int)zip.Count; } }
        public ZipEntry this[int index] { get { return new ZipEntry(zip[index]); } }
        internal Stream GetInputStream(ZipEntry entry) { return zip.GetInputStream(entry.Entry); }

        public IEnumerator<ZipEntry> GetEnumerator()
        {
            foreach (Package.ZipEntry entry in zip) yield return new ZipEntry(entry);
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Close() { zip.Close(); }
        public void Dispose() { Close(); }
    }

    public class FastZip
    {
        public UseZip64 UseZip64 { get; set; }
        public bool CreateEmptyDirectories { get; set; }
        public bool RestoreAttributesOnExtract { get; set; }
        public bool RestoreDateTimeOnExtract { get; set; }
        /// <summary>A folder in the archive whose contents are extracted in its place: "assets" puts assets/www/x at www/x.</summary>
        public string RootXPath { get; set; }
        public event EventHandler<ProgressEventArgs> ExtractProgress;

        /// <summary>Extracts the entries whose names match the filter (a null or empty filter takes all).</summary>
        public void ExtractZip(string zipFileName, string targetDirectory, string fileFilter)
        {
            var filter = string.IsNullOrEmpty(fileFilter) ? null : new NameFilter(fileFilter);
            string root = string.IsNullOrEmpty(RootXPath) ? "" : RootXPath.Trim('/') + "/";
            using (var zip = new ZipFile(zipFileName))
            {
                long total = 0, done = 0;
                foreach (var entry in zip) total += entry.Entry.Size;
                foreach (var entry in zip)
                {
                    string name = entry.Name;
                    if (name.StartsWith(root)) name = name.Substring(root.Length);
                    if (name.Length == 0 || (filter != null && !filter.IsMatch(name))) continue;
                    string path = Path.Combine(targetDirectory, name);
                    if (entry.Entry.IsDirectory)
                    {
                        if (CreateEmptyDirectories) Directory.CreateDirectory(path);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (var input = zip.GetInputStream(entry))
                    using (var output = File.Create(path))
                        input.CopyTo(output);
                    if (RestoreDateTimeOnExtract) File.SetLastWriteTime(path, entry.Entry.DateTime);
                    if (RestoreAttributesOnExtract && entry.Entry.HostSystem == 0 && entry.Entry.ExternalFileAttributes != -1)
                        File.SetAttributes(path, (FileAttributes)entry.Entry.ExternalFileAttributes | FileAttributes.Normal);
                    done += entry.Entry.Size;
                    if (ExtractProgress != null) ExtractProgress(this, new ProgressEventArgs(total == 0 ? 100f : 100f * done / total));
                }
            }
        }
    }
}
