using System.Security.Cryptography;
using QualeNia.Core.Localization;
using QualeNia.Core.Models;
using QualeNia.Core.Services;
using QualeNia.Core.ViewModels;

namespace QualeNia.Core.Tests;

/// <summary>
/// One test per job of the main window, driven through the view model as the start joins it.
/// </summary>
public class JobTests
{
    private static readonly DateTime Today = DateTime.Today;
    private static readonly byte[] Installer = "#!/bin/sh\necho 99.0.0\n"u8.ToArray();
    private static readonly string InstallerSha = Convert.ToHexString(SHA256.HashData(Installer));

    private static (int, byte[]) Latest(string latest, string min, string url = "", string sha = "") => LocalServer.Text(200,
        $$"""{"latest_version":"{{latest}}","min_supported_version":"{{min}}","download_url":"{{url}}","sha256":"{{sha}}"}""");

    [Fact]
    public async Task Timeline_shows_sessions_stats_and_the_free_cap()
    {
        TestData.UseTempDataFolder();
        for (var i = 0; i < 10; i++)
            await TestHost.AddSessionAsync("filler", Today.AddHours(1).AddMinutes(5 * i), 10);
        await TestHost.AddSessionAsync("Code", Today.AddHours(2), 120);
        await TestHost.AddSessionAsync("mystery", Today.AddHours(3), 180);
        using var vm = TestHost.NewViewModel(paid: false);

        await vm.RefreshAsync();

        // 12 sessions; the free tier shows the newest 10: 8 fillers of 10 s, Code 2m, mystery 3m.
        Assert.Equal(10, vm.Sessions.Count);
        Assert.Equal(["filler", "Code", "mystery"], vm.Sessions.Select(s => s.ProcessName).Distinct());
        Assert.Equal(AppCategory.Development, vm.Sessions[^2].Category);
        Assert.Equal("6m", vm.TotalTrackedText);
        Assert.Equal("2m", vm.CategorizedTimeText);
        Assert.Equal("4m", vm.UncategorizedTimeText);
        Assert.Equal("mystery · Code · filler", vm.TopAppsText);
    }

    [Fact]
    public async Task Day_navigation_shows_other_days_on_the_paid_tier_only()
    {
        TestData.UseTempDataFolder();
        await TestHost.AddSessionAsync("yesterday-app", Today.AddDays(-1).AddHours(12), 60);
        await TestHost.AddSessionAsync("Code", Today.AddHours(1), 60);
        using (var free = TestHost.NewViewModel(paid: false))
            Assert.False(free.PreviousDayCommand.CanExecute(null));
        using var vm = TestHost.NewViewModel(paid: true);

        await vm.PreviousDayCommand.RunAsync();
        Assert.Equal(Today.AddDays(-1).ToString("dddd d MMMM yyyy"), vm.DateLabel);
        Assert.Equal("yesterday-app", Assert.Single(vm.Sessions).ProcessName);

        await vm.GoTodayCommand.RunAsync();
        Assert.Equal("Today", vm.DateLabel);
        Assert.Equal("Code", Assert.Single(vm.Sessions).ProcessName);
    }

    [Fact]
    public async Task Csv_export_writes_a_row_per_session_of_the_day()
    {
        var folder = TestData.UseTempDataFolder();
        await TestHost.AddSessionAsync("Code", Today.AddHours(1), 60);
        await TestHost.AddSessionAsync("mystery", Today.AddHours(2), 60);
        using var vm = TestHost.NewViewModel(paid: true);
        vm.CsvPath = Path.Combine(folder, "day.csv");

        await vm.ExportCsvCommand.RunAsync();

        // The header and separators are protected strings; the stand-in writes placeholders.
        var lines = File.ReadAllLines(vm.CsvPath);
        Assert.Equal(3, lines.Length);
        Assert.Contains("Code", lines[1]);
        Assert.Contains("mystery", lines[2]);
        Assert.EndsWith(vm.CsvPath, vm.StatusText);
    }

    [Fact]
    public async Task Category_rules_are_stored_and_applied()
    {
        TestData.UseTempDataFolder();
        await TestHost.AddSessionAsync("mystery", Today.AddHours(1), 60);
        using var vm = TestHost.NewViewModel(paid: true);
        bool? readOnly = null;
        vm.Categories = (domains, processes, isReadOnly) =>
        {
            readOnly = isReadOnly;
            processes["mystery"] = AppCategory.Research;
            return new CategoryConfigResult(domains, processes);
        };

        await vm.ManageCategoriesCommand.RunAsync();

        Assert.False(readOnly);
        Assert.Equal(AppCategory.Research, new CoreStorageService().GetProcessCategoryRules()["mystery"]);
        Assert.Equal(AppCategory.Research, Assert.Single(vm.Sessions).Category);
        Assert.Equal("0m", vm.UncategorizedTimeText);
        CategoryRules.SetProcessRules(CategoryRules.GetDefaultProcessRules());
    }

    [Fact]
    public async Task Diagnostics_open_a_support_log_with_the_log_tail()
    {
        TestData.UseTempDataFolder();
        using var vm = TestHost.NewViewModel(paid: false);
        ViewModelLog.Warn("marker 4711");

        await vm.DiagnosticsCommand.RunAsync();

        Assert.Contains("WARN marker 4711", vm.SupportLog);
    }

