/*
 * Drives a borderless launcher window that finds the game client folder, picks the server
 * endpoint, checks whether that server answers, edits the resolution stored in the client's
 * Option.mco file and starts the game. The constructor resolves the client folder first and
 * derives the game and option file paths from it, so every later step works from those fields. The
 * endpoint lives in _serverEndpoint. The settings screen can replace it and write it to the
 * registry and to launcher_config.json, which the resolver reads on the next start. Resolution
 * edits patch three fields at fixed byte offsets of Option.mco and keep all other bytes as read.
 * Launching ends running clients whose executable path starts with the client folder, starts a new
 * one aimed at the endpoint and closes the window.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace BrabeTro
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Key under HKEY_CURRENT_USER that both resolvers read and PersistServerEndpoint creates
        /// or opens for writing.
        /// </summary>
        private const string BradazaRegistryPath = @"Software\Bradaza";
        /// <summary>
        /// Launcher-specific value, read before the shared ServerIp value, so a saved launcher
        /// choice takes precedence.
        /// </summary>
        private const string LauncherServerIpValueName = "LauncherServerIp";
        private const string SharedServerIpValueName = "ServerIp";

        /// <summary>
        /// Each size appears twice. TryParseResolution maps the " (Wide)" suffix to mode 1 and the
        /// plain entry to mode 0, and ReloadOptionData builds these same strings back from the file
        /// so it can select the matching entry.
        /// </summary>
        private static readonly string[] SupportedResolutions =
        {
            "1024x768", "1024x768 (Wide)", "1152x864", "1152x864 (Wide)",
            "1280x720", "1280x720 (Wide)", "1280x768", "1280x768 (Wide)",
            "1280x800", "1280x800 (Wide)", "1280x960", "1280x960 (Wide)",
            "1280x1024", "1280x1024 (Wide)", "1360x768", "1360x768 (Wide)",
            "1366x768", "1366x768 (Wide)", "1600x900", "1600x900 (Wide)",
            "1600x1024", "1600x1024 (Wide)", "1680x1050", "1680x1050 (Wide)",
            "1920x1080", "1920x1080 (Wide)"
        };

        /// <summary>
        /// Hover and normal icons are loaded once per process and shared by every window instance.
        /// The mouse handlers only swap which one is shown.
        /// </summary>
        private static readonly BitmapImage _closeN = new BitmapImage(new Uri("pack://application:,,,/Resources/MClose_N.png"));
        private static readonly BitmapImage _closeH = new BitmapImage(new Uri("pack://application:,,,/Resources/MClose_H.png"));
        private static readonly BitmapImage _minimiseN = new BitmapImage(new Uri("pack://application:,,,/Resources/MMinimise_N.png"));
        private static readonly BitmapImage _minimiseH = new BitmapImage(new Uri("pack://application:,,,/Resources/MMinimise_H.png"));

        /// <summary>
        /// Set once in the constructor. The game path, both option paths, the config file location
        /// and the folder check in KillExistingGameProcesses all derive from it.
        /// </summary>
        private readonly string _clientDir;
        private readonly string _gamePath;
        private readonly string _primaryOptionPath;
        private readonly string _resSystemOptionPath;
        /// <summary>
        /// Current endpoint, used for both port checks and passed to the game with -i. It is
        /// replaced only through ApplyServerEndpoint.
        /// </summary>
        private string _serverEndpoint;
        /// <summary>
        /// Tracks the visible tab so the hover handlers leave the selected tab's highlight alone.
        /// </summary>
        private LauncherScreen _selectedScreen;

        /// <summary>
        /// Set only by the server tab click, which the constructor also calls.
        /// </summary>
        public Server SelectedServer { get; private set; }

        public MainWindow()
        {
            // Named controls exist only after this call, so every UI assignment below must come
            // after it.
            InitializeComponent();

            _clientDir = ResolveClientDirectory();
            _gamePath = Path.Combine(_clientDir, "Fiesta.bin");
            _primaryOptionPath = Path.Combine(_clientDir, "Option.mco");
            _resSystemOptionPath = Path.Combine(_clientDir, "ressystem", "Option.mco");
            // The endpoint resolver looks for launcher_config.json in the client folder, so the
            // folder has to be resolved first.
            _serverEndpoint = ResolveServerEndpoint(_clientDir);

            ResolutionComboBox.ItemsSource = SupportedResolutions;
            // Index 0 is the default until ReloadOptionData finds a value in Option.mco that
            // matches a list entry.
            ResolutionComboBox.SelectedIndex = 0;

            // Not persisted here, so starting the launcher never writes back a value it just read
            // from the environment, registry or file.
            ApplyServerEndpoint(_serverEndpoint, persist: false);
            OptionPathText.Text = "Option file: " + _primaryOptionPath;

            // Called with null arguments because the handler ignores them. It sets SelectedServer
            // and shows the home screen.
            BServer_MouseLeftButtonUp(null, null);
            SelectScreen(LauncherScreen.Home);
            // Fills the settings panel now, so the values are ready before the user opens that
            // tab.
            ReloadOptionData();
            // The port checks run after the window has loaded, so the window appears while they
            // wait.
            Loaded += async (_, _) => await RefreshServerStatusAsync();
        }

        /// <summary>
        /// Search order is the app folder if it holds Fiesta.bin, then BRADAZA_CLIENT_DIR, then
        /// the registry paths, then "client\game" and "client" under the app folder and every
        /// ancestor. The first folder holding Fiesta.bin wins. If none does, the app folder is
        /// returned anyway, and the launch and option checks then report the missing files.
        /// </summary>
        private static string ResolveClientDirectory()
        {
            var candidates = new List<string>();
            var appDir = AppDomain.CurrentDomain.BaseDirectory;

            // A client folder holding Fiesta.bin returns here before the environment variable or
            // the registry is read.
            if (File.Exists(Path.Combine(appDir, "Fiesta.bin")))
            {
                return appDir;
            }

            candidates.Add(appDir);

            var envDir = Environment.GetEnvironmentVariable("BRADAZA_CLIENT_DIR");
            if (!string.IsNullOrWhiteSpace(envDir))
            {
                candidates.Add(envDir.Trim());
            }

            // Any registry failure is swallowed. The search then goes on with the environment and
            // folder-walk candidates.
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(BradazaRegistryPath);
                var instanceDir = key?.GetValue("ClientInstallPath") as string;
                var sourceDir = key?.GetValue("ClientSourcePath") as string;
                var installRoot = key?.GetValue("InstallRoot") as string;

                if (!string.IsNullOrWhiteSpace(instanceDir))
                {
                    candidates.Add(instanceDir.Trim());
                }

                if (!string.IsNullOrWhiteSpace(sourceDir))
                {
                    candidates.Add(sourceDir.Trim());
                }

                if (!string.IsNullOrWhiteSpace(installRoot))
                {
                    var rootPath = installRoot.Trim();
                    // InstallRoot is tried as "client\game" before "client", the same order used
                    // for each ancestor below.
                    candidates.Add(Path.Combine(rootPath, "client", "game"));
                    candidates.Add(Path.Combine(rootPath, "client"));
                }
            }
            catch
            {
            }

            // Walks from the app folder up to the drive root. An app in "X\bin" adds
            // "X\bin\client\game", "X\bin\client", "X\client\game", "X\client" and so on.
            var dir = new DirectoryInfo(appDir);
            while (dir is not null)
            {
                candidates.Add(Path.Combine(dir.FullName, "client", "game"));
                candidates.Add(Path.Combine(dir.FullName, "client"));
                dir = dir.Parent;
            }

            // Candidates are trimmed and deduplicated case-insensitively, so a folder given by
            // both the registry and the walk is checked once, at its earliest position.
            foreach (var candidate in candidates
                         .Where(path => !string.IsNullOrWhiteSpace(path))
                         .Select(path => path.Trim())
                         .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (File.Exists(Path.Combine(candidate, "Fiesta.bin")))
                {
                    return candidate;
                }
            }

            return appDir;
        }

        /// <summary>
        /// Precedence is BRADAZA_SERVER_IP, registry LauncherServerIp, registry ServerIp,
        /// "ServerIp" in launcher_config.json, then 127.0.0.1. An invalid value at any level is
        /// skipped silently rather than reported.
        /// </summary>
        private static string ResolveServerEndpoint(string clientDir)
        {
            var envIp = Environment.GetEnvironmentVariable("BRADAZA_SERVER_IP");
            // IsValidServerEndpoint rejects null and blank values, so an unset variable falls
            // through to the registry.
            if (IsValidServerEndpoint(envIp))
            {
                return envIp!.Trim();
            }

            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(BradazaRegistryPath);
                var launcherRegistryIp = key?.GetValue(LauncherServerIpValueName) as string;
                if (IsValidServerEndpoint(launcherRegistryIp))
                {
                    return launcherRegistryIp!.Trim();
                }

                var sharedRegistryIp = key?.GetValue(SharedServerIpValueName) as string;
                if (IsValidServerEndpoint(sharedRegistryIp))
                {
                    return sharedRegistryIp!.Trim();
                }
            }
            catch
            {
            }

            var configPath = Path.Combine(clientDir, "launcher_config.json");
            if (File.Exists(configPath))
            {
                try
                {
                    var text = File.ReadAllText(configPath);
                    // Malformed JSON, a read error, or a ServerIp value that is not a JSON string
                    // throws here or in GetString. The catch below turns any of these into the
                    // default.
                    using var json = JsonDocument.Parse(text);

                    if (json.RootElement.TryGetProperty(SharedServerIpValueName, out var serverIpElement))
                    {
                        var value = serverIpElement.GetString();
                        if (IsValidServerEndpoint(value))
                        {
                            return value!.Trim();
                        }
                    }
                }
                catch
                {
                }
            }

            return LauncherDefaults.ServerEndpoint;
        }

        private static bool IsValidServerEndpoint(string? endpoint)
        {
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                return false;
            }

            var value = endpoint.Trim();
            // 253 characters is the DNS limit for a full host name. Longer input is rejected
            // before any parsing.
            if (value.Length > 253)
            {
                return false;
            }

            if (System.Net.IPAddress.TryParse(value, out _))
            {
                return true;
            }

            if (value.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!Regex.IsMatch(value, @"^[A-Za-z0-9.-]+$"))
            {
                return false;
            }

            if (value.StartsWith(".") || value.StartsWith("-") || value.EndsWith(".") || value.EndsWith("-"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the same value under both names, so the launcher value and the shared value
        /// agree. Failures are ignored, and the file write in ApplyServerEndpoint still runs.
        /// </summary>
        private static void PersistServerEndpoint(string endpoint)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(BradazaRegistryPath, true);
                key?.SetValue(LauncherServerIpValueName, endpoint, RegistryValueKind.String);
                key?.SetValue(SharedServerIpValueName, endpoint, RegistryValueKind.String);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Overwrites the whole launcher_config.json with ServerIp and an ISO-8601 UTC timestamp.
        /// Only ServerIp is read back by ResolveServerEndpoint. Write errors are swallowed.
        /// </summary>
        private void PersistServerEndpointFile(string endpoint)
        {
            var path = Path.Combine(_clientDir, "launcher_config.json");
            try
            {
                var payload = new
                {
                    ServerIp = endpoint,
                    UpdatedUtc = DateTime.UtcNow.ToString("o")
                };
                var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                File.WriteAllText(path, json);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Every endpoint change passes through here, so the field, the endpoint label and the
        /// settings text box stay in step. With persist, the value goes to both the registry and
        /// the config file.
        /// </summary>
        private void ApplyServerEndpoint(string endpoint, bool persist)
        {
            _serverEndpoint = endpoint.Trim();
            EndpointText.Text = "Endpoint: " + _serverEndpoint;

            if (ServerEndpointTextBox is not null)
            {
                ServerEndpointTextBox.Text = _serverEndpoint;
            }

            if (persist)
            {
                PersistServerEndpoint(_serverEndpoint);
                PersistServerEndpointFile(_serverEndpoint);
            }
        }

        /// <summary>
        /// Races the connect against a delay. If the delay finishes first, it returns false, and
        /// disposing the client ends the attempt. Refusals, DNS failures and other exceptions also
        /// return false.
        /// </summary>
        private static async Task<bool> CanConnectAsync(string host, int port, int timeoutMs)
        {
            try
            {
                using var client = new TcpClient();
                var connectTask = client.ConnectAsync(host, port);
                var timeoutTask = Task.Delay(timeoutMs);
                var winner = await Task.WhenAny(connectTask, timeoutTask);
                if (winner != connectTask)
                {
                    return false;
                }

                await connectTask;
                return client.Connected;
            }
            catch
            {
                return false;
            }
        }

        private async Task RefreshServerStatusAsync()
        {
            ServerStatusText.Text = "Server status: checking...";

            // The checks run one after another, so a fully offline server takes about 1.4 seconds,
            // 700 ms per port.
            var loginOnline = await CanConnectAsync(_serverEndpoint, 9010, timeoutMs: 700);
            var worldOnline = await CanConnectAsync(_serverEndpoint, 9013, timeoutMs: 700);

            if (loginOnline && worldOnline)
            {
                ServerStatusText.Text = "Server status: online";
                return;
            }

            // Names only the ports that failed. Login up and world down gives "world (9013)", and
            // both down gives "login (9010) + world (9013)". The empty branch is never shown
            // because both-up returns above.
            var missing = loginOnline
                ? worldOnline ? string.Empty : "world (9013)"
                : worldOnline ? "login (9010)" : "login (9010) + world (9013)";

            ServerStatusText.Text = $"Server status: offline — {missing} unreachable";
        }

        /// <summary>
        /// Reads the leading "WxH" digits and sets mode from the " (Wide)" marker. "1280x720
        /// (Wide)" yields 1280, 720 and 1, while "1024x768" yields 1024, 768 and 0. Digits too
        /// large for uint make it return false.
        /// </summary>
        private static bool TryParseResolution(string selected, out uint width, out uint height, out short mode)
        {
            width = 0;
            height = 0;
            mode = 0;

            var match = Regex.Match(selected, @"^(?<w>\d+)x(?<h>\d+)");
            if (!match.Success)
            {
                return false;
            }

            if (!uint.TryParse(match.Groups["w"].Value, out width))
            {
                return false;
            }

            if (!uint.TryParse(match.Groups["h"].Value, out height))
            {
                return false;
            }

            mode = selected.Contains("(Wide)", StringComparison.OrdinalIgnoreCase) ? (short)1 : (short)0;
            return true;
        }

        /// <summary>
        /// Makes sure Option.mco exists in the client folder before it is edited. A missing file is
        /// copied from the ressystem copy. When neither exists, or the copy fails, it writes the
        /// reason to the settings message and returns false.
        /// </summary>
        private bool EnsurePrimaryOptionExists()
        {
            if (File.Exists(_primaryOptionPath))
            {
                return true;
            }

            if (File.Exists(_resSystemOptionPath))
            {
                try
                {
                    var folder = Path.GetDirectoryName(_primaryOptionPath);
                    if (!string.IsNullOrWhiteSpace(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }

                    File.Copy(_resSystemOptionPath, _primaryOptionPath, overwrite: true);
                    return true;
                }
                catch (Exception ex)
                {
                    SettingsMessageText.Text = "Failed to copy Option.mco from ressystem: " + ex.Message;
                    return false;
                }
            }

            SettingsMessageText.Text = "Option.mco does not exist yet. Launch the game at least once, then return to settings.";
            return false;
        }

        /// <summary>
        /// Keeps the whole file in Bytes so a save can write back every byte it did not change,
        /// along with the three decoded fields.
        /// </summary>
        private sealed class OptionData
        {
            public byte[] Bytes { get; init; } = Array.Empty<byte>();
            public uint Width { get; init; }
            public uint Height { get; init; }
            public short Mode { get; init; }
            public string SourcePath { get; init; } = string.Empty;
        }

        private bool TryReadOptionData(string path, out OptionData data, out string error)
        {
            data = new OptionData();
            error = string.Empty;

            if (!File.Exists(path))
            {
                error = "Option.mco file not found.";
                return false;
            }

            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(path);
            }
            catch (Exception ex)
            {
                error = "Failed to read Option.mco: " + ex.Message;
                return false;
            }

            // The last field read is the 2-byte mode at offset 47, which ends at byte 49. A
            // shorter file cannot hold all three fields.
            if (bytes.Length < 49)
            {
                error = "Option.mco is too small or invalid.";
                return false;
            }

            // Width is read from bytes 39 to 42, height from 43 to 46 and mode from 47 to 48, in
            // the machine's byte order.
            data = new OptionData
            {
                Bytes = bytes,
                Width = BitConverter.ToUInt32(bytes, 39),
                Height = BitConverter.ToUInt32(bytes, 43),
                Mode = BitConverter.ToInt16(bytes, 47),
                SourcePath = path
            };

            return true;
        }

        /// <summary>
        /// Patches the three fields in place in the caller's array at the same offsets
        /// TryReadOptionData reads. Nothing is written to disk here.
        /// </summary>
        private void WriteOptionData(byte[] bytes, uint width, uint height, short mode)
        {
            if (bytes.Length < 49)
            {
                throw new InvalidOperationException("Option.mco data is invalid.");
            }

            var widthBytes = BitConverter.GetBytes(width);
            var heightBytes = BitConverter.GetBytes(height);
            var modeBytes = BitConverter.GetBytes(mode);

            Buffer.BlockCopy(widthBytes, 0, bytes, 39, 4);
            Buffer.BlockCopy(heightBytes, 0, bytes, 43, 4);
            Buffer.BlockCopy(modeBytes, 0, bytes, 47, 2);
        }

        private void ReloadOptionData()
        {
            // Prefers the client-folder copy and falls back to the ressystem copy. The label then
            // shows whichever file was read.
            var path = File.Exists(_primaryOptionPath)
                ? _primaryOptionPath
                : _resSystemOptionPath;

            if (!TryReadOptionData(path, out var data, out var error))
            {
                CurrentWidthValue.Text = "Unknown";
                CurrentHeightValue.Text = "Unknown";
                CurrentModeValue.Text = "Unknown";
                SettingsMessageText.Text = error;
                OptionPathText.Text = "Option file: " + _primaryOptionPath;
                return;
            }

            OptionPathText.Text = "Option file: " + data.SourcePath;
            CurrentWidthValue.Text = data.Width.ToString();
            CurrentHeightValue.Text = data.Height.ToString();
            // Any nonzero mode is shown as full screen.
            CurrentModeValue.Text = data.Mode == 0 ? "Window" : "Full Screen";

            // Rebuilds the list text from the file. Width 1600, height 900 and mode 1 give
            // "1600x900 (Wide)". If no entry matches, the combo box keeps its current selection.
            var selectedValue = $"{data.Width}x{data.Height}{(data.Mode == 0 ? string.Empty : " (Wide)")}";
            if (SupportedResolutions.Contains(selectedValue))
            {
                ResolutionComboBox.SelectedItem = selectedValue;
            }

            SettingsMessageText.Text = $"Loaded settings from {data.SourcePath}";
        }

        private async Task LaunchGameAsync()
        {
            if (!File.Exists(_gamePath))
            {
                MessageBox.Show("Fiesta.bin not found in:\n" + _clientDir, "BrabeTro", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                // Clears out clients started from this folder first, so the new instance does not
                // run beside an old one.
                KillExistingGameProcesses();

                // The compatibility layer is set on this process's environment so the child
                // inherits it. The finally block restores the earlier value, or removes the
                // variable if there was none.
                var previousCompatLayer = Environment.GetEnvironmentVariable("__COMPAT_LAYER", EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("__COMPAT_LAYER", "Win7RTM", EnvironmentVariableTarget.Process);

                try
                {
                    // The game path is quoted so spaces in the folder survive cmd.exe. The
                    // endpoint is passed with -i and the login port with -p.
                    var commandLine = $"\"{_gamePath}\" -i {_serverEndpoint} -p 9010";
                    var startInfo = new ProcessStartInfo("cmd.exe", "/c " + commandLine)
                    {
                        WorkingDirectory = _clientDir,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };

                    // Only the started cmd.exe process is tracked. Disposing it releases the
                    // handle without ending the game.
                    using var process = Process.Start(startInfo);
                    if (process is null)
                    {
                        MessageBox.Show("Failed to start game process.", "BrabeTro", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                finally
                {
                    Environment.SetEnvironmentVariable("__COMPAT_LAYER", previousCompatLayer, EnvironmentVariableTarget.Process);
                }

                // Waits briefly after the start before closing the window.
                await Task.Delay(400);
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Launch failed: " + ex.Message, "BrabeTro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void KillExistingGameProcesses()
        {
            // Matches both process names the game can show under. Only processes whose executable
            // path starts with the client folder are killed.
            foreach (var process in Process.GetProcessesByName("Fiesta.bin").Concat(Process.GetProcessesByName("Fiesta")))
            {
                try
                {
                    // Reading MainModule can throw for processes this launcher cannot inspect. The
                    // catch skips those, and finally disposes every process object either way.
                    var mainModuleFile = process.MainModule?.FileName;
                    if (string.IsNullOrWhiteSpace(mainModuleFile))
                    {
                        continue;
                    }

                    if (!mainModuleFile.StartsWith(_clientDir, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                }
                finally
                {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Shows exactly one panel and gives the matching tab the selected brush, clearing the
        /// other tab's background.
        /// </summary>
        private void SelectScreen(LauncherScreen screen)
        {
            _selectedScreen = screen;

            HomePanel.Visibility = screen == LauncherScreen.Home ? Visibility.Visible : Visibility.Collapsed;
            SettingsPanel.Visibility = screen == LauncherScreen.Settings ? Visibility.Visible : Visibility.Collapsed;

            if (screen == LauncherScreen.Home)
            {
                BServer.Background = (Brush)App.GetBrush("MServer_S");
                BSettings.Background = null;
            }
            else
            {
                BSettings.Background = (Brush)App.GetBrush("MServer_S");
                BServer.Background = null;
            }
        }

        private void MoveWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window has no system title bar, so dragging this area calls DragMove.
            DragMove();
        }

        private void BDiscord_MouseEnter(object sender, MouseEventArgs e)
        {
            BDiscord.Background = (Brush)App.GetBrush("MServer_H");
        }

        private void BDiscord_MouseLeave(object sender, MouseEventArgs e)
        {
            BDiscord.Background = null;
        }

        /// <summary>
        /// Opens the community invite link through the shell's default handler. Any failure is
        /// ignored.
        /// </summary>
        private void BDiscord_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://discord.gg/ExampleInvite") { UseShellExecute = true });
            }
            catch
            {
            }
        }

        private void Close_MouseEnter(object sender, MouseEventArgs e)
        {
            CloseIcon.Source = _closeH;
        }

        private void Close_MouseLeave(object sender, MouseEventArgs e)
        {
            CloseIcon.Source = _closeN;
        }

        private void Close_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.ExitLauncher();
        }

        private void Minimise_MouseEnter(object sender, MouseEventArgs e)
        {
            MinimizeIcon.Source = _minimiseH;
        }

        private void Minimise_MouseLeave(object sender, MouseEventArgs e)
        {
            MinimizeIcon.Source = _minimiseN;
        }

        private void Minimise_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void BServer_MouseEnter(object sender, MouseEventArgs e)
        {
            // The selected tab keeps its selected brush, so hovering does not replace it with the
            // hover brush.
            if (_selectedScreen == LauncherScreen.Home)
            {
                return;
            }

            BServer.Background = (Brush)App.GetBrush("MServer_H");
        }

        private void BServer_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_selectedScreen == LauncherScreen.Home)
            {
                return;
            }

            BServer.Background = null;
        }

        private void BServer_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SelectedServer = Server.Bradaza;
            SelectScreen(LauncherScreen.Home);
        }

        private void BSettings_MouseEnter(object sender, MouseEventArgs e)
        {
            if (_selectedScreen == LauncherScreen.Settings)
            {
                return;
            }

            BSettings.Background = (Brush)App.GetBrush("MServer_H");
        }

        private void BSettings_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_selectedScreen == LauncherScreen.Settings)
            {
                return;
            }

            BSettings.Background = null;
        }

        private void BSettings_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SelectScreen(LauncherScreen.Settings);
            // Reloads the text box and the option values each time the tab opens, so edits left
            // unsaved in the text box are replaced.
            ServerEndpointTextBox.Text = _serverEndpoint;
            ReloadOptionData();
        }

        private void PlayButton_MouseEnter(object sender, MouseEventArgs e)
        {
            PlayButton.Background = new SolidColorBrush(Color.FromRgb(67, 128, 220));
        }

        private void PlayButton_MouseLeave(object sender, MouseEventArgs e)
        {
            PlayButton.Background = new SolidColorBrush(Color.FromRgb(46, 103, 199));
        }

        private async void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            await LaunchGameAsync();
        }

        /// <summary>
        /// Rejects invalid input without changing anything. Valid input is saved to the registry
        /// and config file, then both ports are checked again.
        /// </summary>
        private async void SaveServerEndpointButton_Click(object sender, RoutedEventArgs e)
        {
            var endpoint = (ServerEndpointTextBox.Text ?? string.Empty).Trim();
            if (!IsValidServerEndpoint(endpoint))
            {
                SettingsMessageText.Text = "Enter a valid server IP or hostname.";
                return;
            }

            ApplyServerEndpoint(endpoint, persist: true);
            SettingsMessageText.Text = "Saved server endpoint: " + _serverEndpoint;
            await RefreshServerStatusAsync();
        }

        private async void UseLocalhostButton_Click(object sender, RoutedEventArgs e)
        {
            // Resets to the loopback default and persists it the same way as a typed value.
            ApplyServerEndpoint(LauncherDefaults.ServerEndpoint, persist: true);
            SettingsMessageText.Text = "Server endpoint set to localhost (127.0.0.1).";
            await RefreshServerStatusAsync();
        }

        private void ReloadOptionButton_Click(object sender, RoutedEventArgs e)
        {
            ReloadOptionData();
        }

        /// <summary>
        /// Runs in order: parse the selection, make sure the client-folder option file exists, read
        /// it, patch the three fields, write it back, mirror the bytes to the ressystem copy if one
        /// exists, then reload for display. Each failure stops with a message before any write.
        /// </summary>
        private void ApplyResolutionButton_Click(object sender, RoutedEventArgs e)
        {
            if (ResolutionComboBox.SelectedItem is null)
            {
                SettingsMessageText.Text = "Select a resolution first.";
                return;
            }

            if (!TryParseResolution(ResolutionComboBox.SelectedItem.ToString() ?? string.Empty, out var width, out var height, out var mode))
            {
                SettingsMessageText.Text = "Invalid resolution selection.";
                return;
            }

            if (!EnsurePrimaryOptionExists())
            {
                return;
            }

            // The file is read again even when it was just copied, so the patch starts from the
            // bytes now on disk.
            if (!TryReadOptionData(_primaryOptionPath, out var data, out var error))
            {
                SettingsMessageText.Text = error;
                return;
            }

            try
            {
                WriteOptionData(data.Bytes, width, height, mode);
                File.WriteAllBytes(_primaryOptionPath, data.Bytes);

                if (File.Exists(_resSystemOptionPath))
                {
                    File.WriteAllBytes(_resSystemOptionPath, data.Bytes);
                }

                ReloadOptionData();
                // The message uses the parsed mode, so a plain entry reports "(Window)" and a Wide
                // entry reports "(Wide)".
                SettingsMessageText.Text = $"Saved {width}x{height}{(mode == 0 ? " (Window)." : " (Wide).")}";
            }
            catch (Exception ex)
            {
                SettingsMessageText.Text = "Failed to save Option.mco: " + ex.Message;
            }
        }

        private void OpenClientFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the resolved client folder, which may be the app folder when no Fiesta.bin
                // was found.
                Process.Start(new ProcessStartInfo("explorer.exe", _clientDir) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                SettingsMessageText.Text = "Failed to open folder: " + ex.Message;
            }
        }

        private static class LauncherDefaults
        {
            /// <summary>
            /// Loopback fallback, used when no valid endpoint is found and by the localhost button.
            /// </summary>
            public const string ServerEndpoint = "127.0.0.1";
        }
    }
}
