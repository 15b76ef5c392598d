using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace HF_Patch_Downloader
{
    /// <summary>
    /// Finds the Steam libraries installed on this PC
    /// </summary>
    internal static class SteamHelper
    {
        /// <summary>
        /// The existing steamapps\common folders of Steam's own folder and of every library listed in its libraryfolders.vdf
        /// </summary>
        public static IEnumerable<string> FindSteamAppsLocations()
        {
            // Null when the key or value is absent.
            var steamPath = Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Valve\Steam", "SteamPath", null) as string;
            if (string.IsNullOrWhiteSpace(steamPath))
                return Array.Empty<string>();

            // Steam's own folder is seeded so it is still searched when libraryfolders.vdf is
            // missing.
            var libraries = new List<string> { steamPath };
            var libraryFoldersPath = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
            if (File.Exists(libraryFoldersPath))
            {
                // Each library has a line like: "path"		"D:\\SteamLibrary"
                libraries.AddRange(Regex.Matches(File.ReadAllText(libraryFoldersPath), @"""path""\s+""(.*?)""")
                                        .Select(match => match.Groups[1].Value.Replace(@"\\", @"\")));
            }

            // Full paths make the same library from the registry and the vdf compare equal,
            // ignoring case. Folders that don't exist, like an unplugged drive's, are dropped.
            return libraries.Select(library => Path.GetFullPath(Path.Combine(library, "steamapps", "common")))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .Where(Directory.Exists)
                            .ToList();
        }
    }
}
