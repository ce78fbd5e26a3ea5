/*
 * Builds one instance of each launcher service as a field and wires the window's controls to them,
 * with most handlers wrapped in RunAsync so that a thrown exception becomes an error dialog. On
 * load it fills the instance and account lists, restores the offline name, detects Java runtimes
 * off the UI thread and loads the version list. Target decides what the launch, repair and mod
 * actions act on: the selected instance's version, loader and folder, or otherwise the game tab's
 * version and loader with no folder. Launching turns the active saved account into a session and
 * asks for authlib-injector's path only when ElyByBox is checked. It also passes a callback that
 * brings the game's exit back to the UI thread. The account, mod and cloud handlers each call one
 * service, then refresh the list or status text they change.
 */
using System.Windows;
using System.Windows.Controls;
using AlvaLia.App.Services;
using CmlLib.Core.Auth;
using Microsoft.Win32;

namespace AlvaLia.App;

/// <summary>
/// Главное окно: создаёт сервисы лаунчера и передаёт им выбор пользователя.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly string[] LoaderNames = ["Vanilla", "Fabric", "Quilt", "Forge", "NeoForge"];

    /// <summary>
    /// Each service is created once per window, and all handlers below share it.
    /// </summary>
    private readonly MinecraftService _minecraft = new();
    private readonly MinecraftVersionService _versions = new();
    private readonly AuthlibInjectorService _authlib = new();
    private readonly AccountManager _accounts = new();
    private readonly OfflineProfileStore _offlineProfiles = new();
    private readonly MicrosoftAccountService _microsoft = new();
    private readonly ModrinthService _modrinth = new();
    private readonly CloudAccountService _cloud = new();

    public MainWindow()
    {
        InitializeComponent();
        // The slider's value later reaches LaunchAsync as megabytes, cast to int, so any fraction
        // is truncated.
        RamSlider.Value = JvmTuning.RecommendedHeapMb;
        HardwareText.Text = JvmTuning.HardwareSummary;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        RefreshInstances();
        // A read error of the accounts file is shown, and the rest still loads.
        await RunAsync(() =>
        {
            RefreshAccounts();
            return Task.CompletedTask;
        });
        // Profile, Java detection and version loading share one RunAsync, so a failure in any step
        // skips the steps after it; for example, a failed Java probe leaves the version list
        // unloaded.
        await RunAsync(async () =>
        {
            // When no offline profile is saved, the name box is left empty.
            OfflineNameBox.Text = (await _offlineProfiles.LoadAsync())?.Username ?? "";
            // Probing each runtime starts a process, so it runs off the UI thread.
            JavaBox.ItemsSource = await Task.Run(_minecraft.Java.DetectInstalledJavas);
            JavaBox.SelectedIndex = 0;
            await LoadVersionsAsync();
        });
    }

    /// <summary>
    /// Shows a service's error as a message instead of letting it end the program.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            // Awaiting inside the try also catches faults from the asynchronous part of the
            // action, not only from its synchronous start.
            await action();
        }
        catch (Exception ex)
        {
            // Only the exception's message is shown; the window stays usable, and the failed
            // action stops where it threw.
            MessageBox.Show(this, ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ShowInfo(string message) => MessageBox.Show(this, message, "AlvaLia", MessageBoxButton.OK, MessageBoxImage.Information);

    private async Task LoadVersionsAsync()
    {
        // IsChecked is a nullable bool, so the indeterminate state counts as unchecked here.
        var versions = await _versions.GetVersionsAsync(SnapshotsBox.IsChecked == true);
        VersionBox.ItemsSource = versions.Select(v => v.Id).ToArray();
        VersionBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Queries the versions again on each click, so the list follows the box's new state.
    /// </summary>
    private async void Snapshots_Click(object sender, RoutedEventArgs e) => await RunAsync(LoadVersionsAsync);

    /// <summary>
    /// Expects the combo box to hold ComboBoxItems; with nothing selected, reading Content throws,
    /// and RunAsync reports the error.
    /// </summary>
    private static string Chosen(ComboBox box) => ((ComboBoxItem)box.SelectedItem).Content.ToString()!;

    /// <summary>
    /// A missing selection becomes a readable error instead of a null version.
    /// </summary>
    private string ChosenVersion => VersionBox.SelectedItem as string ?? throw new InvalidOperationException("Выберите версию игры.");

    /// <summary>
    /// A selected instance gives its version, loader and folder; otherwise the game tab's choices
    /// with no folder of its own.
    /// </summary>
    private (string Version, string Loader, string? Folder) Target()
    {
        // A selected instance takes precedence over the game tab's choices.
        if (InstancesList.SelectedItem is GameInstanceInfo instance)
        {
            // Maps a stored loader onto LoaderNames regardless of case, so "fabric" becomes
            // "Fabric"; text that matches no name is kept as stored.
            var loader = LoaderNames.FirstOrDefault(x => x.Equals(instance.Loader, StringComparison.OrdinalIgnoreCase)) ?? instance.Loader;
            return (instance.Version, loader, instance.FolderPath);
        }
        // The null folder tells callers to work out the folder themselves, as RepairInstance_Click
        // does through GetInstanceRoot.
        return (ChosenVersion, Chosen(LoaderBox), null);
    }

    private void RefreshInstances() => InstancesList.ItemsSource = _minecraft.Instances.GetInstances();

    private void RefreshAccounts() => AccountsList.ItemsSource = _accounts.GetAccounts();

    private async void Launch_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var account = _accounts.GetActiveAccount();
        // With no active account, the launch stops with a hint rather than an error.
        if (account is null)
        {
            ShowInfo("Сначала добавьте аккаунт на вкладке «Аккаунты».");
            return;
        }
        // Any type other than "offline" is treated as a token account, so the stored token and
        // UUID are passed on unchanged.
        var session = account.Type == "offline"
            ? MSession.CreateOfflineSession(account.Username)
            : new MSession(account.Username, account.AccessToken, account.Uuid);
        var (version, loader, folder) = Target();
        // No selected runtime, or one with an empty path, ends up as null in the LaunchAsync call.
        var javaPath = (JavaBox.SelectedItem as JavaRuntimeInfo)?.Path;

        // The button stays disabled for the whole launch; finally re-enables it even when a step
        // throws, and RunAsync still shows the error.
        LaunchButton.IsEnabled = false;
        try
        {
            // authlib-injector is fetched only when the box is checked; otherwise its path is
            // null.
            var authlibInjectorPath = ElyByBox.IsChecked == true ? await _authlib.EnsureInstalledAsync() : null;
            await _minecraft.LaunchAsync(version, loader, session, (int)RamSlider.Value, DedupBox.IsChecked == true,
                authlibInjectorPath, folder, Chosen(LanguageBox),
                string.IsNullOrEmpty(javaPath) ? null : javaPath,
                // The exit callback comes off the UI thread.
                code => Dispatcher.Invoke(() =>
                {
                    RefreshInstances();
                    ShowInfo($"Игра завершилась с кодом {code}.");
                }));
            // Refreshes once LaunchAsync returns; the exit callback refreshes again later.
            RefreshInstances();
        }
        finally
        {
            LaunchButton.IsEnabled = true;
        }
    });

    /// <summary>
    /// Not wrapped in RunAsync; the log window is modeless and owned by this window, so it stays
    /// above it and closes with it.
    /// </summary>
    private void OpenLogs_Click(object sender, RoutedEventArgs e) => new LogWindow(_minecraft.Logs) { Owner = this }.Show();

    private async void CreateInstance_Click(object sender, RoutedEventArgs e) => await RunAsync(() =>
    {
        // New instances always take the game tab's version and loader rather than Target, so a
        // selected instance has no effect here.
        _minecraft.Instances.CreateInstance(InstanceNameBox.Text, ChosenVersion, Chosen(LoaderBox));
        RefreshInstances();
        return Task.CompletedTask;
    });

    private async void DeleteInstance_Click(object sender, RoutedEventArgs e) => await RunAsync(() =>
    {
        // Does nothing unless an instance is selected and the user confirms; because of &&, no
        // dialog appears when nothing is selected.
        if (InstancesList.SelectedItem is GameInstanceInfo instance &&
            MessageBox.Show(this, $"Удалить сборку «{instance.Name}» со всеми мирами и модами?", "Удаление сборки",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            _minecraft.Instances.DeleteInstance(instance.FolderPath);
            RefreshInstances();
        }
        return Task.CompletedTask;
    });

    private async void RepairInstance_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var (version, loader, folder) = Target();
        // Without a selected instance, repair uses the folder the Minecraft service gives for the
        // chosen version and loader.
        var root = folder ?? _minecraft.GetInstanceRoot(version, loader);
        // The scan of the instance's files runs off the UI thread; progress is shown through the
        // dispatcher.
        var result = await Task.Run(() => _minecraft.RepairInstanceAsync(root, version, loader,
            message => Dispatcher.Invoke(() => RepairStatus.Text = message)));
        // The repair's result text is shown only after the instance list is refreshed.
        RefreshInstances();
        ShowInfo(result);
    });

    private async void AddOffline_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // The account id is built from the saved profile's UUID, and the account is saved as the
        // active one.
        var profile = await _offlineProfiles.SaveAsync(OfflineNameBox.Text.Trim());
        _accounts.SaveAccount(new SavedAccount($"offline-{profile.Uuid}", profile.Username, "offline", profile.Uuid, IsActive: true));
        RefreshAccounts();
    });

    private async void MicrosoftSignIn_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var session = await _microsoft.SignInAsync();
        // A missing user name is stored as empty; unlike the offline path, IsActive is not passed
        // here.
        _accounts.SaveAccount(new SavedAccount($"microsoft-{session.UUID}", session.Username ?? "", "microsoft", session.UUID, session.AccessToken));
        RefreshAccounts();
    });

    private async void SetActiveAccount_Click(object sender, RoutedEventArgs e) => await RunAsync(() =>
    {
        // With nothing selected, this handler and RemoveAccount_Click do nothing.
        if (AccountsList.SelectedItem is not SavedAccount account) return Task.CompletedTask;
        _accounts.SetActiveAccount(account.Id);
        RefreshAccounts();
        return Task.CompletedTask;
    });

    private async void RemoveAccount_Click(object sender, RoutedEventArgs e) => await RunAsync(() =>
    {
        if (AccountsList.SelectedItem is not SavedAccount account) return Task.CompletedTask;
        _accounts.RemoveAccount(account.Id);
        RefreshAccounts();
        return Task.CompletedTask;
    });

    private async void SearchMods_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var (version, loader, _) = Target();
        var projects = await _modrinth.SearchAsync(ModQueryBox.Text, Chosen(ModTypeBox), loader, version);
        // Each Modrinth hit is wrapped with a source name, a color string and the raw project,
        // which InstallMod_Click casts back.
        ModsList.ItemsSource = projects.Select(p => new UnifiedModItem(p.ProjectId, p.Slug, p.Title, p.Description, p.Downloads, p.ProjectType, "Modrinth", "#1BD96A", p)).ToArray();
    });

    private async void InstallMod_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (ModsList.SelectedItem is not UnifiedModItem item) return;
        var (version, loader, _) = Target();
        // The cast holds because SearchMods_Click builds items only from ModrinthProject; files
        // install under the instances root, and Target's folder is discarded.
        var result = await _modrinth.InstallAsync((ModrinthProject)item.RawProject, item.ProjectType, loader, version, _minecraft.InstancesRoot);
        RefreshInstances();
        // An empty dependency list is shown as "нет" rather than left blank.
        var dependencies = result.Dependencies.Count == 0 ? "нет" : string.Join(", ", result.Dependencies);
        ShowInfo($"Установлено: {result.FileName}\nЗависимости: {dependencies}");
    });

    /// <summary>
    /// A null cloud user name means signed out.
    /// </summary>
    private void ShowCloudAccount() => CloudStatus.Text = _cloud.Username is { } name ? $"Вход выполнен: {name}" : "Вход не выполнен";

    private async void CloudRegister_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // Each cloud call uses whatever address is in CloudUrlBox at that moment.
        await _cloud.RegisterAsync(CloudUrlBox.Text, CloudEmailBox.Text, CloudNameBox.Text, CloudPasswordBox.Password);
        ShowCloudAccount();
    });

    private async void CloudLogin_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        await _cloud.LoginAsync(CloudUrlBox.Text, CloudEmailBox.Text, CloudPasswordBox.Password);
        ShowCloudAccount();
    });

    private async void CloudLogout_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        await _cloud.LogoutAsync(CloudUrlBox.Text);
        ShowCloudAccount();
    });

    private async void CloudUpload_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // One handler serves both upload buttons, and the button's Tag picks the kind; any kind
        // other than "skin" is reported as a cape.
        var kind = (string)((Button)sender).Tag;
        var dialog = new OpenFileDialog { Filter = "PNG (*.png)|*.png" };
        // A cancelled dialog ends the action quietly.
        if (dialog.ShowDialog(this) != true) return;
        await _cloud.UploadPngAsync(CloudUrlBox.Text, kind, dialog.FileName);
        ShowInfo(kind == "skin" ? "Скин загружен." : "Плащ загружен.");
    });
}
