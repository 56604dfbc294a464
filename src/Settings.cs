/*
 * Plain field classes that JavaScriptSerializer fills from launcher.json and from the manifest.
 * The lowercase field names must match the JSON keys exactly, and keys missing from the JSON leave
 * their fields null or 0.
 */
using System.Collections.Generic;

namespace Launcher
{
    // Данные launcher.json и манифеста; имена полей — как в JSON.
    internal sealed class Settings
    {
        public string baseUrl;
        public string gameRoot;
        public string lastSync;
    }

    internal sealed class Manifest
    {
        public string version;
        public string news;
        public string gameExe;
        public LauncherInfo launcher;
        public List<FileEntry> files;
    }

    internal sealed class LauncherInfo
    {
        public string version;
        public string url;
        public string sha256;
    }

    internal sealed class FileEntry
    {
        public string path;
        public long size;
        public string sha256;
    }
}