    [Fact]
    public async Task Activation_with_an_invalid_key_leaves_the_free_tier()
    {
        TestData.UseTempDataFolder();
        using var server = new LocalServer("QUALENIA_LICENSE_API_URL");
        server.Handle = (path, _) => path == "/v1/licenses/activate"
            ? LocalServer.Text(400, """{"activated":false,"error":"license_key not found"}""")
            : (404, []);
        using var vm = TestHost.NewViewModel(paid: false);
        vm.LicenseKeys.Enqueue("BAD-KEY");

        await vm.ActivateLicenseCommand.RunAsync();

        Assert.Contains("license_key=BAD-KEY", Assert.Single(server.Bodies));
        Assert.NotEqual("Ready", vm.StatusText);
        Assert.Equal("Invalid license key", Assert.Single(vm.Messages).Title);
        Assert.Contains("license_key not found", ViewModelLog.ReadLatestLogFile());
        Assert.False(vm.IsPaid);
        Assert.Equal(L.TierFreeNotActivated, vm.LicenseStatusText);
    }

    [Fact]
    public async Task Update_check_reports_current_available_and_mandatory()
    {
        TestData.UseTempDataFolder();
        using var server = new LocalServer("QUALENIA_UPDATE_URL");
        using var vm = TestHost.NewViewModel(paid: false);
        vm.AutoUpdateEnabled = false;

        // The stored channel (stable by default) is the one asked for.
        server.Handle = (path, _) => path == "/linux/stable/latest.json" ? Latest(vm.CurrentVersionText, "0.0.0") : (404, []);
        await vm.CheckForUpdatesCommand.RunAsync();
        Assert.Equal(UpdateCoordinator.Messages.NoUpdatesFound, vm.StatusText);
        Assert.Equal("Check for Updates", vm.UpdateActionLabel);
        Assert.NotNull(new CoreStorageService().GetLastUpdateCheckUtc());

        server.Handle = (_, _) => Latest("99.0.0", "0.0.0");
        await vm.CheckForUpdatesCommand.RunAsync();
        Assert.Equal("Download Update", vm.UpdateActionLabel);
        Assert.Same(vm.OpenUpdateDownloadCommand, vm.UpdateActionCommand);

        server.Handle = (_, _) => Latest("99.0.0", "98.0.0");
        await vm.CheckForUpdatesCommand.RunAsync();
        Assert.Equal("Required Update", Assert.Single(vm.Messages).Title);
        Assert.Equal(0, vm.ExitRequests);
    }

    [Fact]
    public async Task Download_keeps_the_installer_only_when_its_sha256_matches()
    {
        TestData.UseTempDataFolder();
        using var server = new LocalServer("QUALENIA_UPDATE_URL");
        var advertised = Convert.ToHexString(SHA256.HashData([1]));
        server.Handle = (path, _) => path == "/QualeNia.sh"
            ? (200, Installer)
            : Latest("99.0.0", "0.0.0", server.Url + "QualeNia.sh", advertised);
        using var vm = TestHost.NewViewModel(paid: false);
        vm.AutoUpdateEnabled = false;
        var storage = new CoreStorageService();

        await vm.CheckForUpdatesCommand.RunAsync();
        await vm.OpenUpdateDownloadCommand.RunAsync();
        Assert.Null(storage.GetPendingUpdateInstallerPath());
        Assert.False(vm.HasPendingInstaller);
        Assert.Empty(Directory.GetFiles(PlatformUpdateServiceBase.UpdatesDirectory));

        advertised = InstallerSha;
        await vm.CheckForUpdatesCommand.RunAsync();
        await vm.OpenUpdateDownloadCommand.RunAsync();
        Assert.Equal(Installer, File.ReadAllBytes(storage.GetPendingUpdateInstallerPath()!));
        Assert.Equal(InstallerSha, storage.GetPendingUpdateInstallerSha256());
        Assert.Equal("Restart to Install", vm.UpdateActionLabel);
    }

    [Fact]
    public async Task Restart_to_install_drains_and_launches_the_verified_installer()
    {
        TestData.UseTempDataFolder();
        Directory.CreateDirectory(PlatformUpdateServiceBase.UpdatesDirectory);
        var path = Path.Combine(PlatformUpdateServiceBase.UpdatesDirectory, "QualeNia-99.0.0.sh");
        File.WriteAllBytes(path, Installer);
        var storage = new CoreStorageService();
        storage.SetPendingUpdateInstallerPath(path);
        storage.SetPendingUpdateInstallerSha256(InstallerSha);
        var updates = new TestUpdateService();
        using var vm = TestHost.NewViewModel(paid: false, updates);

        await vm.RestartToInstallCommand.RunAsync();
        Assert.Equal(1, vm.ExitRequests);
        Assert.True(vm.UserRequestedUpdateInstall);

        // What the start does on leaving with a pending installer.
        bool launched = false, shutDown = false;
        await InstallShutdownOrchestrator.DrainLaunchShutdownAsync(
            async () => { await vm.DrainCaptureAsync(); await vm.StopAndDrainAsync(); },
            () => launched = vm.TryLaunchPendingUpdateInstaller(),
            () => shutDown = true,
            ViewModelLog.Error);

        Assert.True(launched && shutDown);
        Assert.Equal(Installer, File.ReadAllBytes(Assert.Single(updates.Launched)));
    }
}
