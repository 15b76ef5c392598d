/*
 * Lets the user pick a patch package hosted on an FTPS server and download its files into a folder
 * next to the application, then optionally launch the installer found there. The constructor
 * starts two things at once: a background scan of registry and Steam folders for installed games,
 * and the FTP connection. LoadPatchList waits for both, keeps only the server folders whose names
 * match a known game tag, and fills the automatic and manual game dropdowns. Each dropdown's
 * selection handlers walk the server's tag/version/type folder tree, and both paths end in
 * SetSelectedPatch, whose result drives the download panel. Server listings are cached in static
 * dictionaries for the life of the process, and _downloadCancelToken marks a running download for
 * DownloadSelectedPatch, OnClosing and CancelDownload.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Media;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Resources;
using FluentFTP;
using Microsoft.Win32;

namespace HF_Patch_Downloader
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// GameTag must equal a top-level folder name on the server, because LoadPatchList matches
        /// on it exactly. Each RegistrySubkey entry is read under HKEY_CURRENT_USER\SOFTWARE.
        /// RelativeExeFilenames are paths relative to the game folder, and a match on any one of
        /// them identifies an install. Records compare by value, but every instance used as a
        /// dictionary or lookup key comes from _AllPatches, so keys line up.
        /// </summary>
        private record HfPatchInfo(string GameTag, string GameDisplayName, string[] RegistrySubkey, string[] RelativeExeFilenames);

        /// <summary>
        /// One subfolder of a Steam library, with every .exe below it stored as a path relative to
        /// GamePath, so it can be compared directly against HfPatchInfo.RelativeExeFilenames.
        /// </summary>
        private record SteamGameInfo(string GamePath, string[] RelativeExeFilenames);

        /// <summary>
        /// Every game the tool knows about. Only entries whose GameTag also appears on the server
        /// are offered to the user. Entries with an empty registry array can only be detected
        /// through the Steam scan or picked by hand with the browse button.
        /// </summary>
        private static readonly HfPatchInfo[] _AllPatches =
        {
            new("KK", "Koikatsu", new[] { @"illusion\Koikatu\Koikatu", @"illusion\Koikatsu\Koikatsu Party" }, new[] { @"Koikatu.exe", @"Koikatsu Party.exe" }),
            new("KKS", "Koikatsu Sunshine", new[] { @"illusion\KoikatsuSunshine\KoikatsuSunshine" }, new[] { @"KoikatsuSunshine.exe" }),
            new("EC", "EmotionCreators", new[] { @"illusion\EmotionCreators\EmotionCreators" }, new[] { @"EmotionCreators.exe" }),
            new("AI", "AI-Shoujo", new[] { @"illusion\AI-Syoujyo\AI-Syoujyo", @"illusion\AI-Shoujo\AI-Shoujo" }, new[] { @"AI-Syoujyo.exe", @"AI-Shoujo.exe" } ),
            new("HS2", "Honey Select 2", new[] { @"illusion\HoneySelect2\HoneySelect2", @"illusion\HoneySelect2_Steam\HoneySelect2_Steam" }, new[] { @"HoneySelect2.exe" }),
            new("RG", "RoomGirl", new[] { @"illusion\RoomGirl\RoomGirl" }, new[] { @"RoomGirl.exe" }),
            new("HC", "HoneyCome", new[] { @"ILLGAMES\HoneyCome" }, new[] { @"HoneyCome.exe", @"HoneyComeccp.exe" }),
            new("DC", "DigitalCraft", new[] { @"ILLGAMES\DigitalCraft" }, new[] { @"DigitalCraft\DigitalCraft.exe" }),
            new("SVS", "SamabakeScramble", new[] { @"ILLGAMES\SamabakeScramble", @"ILLGAMES\SamabakeScramble_STEAM" }, new[] { @"SamabakeScramble.exe" }),
            new("AC", "Aicomi", new[] { @"ILLGAMES\Aicomi" }, new[] { @"Aicomi.exe" }),
            new("AGH", "Houkago Rinkan Chuudoku", Array.Empty<string>(), new[] { @"AGH.exe" }),
            new("IO", "Insult Order", Array.Empty<string>(), new[] { @"IO.exe" }),
            new("SIH", "SummerInHeat", Array.Empty<string>(), new[] { @"『夏のサカり』起動ランチャー.exe", @"SummerInHeat.exe" }),
            new("VRK", "VR Kanojo (original)", new[] { @"illusion\VR_Kanojo" }, new[] { "VR_Kanojo.exe" }),
            new("DatsuiJanken", "Datsui Janken", Array.Empty<string>(), new[] { "DatsuiJanken.exe" }),
            new("KKLB", "KoiKoi Love Blossoms", Array.Empty<string>(), new[] { "KoiKoiMonogatari.exe" }),
        };

        /// <summary>
        /// Filled once by LoadPatchList in the order the server lists its root folders. It is the
        /// set that the dropdowns and the browse button draw from.
        /// </summary>
        private readonly List<HfPatchInfo> _availablePatches = new();

        private readonly AsyncFtpClient _ftp;
        /// <summary>
        /// Started in the constructor and awaited in LoadPatchList, so the connection handshake
        /// overlaps with building the window.
        /// </summary>
        private readonly Task _ftpConnectTask;
        /// <summary>
        /// The result of the background install scan: each patch maps to zero or more game folders,
        /// already de-duplicated and sorted.
        /// </summary>
        private readonly Task<ILookup<HfPatchInfo, string>> _listAllGamesTask;

        /// <summary>
        /// These three names are compared against the last path segment of each type folder on the
        /// server, both when picking a type automatically and when labelling the manual type
        /// dropdown.
        /// </summary>
        private const string PatchTypeFull = "Full";
        private const string PatchTypeLight = "Light";
        private const string PatchTypeMinimal = "Minimal";

        /// <summary>
        /// The scan and the connect both start before InitializeComponent, so slow disk or network
        /// work runs while the XAML loads. LoadPatchList is then called without being awaited; as
        /// an async void method it handles its own errors.
        /// </summary>
        public MainWindow()
        {
            // Runs on the thread pool because it walks the registry and recursively lists every
            // Steam game folder, which can take a while.
            _listAllGamesTask = Task.Run(ListAllInstalledGames);

            // Implicit TLS on port 990 with binary transfers. FluentFTP's retry setting lets
            // failed transfers be tried again up to five times before DownloadSelectedPatch sees
            // them as failed.
            _ftp = new AsyncFtpClient("pixeldrain.com", "YOUR_FTP_USER", "", 990, new FtpConfig
            {
                EncryptionMode = FtpEncryptionMode.Implicit,
                DownloadDataType = FtpDataType.Binary,
                RetryAttempts = 5,
                BulkListing = true,
            });
            _ftpConnectTask = _ftp.Connect();

            InitializeComponent();

            LoadPatchList();

            // The file version goes into the window title. Without the attribute, the title is
            // left as it is.
            var versionStr = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
            if (versionStr != null)
            {
                var parts = versionStr.Split('.');
                // Chop off .0 and .0.0 if they are present, but not e.g. 1.0
                int count = parts.Length;
                for (; count > 2 && parts[count - 1] == "0"; count--)
                {
                }
                Title += " v" + string.Join('.', parts.Take(count));
            }
        }

        /// <summary>
        /// Disables hit testing on the whole window and shows a wait cursor so the user cannot
        /// change selections during an async step. Each handler that locks also unlocks in its
        /// finally block.
        /// </summary>
        private void SetInterfaceLock(bool locked)
        {
            if (locked)
            {
                IsHitTestVisible = false;

                Mouse.OverrideCursor = Cursors.Wait;
            }
            else
            {
                IsHitTestVisible = true;

                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Shows the full exception text in a modal box. When fatal is true the window closes
        /// afterwards, which the selection handlers use because the UI state cannot be trusted
        /// after they fail.
        /// </summary>
        private void OnUnexpectedError(Exception e, bool fatal)
        {
            MessageBox.Show(this,
                $"Encountered an unexpected error, ensure that your network connection is stable and that this application is not being blocked.\n\n" +
                $"Error details: {e.ToStringDemystified()}",
                "HF Patch downloader",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            if (fatal)
                Close();
        }

        /// <summary>
        /// Releases the FTP client once the window has closed. OnClosing may already have cancelled
        /// a running download by then.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _ftp.Dispose();
            base.OnClosed(e);
        }

        /// <summary>
        /// Builds the SteamGameInfo list once and shares it across every patch, so the Steam
        /// folders are walked only once. Each patch's folders from FindGameInstallDirs are
        /// de-duplicated case-insensitively and sorted, then flattened into a lookup keyed by
        /// patch. A patch with no installs simply has no key.
        /// </summary>
        private static ILookup<HfPatchInfo, string> ListAllInstalledGames()
        {
            // Treats every immediate subdirectory of each location returned by
            // SteamHelper.FindSteamAppsLocations as one game. Its .exe files are found
            // recursively, and the folder prefix plus separator is cut off each path, turning
            // C:\lib\Game\sub\x.exe into sub\x.exe.
            var steamList = SteamHelper.FindSteamAppsLocations()
                .SelectMany(Directory.GetDirectories)
                .Select(dirPath => new SteamGameInfo(dirPath, Directory.GetFiles(dirPath, "*.exe", SearchOption.AllDirectories)
                                                                       .Select(ep => ep.Substring(dirPath.Length + 1)).ToArray()))
                .ToList();

            var searchResult = _AllPatches.Select(patch => new
            {
                patch,
                gameDirs = FindGameInstallDirs(patch, steamList)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .ToList(),
            });
            return searchResult.SelectMany(x => x.gameDirs.Select(gameDir => new
                                  {
                                      x.patch,
                                      gameDir,
                                  })).ToLookup(x => x.patch, x => x.gameDir);
        }

        /// <summary>
        /// The startup sequence. It waits for the connection, lists the server root, keeps the
        /// known tags, fills the manual dropdown, then waits for the install scan and fills the
        /// automatic dropdown. Any unexpected failure is treated as fatal. The interface stays
        /// locked until the finally block runs.
        /// </summary>
        private async void LoadPatchList()
        {
            try
            {
                SetInterfaceLock(true);
                // Resets the download panel to its "nothing selected" state before any list is
                // filled.
                ClearSelectedPatch();

                try
                {
                    // Connection errors only surface here, because the connect task was started in
                    // the constructor without being observed.
                    await _ftpConnectTask;
                }
                catch (FluentFTP.Exceptions.FtpAuthenticationException ex) when (ex.CompletionCode == "530")
                {
                    if (MessageBox.Show(this, "Failed to authenticate with the download server!\n\n" +
                                              "This application is most likely outdated, check for a new version on JalroRel's Patreon page.\n\n" +
                                              "If you are using the latest version, make sure that you are connected to the internet, and that this tool is not being blocked by your antivirus or firewall (allow traffic on port 990).\n" +
                                              "If your ISP is blocking the connection then you may need to use a VPN.\n\n" +
                                              "Do you want to open this tool's Patreon page to check for updates?",
                            "HF Patch downloader",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Error) == MessageBoxResult.Yes)
                    {
                        Process.Start(new ProcessStartInfo("https://www.patreon.com/SolreZa/posts/hf-patch-v1-0-1-143186222") { UseShellExecute = true });
                    }
                    Close();
                    return;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Failed to connect to the download server!\n\n" +
                                          "Make sure that you are connected to the internet, and that this tool is not being blocked by your antivirus or firewall (allow traffic on port 990).\n" +
                                          "If your ISP is blocking the connection then you may need to use a VPN.\n\n" +
                                          $"Error details: {ex.Message}",
                        "HF Patch downloader",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    Close();
                    return;
                }

                // The root listing holds one folder per game tag. Names with no matching entry in
                // _AllPatches are ignored, and the order of _availablePatches follows the server.
                var serverDirElements = await _ftp.GetNameListing();
                foreach (var patch in serverDirElements)
                {
                    var patchInfo = _AllPatches.FirstOrDefault(y => y.GameTag == patch);
                    if (patchInfo != null)
                        _availablePatches.Add(patchInfo);
                }

                ManualGameDropdown.Items.Clear();
                // Index 0 is a plain string rather than a ComboBoxItem, so the selection handlers'
                // pattern checks fail on it and they show their "select a game" state.
                ManualGameDropdown.Items.Add("Select a game...");
                foreach (var patchInfo in _availablePatches)
                {
                    ManualGameDropdown.Items.Add(new ComboBoxItem
                    {
                        Content = $"{patchInfo.GameTag} HF Patch ({patchInfo.GameDisplayName})",
                        Tag = patchInfo
                    });
                }
                // Setting the index raises ManualGameDropdown_OnSelectionChanged right away, which
                // fills the version dropdown for the placeholder.
                ManualGameDropdown.SelectedIndex = 0;

                AutoGameDropdown.Items.Clear();
                AutoGameDropdown.Items.Add("Select a game...");
                // Awaited only after the manual list is filled, so manual mode is populated even
                // while the disk scan is still running.
                var gamePaths = await _listAllGamesTask;
                foreach (var patchInfo in _availablePatches)
                {
                    // Indexing an ILookup with a key it lacks yields an empty sequence, so games
                    // with no detected install add no rows.
                    foreach (var gamePath in gamePaths[patchInfo])
                    {
                        AutoGameDropdown.Items.Add(new ComboBoxItem
                        {
                            Content = $"{patchInfo.GameDisplayName} in {gamePath}",
                            Tag = Tuple.Create(patchInfo, gamePath)
                        });
                    }
                }
                AutoGameDropdown.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                OnUnexpectedError(ex, true);
            }
            finally
            {
                SetInterfaceLock(false);
            }
        }

        /// <summary>
        /// Static caches keyed by patch and by server path. They are never cleared, so listings
        /// fetched once are reused until the process ends.
        /// </summary>
        private static readonly Dictionary<HfPatchInfo, string[]> _GetOrderedPatchVersionsCache = new();
        private static readonly Dictionary<string, string[]> _GetPatchTypesCache = new();

        /// <summary>
        /// A lazy iterator that yields registry install folders first, then matching Steam folders.
        /// The same folder can appear more than once, for example once per matching exe name, and
        /// ListAllInstalledGames removes the repeats.
        /// </summary>
        private static IEnumerable<string> FindGameInstallDirs(HfPatchInfo patch, List<SteamGameInfo> steamList)
        {
            var searchLocations = new List<string>();
            foreach (var registrySubkey in patch.RegistrySubkey)
            {
                // Registry.GetValue returns null when the key or value is missing, and those nulls
                // are filtered out below. Both the game's own install value and the patch's own
                // value are checked.
                searchLocations.Add(Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\" + registrySubkey, "INSTALLDIR", null) as string);
                searchLocations.Add(Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\" + registrySubkey, "INSTALLDIR_HFP", null) as string);
            }

            foreach (var installLocation in searchLocations.Where(x => x is not null).Distinct().OrderBy(x => x))
            {
                if (Directory.Exists(installLocation))
                {
                    foreach (var relativeExeFilename in patch.RelativeExeFilenames)
                    {
                        // A folder counts only if one of the patch's expected executables exists
                        // under it, so stale registry entries pointing at deleted installs are
                        // skipped.
                        var gameDir = Path.GetFullPath(installLocation);
                        var exeFilename = Path.Combine(gameDir, relativeExeFilename);
                        if (File.Exists(exeFilename))
                            yield return gameDir;
                    }
                }
            }

            foreach (var game in steamList)
            {
                // Matches if any expected relative exe path equals any exe found in the Steam
                // folder, ignoring case. A nested entry such as a subfolder\name.exe form
                // therefore has to appear at that same relative position.
                if (patch.RelativeExeFilenames.Intersect(game.RelativeExeFilenames, StringComparer.OrdinalIgnoreCase).Any())
                {
                    yield return game.GamePath;
                }
            }
        }

        /// <summary>
        /// Automatic mode. It reads the installed patch version from the game folder, compares it
        /// with the newest version on the server, and picks the smallest suitable download type.
        /// The text it builds is shown in AutoVersionInstalled, and SetSelectedPatch is called with
        /// the game folder so the installer can target it.
        /// </summary>
        private async void AutoGameDropdown_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (!IsInitialized) return;

                ClearSelectedPatch();

                if (AutoGameDropdown.SelectedItem is ComboBoxItem { Tag: Tuple<HfPatchInfo, string> installedGameInfo })
                {
                    SetInterfaceLock(true);

                    AutoVersionInstalled.Text = "Collecting information...";
                    var gameDir = installedGameInfo.Item2;

                    // The server listing starts before the local version file is read, so the two
                    // waits overlap.
                    var orderedVersionsTask = GetOrderedPatchVersions(installedGameInfo.Item1);

                    string currentVersionStr = null;
                    var versionPath = Path.Combine(gameDir, "version");
                    if (File.Exists(versionPath))
                    {
                        var versionContents = await File.ReadAllTextAsync(versionPath);
                        // Takes the numeric part of text like "HF Patch v1.2.3". When nothing
                        // matches, Groups[1].Value is an empty string, which the next check treats
                        // as not installed.
                        currentVersionStr = Regex.Match(versionContents, @"HF Patch v(\d+(\.\d+){1,3})").Groups[1].Value;
                    }
                    
                    var sb = new StringBuilder();
                    if (string.IsNullOrWhiteSpace(currentVersionStr))
                        sb.AppendLine("HF Patch is not installed or the installed version is very old.");
                    else
                        sb.AppendLine($"Currently installed version: HF Patch v{currentVersionStr}");
                    sb.AppendLine();

                    var serverVersions = await orderedVersionsTask;
                    // GetOrderedPatchVersions sorts newest first, so the first entry is the
                    // latest. An empty list gives null here.
                    var latestVersionStr = serverVersions.FirstOrDefault();
                    if (string.IsNullOrWhiteSpace(latestVersionStr))
                    {
                        sb.Append("No available HF Patch versions were found for this game.");
                    }
                    else
                    {
                        // Version folder names can carry extra text, so only the first numeric run
                        // is parsed, for example "v1.12" gives 1.12.
                        var latestVersionOnlyStr = Regex.Match(latestVersionStr, @"(\d+(\.\d+){1,3})").Groups[1].Value;
                        sb.AppendLine($"The latest available version: HF Patch {latestVersionStr}");
                        sb.AppendLine();
                        var currentVersion = string.IsNullOrWhiteSpace(currentVersionStr) ? null : Version.Parse(currentVersionStr);
                        var latestVersion = Version.Parse(latestVersionOnlyStr);

                        // Version overloads == to compare by value. A null currentVersion never
                        // equals the parsed latest version.
                        if (currentVersion == latestVersion)
                        {
                            sb.Append("You already have the latest version installed.");
                        }
                        else
                        {
                            sb.Append("The latest version will be downloaded. If you'd like to get an older version, use the manual mode.");

                            // Worked example. Going from 1.5 to 1.12 gives needsFull false,
                            // because 15 is not below 12, and canBeMinimal false, because 10 is
                            // not above 12, so Light is chosen. Going from 1.9 to 1.12 gives 14
                            // above 12, so Minimal is allowed. Going from 2.0 to 3.1 forces Full.
                            var needsFull = currentVersion == null 
                                            // Different major version always requires a full download
                                            || currentVersion.Major != latestVersion.Major
                                            // If the installed version is way out of date, force a full download
                                            || currentVersion.Minor + 10 < latestVersion.Minor;
                            var canBeMinimal = currentVersion != null 
                                               // Same major always allows minimal patches
                                               && currentVersion.Major == latestVersion.Major 
                                               // If the installed version is only off by a bit, allow minimal patch
                                               && currentVersion.Minor + 5 > latestVersion.Minor;

                            // Listing entries may be full server paths, so each is reduced with
                            // Path.GetFileName before it is compared to the type names.
                            var latestPatchTypes = await GetPatchTypes(installedGameInfo.Item1, latestVersionStr);
                            var hasFullType = latestPatchTypes.Any(x => Path.GetFileName(x) == PatchTypeFull);
                            var hasLightType = latestPatchTypes.Any(x => Path.GetFileName(x) == PatchTypeLight);
                            var hasMinimalType = latestPatchTypes.Any(x => Path.GetFileName(x) == PatchTypeMinimal);

                            string typeName;
                            // Preference order is Minimal, then Light, then Full, then whatever
                            // type is listed first. With no types at all, the exception goes to
                            // the fatal error handler.
                            if (!needsFull && canBeMinimal && hasMinimalType)
                                typeName = PatchTypeMinimal;
                            else if (!needsFull && hasLightType)
                                typeName = PatchTypeLight;
                            else if (hasFullType)
                                typeName = PatchTypeFull;
                            else
                                typeName = latestPatchTypes.Select(Path.GetFileName).FirstOrDefault() ?? throw new InvalidOperationException("No available download types found for latest version.");

                            await SetSelectedPatch(installedGameInfo.Item1, latestVersionStr, typeName, gameDir);
                        }
                    }

                    AutoVersionInstalled.Text = sb.ToString();
                }
                else
                {
                    // Reached when the placeholder row is selected, including right after the list
                    // is refilled.
                    AutoVersionInstalled.Text = "Select a game above to see version information.";
                }
            }
            catch (Exception ex)
            {
                OnUnexpectedError(ex, true);
            }
            finally
            {
                SetInterfaceLock(false);
            }
        }

        /// <summary>
        /// Lets the user point at a game executable that the scan missed. The exe file name is
        /// compared against the patches the server offers, and the dropdown entry for its folder is
        /// selected or created, which triggers the automatic-mode handler.
        /// </summary>
        private void AutoBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Title = "Select game executable",
                Filter = "Game Executable|*.exe",
                CheckFileExists = true,
                CheckPathExists = true,
                Multiselect = false
            };
            if (openFileDialog.ShowDialog(this) != true)
                return;

            var exePath = Path.GetFullPath(openFileDialog.FileName);
            // Only the file name is compared, ignoring case. Only patches present on the server
            // can match.
            var matchingPatch = _availablePatches.FirstOrDefault(x => x.RelativeExeFilenames.Any(y => string.Equals(y, Path.GetFileName(exePath), StringComparison.OrdinalIgnoreCase)));
            if(matchingPatch != null)
            {
                var gamePath = Path.GetDirectoryName(exePath);

                // Check if game path was already discovered and just select it
                var existingEntry = AutoGameDropdown.Items.OfType<ComboBoxItem>().FirstOrDefault(x => string.Equals((x.Tag as Tuple<HfPatchInfo, string>)?.Item2, gamePath, StringComparison.OrdinalIgnoreCase));
                if (existingEntry != null)
                {
                    AutoGameDropdown.SelectedItem = existingEntry;
                }
                else
                {
                    AutoGameDropdown.Items.Add(new ComboBoxItem
                    {
                        Content = $"{matchingPatch.GameDisplayName} in {gamePath}",
                        Tag = Tuple.Create(matchingPatch, gamePath),
                    });
                    // Selecting the new last item raises AutoGameDropdown_OnSelectionChanged for
                    // it.
                    AutoGameDropdown.SelectedIndex = AutoGameDropdown.Items.Count - 1;
                }
            }
            else
            {
                MessageBox.Show(this, "The selected executable does not match any supported games.", "HF Patch downloader", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// First step of manual mode. It fills the version dropdown for the chosen game. Each
        /// version row's Tag holds the patch, and that is what the version handler matches on.
        /// </summary>
        private async void ManualGameDropdown_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (!IsInitialized) return;

                ManualVersionDropdown.Items.Clear();

                if (ManualGameDropdown.SelectedItem is ComboBoxItem { Tag: HfPatchInfo patchInfo })
                {
                    SetInterfaceLock(true);

                    var orderedVersions = await GetOrderedPatchVersions(patchInfo);
                    if (orderedVersions.Length == 0)
                    {
                        ManualVersionDropdown.Items.Add("No downloads were found for this game");
                    }
                    else
                    {
                        foreach (var version in orderedVersions)
                        {
                            ManualVersionDropdown.Items.Add(new ComboBoxItem
                            {
                                Content = version,
                                Tag = patchInfo
                            });
                        }
                    }
                }
                else
                {
                    ManualVersionDropdown.Items.Add("Select a game first");
                }

                // Selecting index 0 raises ManualVersionDropdown_OnSelectionChanged, cascading to
                // the type list. When the first row is a plain message string, the next level
                // shows its own placeholder.
                ManualVersionDropdown.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                OnUnexpectedError(ex, true);
            }
            finally
            {
                SetInterfaceLock(false);
            }
        }

        /// <summary>
        /// Lists the game's tag folder on the server, drops the search index file, and sorts the
        /// remaining names newest first by their numeric part. The result is cached per patch.
        /// </summary>
        private async Task<string[]> GetOrderedPatchVersions(HfPatchInfo patchInfo)
        {
            if (_GetOrderedPatchVersionsCache.TryGetValue(patchInfo, out var names))
                return names;

            var serverVersions = await _ftp.GetNameListing("/" + patchInfo.GameTag);
            // A null listing is stored as an empty array, so callers can test Length or
            // FirstOrDefault without a null check.
            if (serverVersions == null) 
                names = Array.Empty<string>();
            else
                names = serverVersions.Select(Path.GetFileName)
                    .OfType<string>()
                    .Where(x => x != ".search_index.gz")
                    .OrderByDescending(x =>
                    {
                        // Sorts as versions, not text, so "1.10" ranks above "1.9". Names with no
                        // parsable number get version 0.0 and sink to the end.
                        if (Version.TryParse(Regex.Match(x, @"\d+(\.\d+){1,3}").Value, out var version))
                            return version;
                        return new Version();
                    })
                    .ToArray();

            _GetOrderedPatchVersionsCache[patchInfo] = names;
            return names;
        }

        /// <summary>
        /// Lists the type folders of one version and caches them by server path. patchVersion is
        /// whatever the version row's Content holds, turned into text by the concatenation. Entries
        /// are returned as listed, so callers apply Path.GetFileName to them.
        /// </summary>
        private async Task<string[]> GetPatchTypes(HfPatchInfo patchInfo, object patchVersion)
        {
            var path = "/" + patchInfo.GameTag + "/" + patchVersion;

            if (_GetPatchTypesCache.TryGetValue(path, out var names))
                return names;

            var serverTypes = await _ftp.GetNameListing(path);
            names = serverTypes.Where(x => x != ".search_index.gz").ToArray();

            _GetPatchTypesCache[path] = names;
            return names;
        }

        /// <summary>
        /// Second step of manual mode. It fills the type dropdown with friendly labels while each
        /// row's Tag keeps the raw listing entry. Both requirements come from this: the version row
        /// must be a ComboBoxItem tagged with its patch, and the game and version must be known.
        /// </summary>
        private async void ManualVersionDropdown_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (!IsInitialized) return;

                ManualTypeDropdown.Items.Clear();

                if (ManualVersionDropdown.SelectedItem is ComboBoxItem { Tag: HfPatchInfo patchInfo } combo)
                {
                    SetInterfaceLock(true);

                    var patchTypes = await GetPatchTypes(patchInfo, combo.Content);
                    if (patchTypes.Length == 0)
                    {
                        ManualTypeDropdown.Items.Add("No download types were found for this version");
                    }
                    else
                    {
                        foreach (var type in patchTypes)
                        {
                            // Known type names get a descriptive label. Any other folder is shown
                            // under its own name.
                            var displayName = Path.GetFileName(type);
                            if (displayName == PatchTypeFull)
                                displayName = "Full - contains all features and extra content";
                            if (displayName == PatchTypeLight)
                                displayName = "Light - no extra character customization content";
                            if (displayName == PatchTypeMinimal)
                                displayName = "Minimal - only if a recent HF Patch is already installed";

                            ManualTypeDropdown.Items.Add(new ComboBoxItem
                            {
                                Content = displayName,
                                Tag = type
                            });
                        }
                    }
                }
                else
                {
                    ManualTypeDropdown.Items.Add("Select a game and patch version first");
                }

                // Selecting index 0 raises ManualTypeDropdown_OnSelectionChanged. For a real type
                // row that call selects the patch; for a placeholder it clears the selection.
                ManualTypeDropdown.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                OnUnexpectedError(ex, true);
            }
            finally
            {
                SetInterfaceLock(false);
            }
        }

        /// <summary>
        /// Last step of manual mode. It needs a real type row and a real version row. It passes no
        /// game folder, so the installer is started without a target directory.
        /// </summary>
        private async void ManualTypeDropdown_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (!IsInitialized) return;

                if (ManualTypeDropdown.SelectedItem is ComboBoxItem { Tag: string patchType } &&
                    ManualVersionDropdown.SelectedItem is ComboBoxItem { Tag: HfPatchInfo patchInfo } combo)
                {
                    SetInterfaceLock(true);

                    // The finally block still runs after this return and releases the interface
                    // lock.
                    await SetSelectedPatch(patchInfo, combo.Content.ToString() ?? "", Path.GetFileName(patchType), null);

                    return;
                }

                ClearSelectedPatch();
            }
            catch (Exception ex)
            {
                OnUnexpectedError(ex, true);
            }
            finally
            {
                SetInterfaceLock(false);
            }
        }

        /// <summary>
        /// Caches the listing result per type folder path, so switching back to an earlier
        /// selection makes no network call.
        /// </summary>
        private static readonly Dictionary<string, DownloadInfo> _SetSelectedPatchCache = new();

        /// <summary>
        /// Set only in automatic mode. StartPatchInstall passes it to the installer as its target
        /// folder.
        /// </summary>
        private string SelectedGameDirectory{ get; set; }
        
        private DownloadInfo _selectedPatch;
        /// <summary>
        /// Setting this property updates the whole selection panel. Downloading is enabled only
        /// when the chosen folder contains an .exe. The label and tooltip show the patch name and
        /// file list, and any shown download progress is hidden.
        /// </summary>
        private DownloadInfo SelectedPatch
        {
            get => _selectedPatch;
            set
            {
                _selectedPatch = value;

                var exe = value?.Files.FirstOrDefault(x => string.Equals(Path.GetExtension(x.Name), ".exe", StringComparison.OrdinalIgnoreCase));
                var canDownload = !string.IsNullOrWhiteSpace(exe?.Name);

                SelectionBox.IsEnabled = canDownload;

                if (canDownload)
                {
                    SelectionLabel.Text = value.DisplayName;
                    SelectionLabel.ToolTip = "Patch for " + value.Info.GameDisplayName + ".\n" +
                                             "Files to be downloaded:\n" +
                                             "  " + string.Join("\n  ", value.Files.Select(x => x.Name));
                }
                else
                {
                    SelectionLabel.Text = "Nothing to download, select a patch above.";
                    SelectionLabel.ToolTip = null;
                }

                DownloadingBox.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Files holds the server listing of the type folder. Their sizes feed both the size label
        /// and the progress totals during download.
        /// </summary>
        private record DownloadInfo(HfPatchInfo Info, string DisplayName, string Version, FtpListItem[] Files);

        /// <summary>
        /// Builds the server path /tag/version/type, lists it once, and totals the file sizes for
        /// the label. The result is stored in SelectedPatch and in the cache. The game folder is
        /// set before the early return, so a cache hit still records it.
        /// </summary>
        private async Task SetSelectedPatch(HfPatchInfo patchInfo, string versionName, string typeName, string selectedGameDirectory)
        {
            SelectedGameDirectory = selectedGameDirectory;
            var versionFtpDir = $"/{patchInfo.GameTag}/{versionName}/{typeName}";
            
            if (_SetSelectedPatchCache.TryGetValue(versionFtpDir, out var patch))
            {
                SelectedPatch = patch;
                return;
            }

            // Ignore the automatically added search cache file
            var contents = (await _ftp.GetListing(versionFtpDir)).Where(x => x.Name != ".search_index.gz").ToArray();
            var bytes = contents.Sum(x => x.Size);
            // Integer division. For 3.5 GiB, mb is 3584 and gb is 3, shown as "3GB". For 800 MiB,
            // gb is 0 and "800MB" is shown.
            var mb = bytes / 1024 / 1024;
            var gb = mb / 1024;
            
            SelectedPatch = new DownloadInfo(patchInfo, $"{patchInfo.GameTag} HF Patch {versionName} {typeName} ({(gb > 0 ? gb + "GB" : mb + "MB")})", versionName, contents);
            _SetSelectedPatchCache[versionFtpDir] = SelectedPatch;
        }

        /// <summary>
        /// Also hides the download panel, through the SelectedPatch setter.
        /// </summary>
        private void ClearSelectedPatch()
        {
            SelectedGameDirectory = null;
            SelectedPatch = null;
        }

        /// <summary>
        /// Opens the release page for the selected game tag and version in the default browser.
        /// Failures are reported but not fatal.
        /// </summary>
        private void OpenSelectedPatchReleaseNotes(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedPatch == null)
                    throw new InvalidOperationException("No patch is currently selected.");

                // Open github releases page for the game
                Process.Start(new ProcessStartInfo
                {
                    FileName = $"https://github.com/SolreZa/{SelectedPatch.Info.GameTag}-HF_Patch/releases/{SelectedPatch.Version}",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                OnUnexpectedError(ex, false);
            }
        }

        /// <summary>
        /// While a download runs, closing asks for confirmation. Choosing Cancel keeps the window
        /// open. Choosing OK cancels the token, which runs CancelDownload through the callback
        /// registered in DownloadSelectedPatch.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if(_downloadCancelToken != null && !_downloadCancelToken.IsCancellationRequested)
            {
                var result = MessageBox.Show(this, "A download is currently in progress. Are you sure you want to cancel the download and exit?", "HF Patch downloader", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (result != MessageBoxResult.OK)
                {
                    e.Cancel = true;
                }
                else
                {
                    _downloadCancelToken.Cancel();
                }
            }
            base.OnClosing(e);
        }

        /// <summary>
        /// Non-null only while DownloadSelectedPatch is running, so it doubles as the "download in
        /// progress" flag for closing and cancelling.
        /// </summary>
        private CancellationTokenSource _downloadCancelToken;
        /// <summary>
        /// Set at download start and read later by StartPatchInstall and BrowseDownloadFiles, so
        /// those act on the most recent download.
        /// </summary>
        private string _currentDownloadDirectory;

        /// <summary>
        /// Checks disk space, switches to the download panel, and downloads all files of the
        /// selected patch. Files that failed are retried once when only some of them failed. On
        /// success it marks completion and can start the installer. Cancellation and errors are
        /// handled through the token and the finally block.
        /// </summary>
        private async void DownloadSelectedPatch(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedPatch == null)
                    throw new InvalidOperationException("No patch is currently selected.");

                // The drive is the one holding the application folder, because the download folder
                // is created there.
                var driveInfo = new DriveInfo(Path.GetPathRoot(AppContext.BaseDirectory) ?? throw new InvalidOperationException("Could not determine application drive."));
                // Adds 1,000,000 bytes to the combined file size. For example, 2,000,000,000 bytes
                // of files require 2,001,000,000 free.
                var requiredSpace = SelectedPatch.Files.Sum(x => x.Size) + 1000000; // additional space for the extracted archive
                if (driveInfo.AvailableFreeSpace < requiredSpace)
                {
                    MessageBox.Show(this, $"Not enough disk space to download the selected patch. Free up some space and try again.\n\nRequired space: {requiredSpace / 1024 / 1024} MB.\nAvailable space: {driveInfo.AvailableFreeSpace / 1024 / 1024} MB.", "HF Patch downloader", MessageBoxButton.OK, MessageBoxImage.Error);
                    e.Handled = true;
                    return;
                }

                _downloadCancelToken = new CancellationTokenSource();
                // Any cancellation, whether from the button, closing the window or the error path,
                // updates the status text through CancelDownload.
                _downloadCancelToken.Token.Register(() => CancelDownload(sender, e));

                SelectionTabs.Visibility = Visibility.Hidden;
                SelectionBox.Visibility = Visibility.Hidden;
                DownloadingBox.Visibility = Visibility.Visible;
                // A negative byte count shows an indeterminate bar and resets the speed and time
                // samples from an earlier download.
                SetDownloadProgress(-1, 0, 0, false);

                // The folder is named after the tag and version, so downloading the same patch
                // again reuses it. FtpLocalExists.Overwrite replaces files already there.
                _currentDownloadDirectory = Path.Combine(AppContext.BaseDirectory, SelectedPatch.Info.GameTag + "_HF_Patch_" + SelectedPatch.Version);
                Directory.CreateDirectory(_currentDownloadDirectory);

                var result = await _ftp.DownloadFiles(_currentDownloadDirectory, SelectedPatch.Files.Select(x => x.FullName), FtpLocalExists.Overwrite, FtpVerify.Retry, FtpError.None, _downloadCancelToken.Token, new Progress<FtpProgress>(progress =>
                {
                    // Progress reports arriving after cancellation or completion are dropped, so
                    // they cannot overwrite the final status text.
                    if (_downloadCancelToken == null || _downloadCancelToken.IsCancellationRequested)
                        return;
                    var total = SelectedPatch.Files.Sum(x => x.Size);
                    // Bytes done are the sizes of the files before the current FileIndex plus the
                    // current file's transferred bytes. With files of 100 and 50 bytes and index 1
                    // at 20 bytes, done is 120 out of 150.
                    var done = SelectedPatch.Files.Take(progress.FileIndex).Sum(x => x.Size) + progress.TransferredBytes;
                    SetDownloadProgress(done, total, progress.TransferSpeed, false);
                }));

                var failed = result.Where(x => x.IsFailed).ToList();
                // A completely failed result and a partly failed result take different paths. An
                // empty result skips both and counts as success.
                if (result.Count > 0 && failed.Count > 0)
                {
                    if (result.Count != failed.Count)
                    {
                        // Try again in case of Only some failed to download files 
                        var result2 = await _ftp.DownloadFiles(_currentDownloadDirectory, failed.Select(x => x.RemotePath), FtpLocalExists.Overwrite, FtpVerify.Retry, FtpError.None, _downloadCancelToken.Token, new Progress<FtpProgress>(progress =>
                        {
                            if (_downloadCancelToken == null || _downloadCancelToken.IsCancellationRequested)
                                return;
                            // The retry's progress continues from the files that already
                            // succeeded. With a total of 150, 50 failed and 20 retried, it shows
                            // 150 - 50 + 20 = 120.
                            var total = SelectedPatch.Files.Sum(x => x.Size);
                            var failedSize = failed.Sum(x => x.Size);
                            var done = failed.Take(progress.FileIndex).Sum(x => x.Size) + progress.TransferredBytes;
                            SetDownloadProgress(total - failedSize + done, total, progress.TransferSpeed, false);
                        }));
                        // A second failure ends the attempt with an error. The token stays set, so
                        // the finally block returns to the selection panels.
                        var failedAgain = result2.Where(x => x.IsFailed).ToList();
                        if (failedAgain.Any())
                        {
                            DownloadingStatus.Text = "Some files failed to download. Try again later.";
                            DownloadingInProgressButtons.Visibility = Visibility.Hidden;
                            DownloadingProgress.Foreground = Brushes.OrangeRed;
                            MessageBox.Show(this, "Some files failed to download! You can retry the failed files by downloading the patch again.\n\n" +
                                                  "Make sure your internet connection is stable, use a wired connection instead of WiFi and try a different VPN server if you use one.\n\n" +
                                                  "If all else fails, try again later. Contact support with a screenshot of this error if it persists.\n\n" +
                                                  "- " + string.Join("\n- ", failedAgain.DistinctBy(x => x.Exception.Message).Select(x => x.Exception.Message)),
                                "HF Patch downloader", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }
                    else
                    {
                        DownloadingStatus.Text = "Download failed completely. Try again later.";
                        DownloadingInProgressButtons.Visibility = Visibility.Hidden;
                        DownloadingProgress.Foreground = Brushes.OrangeRed;
                        MessageBox.Show(this, "All files failed to download. Please try again later or contact support with a screenshot of this error.\n\n"
                                              + "- " + string.Join("\n- ", failed.DistinctBy(x => x.Exception.Message).Select(x => x.Exception.Message)), "HF Patch downloader", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                // Clearing the token before the finally block keeps the completed download panel
                // visible instead of switching back to selection.
                _downloadCancelToken = null;
                // Equal done and total bytes give 100 percent, and passing true lets the bar reach
                // 100 and shows the finished buttons.
                SetDownloadProgress(100, 100, 0, true);
                DownloadingProgress.Foreground = new SolidColorBrush(Color.FromRgb(175, 223, 165));

                if (AutoStartInstallToggle.IsChecked == true)
                    StartPatchInstall(sender, e);
            }
            catch (Exception ex)
            {
                // Cancelling here stops further progress updates and runs the registered
                // CancelDownload. Cancellation exceptions then return without an error box.
                if (_downloadCancelToken != null && !_downloadCancelToken.IsCancellationRequested)
                    _downloadCancelToken.Cancel();
                if (ex is TaskCanceledException or OperationCanceledException)
                    return;
                OnUnexpectedError(ex, false);
            }
            finally
            {
                // A download that failed or was cancelled goes back to the patch selection, so it can be downloaded again
                if (_downloadCancelToken != null)
                {
                    SelectionTabs.Visibility = Visibility.Visible;
                    SelectionBox.Visibility = Visibility.Visible;
                    DownloadingBox.Visibility = Visibility.Hidden;
                }
                _downloadCancelToken = null;
            }
        }

        /// <summary>
        /// Rolling windows of the last 15 speed and remaining-time readings. Averaging them smooths
        /// the status text between progress reports.
        /// </summary>
        private readonly Queue<double> _downloadSpeedSamples = new();
        private readonly Queue<double> _downloadEtaSamples = new();
        private const int DownloadSampleCount = 15;

        /// <summary>
        /// Updates the progress bar, buttons and status text. A negative bytesDone means the
        /// download is starting, and fullyFinished is passed only once all files are done.
        /// </summary>
        private void SetDownloadProgress(long bytesDone, long bytesTotal, double transferSpeed, bool fullyFinished)
        {
            // Percent of bytes done, rounded. For 120 of 150 bytes, this gives 80.
            var progressPercent = (int)Math.Round(100 * ((double)bytesDone / bytesTotal));
            var nominallyFinished = progressPercent >= 100;

            DownloadingProgress.IsIndeterminate = bytesDone < 0;
            // Capped at 99 until fullyFinished, so the bar never shows complete while the last
            // file is still being checked.
            DownloadingProgress.Value = Math.Clamp(progressPercent, 0, fullyFinished ? 100 : 99);
            DownloadingInProgressButtons.Visibility = fullyFinished ? Visibility.Hidden : Visibility.Visible;
            DownloadingFinishedButtons.Visibility = fullyFinished ? Visibility.Visible : Visibility.Hidden;

            string text;
            if (bytesDone < 0)
            {
                _downloadSpeedSamples.Clear();
                _downloadEtaSamples.Clear();
                text = "Starting the download...";
            }
            else if (nominallyFinished)
            {
                text = fullyFinished ? "Download complete! The patch was downloaded to:\n" + _currentDownloadDirectory : "Finishing the download...";
            }
            else
            {
                // Adds the current speed to its window and drops the oldest reading once there are
                // more than 15.
                _downloadSpeedSamples.Enqueue(transferSpeed);
                if (_downloadSpeedSamples.Count > DownloadSampleCount)
                    _downloadSpeedSamples.Dequeue();

                var averageSpeed = _downloadSpeedSamples.Average();

                var bytesRemaining = bytesTotal - bytesDone;
                // A zero average speed would divide by zero, so a 24-hour estimate is used for
                // that reading instead. Otherwise, 600 MB left at 10 MB/s gives 60 seconds.
                var etaInSeconds = averageSpeed <= 0 ? 24 * 60 * 60 : bytesRemaining / averageSpeed;

                _downloadEtaSamples.Enqueue(etaInSeconds);
                if (_downloadEtaSamples.Count > DownloadSampleCount)
                    _downloadEtaSamples.Dequeue();

                var etaAverage = TimeSpan.FromSeconds(_downloadEtaSamples.Average());
                // From one minute up, whole minutes are shown, so 60 seconds reads "1 minutes".
                // Below that, the seconds part is shown, so 45 seconds reads "45 seconds".
                var estText = etaAverage.TotalMinutes >= 1 ? $"{etaAverage.TotalMinutes:F0} minutes" : $"{etaAverage.Seconds:F0} seconds";
                text = $"Downloading at {ToHumanReadableSpeed(averageSpeed)} - {estText} remaining";
            }
            DownloadingStatus.Text = text;
        }

        /// <param name="speed">Bytes per seconds</param>
        private static string ToHumanReadableSpeed(double speed)
        {
            // Uses powers of 1024 and rounds with F0, so 1,572,864 bytes per second reads "2
            // MB/s". Negative speeds read "0 B/s".
            if (speed >= 1024 * 1024)
                return $"{speed / 1024 / 1024:F0} MB/s";
            if (speed >= 1024)
                return $"{speed / 1024:F0} KB/s";
            if (speed >= 0)
                return $"{speed:F0} B/s";
            return "0 B/s";
        }

        /// <summary>
        /// Used both as the Cancel button handler and as the token's cancellation callback. The
        /// IsCancellationRequested check means the callback, when triggered by the Cancel call,
        /// does not cancel again.
        /// </summary>
        private void CancelDownload(object sender, RoutedEventArgs e)
        {
            if (_downloadCancelToken != null && !_downloadCancelToken.IsCancellationRequested)
                _downloadCancelToken.Cancel();
            // Files that already finished stay on disk, and a later download into the same folder
            // overwrites them.
            DownloadingStatus.Text = "Download was cancelled. Files that fully finished downloading were not removed - you can resume downloading the patch later.";
            DownloadingInProgressButtons.Visibility = Visibility.Hidden;
            DownloadingProgress.Foreground = Brushes.OrangeRed;
        }

        /// <summary>
        /// Runs the first .exe found directly in the download folder through the shell. In
        /// automatic mode it adds a /DIR="folder" argument that points the installer at the
        /// detected game folder.
        /// </summary>
        private void StartPatchInstall(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only hit testing is blocked here, without the wait cursor, for the short moment
                // the process takes to start.
                IsHitTestVisible = false;

                if (Directory.Exists(_currentDownloadDirectory))
                {
                    // Only the top level of the folder is searched, not subfolders.
                    var exePath = Directory.GetFiles(_currentDownloadDirectory).FirstOrDefault(x => string.Equals(Path.GetExtension(x), ".exe", StringComparison.OrdinalIgnoreCase));
                    if (File.Exists(exePath))
                    {
                        var psi = new ProcessStartInfo
                        {
                            FileName = exePath,
                            UseShellExecute = true,
                        };
                        if (!string.IsNullOrWhiteSpace(SelectedGameDirectory))
                            psi.Arguments = "/DIR=\"" + SelectedGameDirectory + "\"";
                        Process.Start(psi);
                        return;
                    }
                }

                MessageBox.Show(this, "Could not find the installer executable in the downloaded files.", "HF Patch downloader", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                OnUnexpectedError(ex, false);
            }
            finally
            {
                IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// Opens the download folder in the shell's file browser, or reports that it is missing
        /// when it was never created or has been removed.
        /// </summary>
        private void BrowseDownloadFiles(object sender, RoutedEventArgs e)
        {
            try
            {
                IsHitTestVisible = false;
                if (Directory.Exists(_currentDownloadDirectory))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = _currentDownloadDirectory,
                        UseShellExecute = true
                    });
                }
                else
                {
                    MessageBox.Show(this, "The downloaded files could not be found.", "HF Patch downloader", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                OnUnexpectedError(ex, false);
            }
            finally
            {
                IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// Opens the link through the shell and marks the event handled, so the hyperlink does not
        /// try to navigate inside the window.
        /// </summary>
        private void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(e.Uri.ToString()) { UseShellExecute = true });
                e.Handled = true;
            }
            catch (Exception ex)
            {
                OnUnexpectedError(ex, false);
            }
        }

        /// <summary>
        /// Static, so the count is shared by every instance of the window and is never reset.
        /// </summary>
        private static int _bannerClickCounter;

        /// <summary>
        /// On each of the first ten left clicks on the banner, plays an embedded sound resource.
        /// Clicks one to nine pick one of five numbered sounds at random, and the tenth plays a
        /// fixed one. Later clicks only mark the event handled, and any failure is ignored.
        /// </summary>
        private void BannerImageMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ButtonState == MouseButtonState.Pressed && e.ChangedButton == MouseButton.Left)
                {
                    _bannerClickCounter++;
                    if (_bannerClickCounter <= 10)
                    {
                        // Random.Shared.Next(1, 6) returns 1 to 5, because the upper bound is
                        // exclusive.
                        var last = _bannerClickCounter == 10 ? "fu" : Random.Shared.Next(1, 6).ToString();
                        var uriString = $"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component//Resources/crelly_shock_{last}.wav";
                        var resourceInfo = Application.GetResourceStream(new Uri(uriString));
                        // The sound plays asynchronously, so the click handler returns at once.
                        var player = new SoundPlayer(resourceInfo!.Stream);
                        player.Play();
                    }

                    e.Handled = true;
                }
            }
            catch
            {
                // ignored
            }
        }
    }
}
