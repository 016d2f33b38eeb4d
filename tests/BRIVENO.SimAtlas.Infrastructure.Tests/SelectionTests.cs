using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Infrastructure.Services;

namespace BRIVENO.SimAtlas.Infrastructure.Tests;

public class SelectionTests
{
    [Fact]
    public async Task A_branch_is_enabled_mounted_linked_and_saved_then_disabled()
    {
        using var s = await Selection.Start();
        var branch = s.Branch("b-1");

        await s.Selector.EnableBranch(branch, SimulatorVersion.MSFS2020);

        Assert.Equal(s.Layout.MD5, Assert.IsType<FileNode>(s.Drive.RootNode.FindNode($"MSFS2020\\{Selection.Folder}\\layout.json")).MD5);
        Assert.Equal(Path.Combine(s.Delivery.Accounts.Env.MountPath, "MSFS2020", Selection.Folder), new DirectoryInfo(s.Link).LinkTarget);
        Assert.Equal(BranchStatus.Enabled, (await s.Selector.GetBranchStatus(branch, SimulatorVersion.MSFS2020)).Status);
        Assert.Equal("Stable", Assert.Single(s.Enabled.GetEnabledPackages(SimulatorVersion.MSFS2020)).BranchName);
        Assert.Equal("[section]", File.ReadAllText(Path.Combine(GsxProfileService.ProfileFolder, "eddm-brv.ini")));

        Assert.True(await s.Selector.TryDisableBranch(branch, SimulatorVersion.MSFS2020));

        Assert.Null(s.Drive.RootNode.FindNode($"MSFS2020\\{Selection.Folder}"));
        Assert.False(Directory.Exists(s.Link));
        Assert.Empty(s.Enabled.GetEnabledPackages(SimulatorVersion.MSFS2020));
    }

    [Fact]
    public async Task Enabling_is_refused_for_a_second_branch_and_when_signed_out()
    {
        using var s = await Selection.Start();
        await s.Selector.EnableBranch(s.Branch("b-1"), SimulatorVersion.MSFS2020);

        var second = await s.Selector.GetBranchStatus(s.Branch("b-2"), SimulatorVersion.MSFS2020);
        Assert.Equal(BranchEnableFailureType.ConflictingBranch, second.FailureType);
        await Assert.ThrowsAsync<InvalidOperationException>(() => s.Selector.EnableBranch(s.Branch("b-2"), SimulatorVersion.MSFS2020));

        await s.Delivery.Accounts.Service.LogoutAsync();
        await TestEnvironment.WaitUntil(() => s.Selector.EnabledBranches[SimulatorVersion.MSFS2020].Count == 0);
        var signedOut = await s.Selector.GetBranchStatus(s.Branch("b-1"), SimulatorVersion.MSFS2020);
        Assert.Equal(BranchEnableFailureType.AuthenticationRequired, signedOut.FailureType);
    }

    [Fact]
    public async Task Status_is_checked_again_after_sign_in_and_for_siblings_after_enable_and_disable()
    {
        using var s = await Selection.Start();
        var accounts = s.Delivery.Accounts.Service;
        await accounts.LogoutAsync();
        Assert.Equal(BranchEnableFailureType.AuthenticationRequired, (await s.Selector.GetBranchStatus(s.Branch("b-1"), SimulatorVersion.MSFS2020)).FailureType);
        await accounts.LoginAsync(Accounts.Email, Accounts.Password, storeLogin: false);
        Assert.Equal(BranchStatus.CanEnable, (await s.Selector.GetBranchStatus(s.Branch("b-2"), SimulatorVersion.MSFS2020)).Status);

        await s.Selector.EnableBranch(s.Branch("b-1"), SimulatorVersion.MSFS2020);
        Assert.Equal(BranchEnableFailureType.ConflictingBranch, (await s.Selector.GetBranchStatus(s.Branch("b-2"), SimulatorVersion.MSFS2020)).FailureType);

        Assert.True(await s.Selector.TryDisableBranch(s.Branch("b-1"), SimulatorVersion.MSFS2020));
        Assert.Equal(BranchStatus.CanEnable, (await s.Selector.GetBranchStatus(s.Branch("b-2"), SimulatorVersion.MSFS2020)).Status);
    }

    [Fact]
    public async Task A_disable_is_queued_while_the_simulator_runs_and_done_when_it_closes()
    {
        using var s = await Selection.Start();
        var branch = s.Branch("b-1");
        using var sim = new SimulatorMonitorTests.FakeSimulator();
        await TestEnvironment.WaitUntil(() => s.Monitor.RunningSimulators.ContainsKey(SimulatorVersion.MSFS2020));

        await s.Selector.EnableBranch(branch, SimulatorVersion.MSFS2020);
        Assert.Equal("Restart required", (await s.Selector.GetBranchStatus(branch, SimulatorVersion.MSFS2020)).Message);
        Assert.False(await s.Selector.TryDisableBranch(branch, SimulatorVersion.MSFS2020));
        Assert.Empty(s.Enabled.GetEnabledPackages(SimulatorVersion.MSFS2020));
        Assert.NotNull(s.Drive.RootNode.FindNode($"MSFS2020\\{Selection.Folder}"));

        sim.Kill();

        await TestEnvironment.WaitUntil(() => s.Drive.RootNode.FindNode($"MSFS2020\\{Selection.Folder}") == null);
        Assert.Empty(s.Selector.EnabledBranches[SimulatorVersion.MSFS2020]);
    }

    [Fact]
    public async Task Saved_branches_are_enabled_again_after_the_catalogue_loads()
    {
        using var s = await Selection.Start();
        await s.Selector.EnableBranch(s.Branch("b-1"), SimulatorVersion.MSFS2020);

        await s.Restart();

        Assert.Equal("b-1", Assert.Single(s.Selector.EnabledBranches[SimulatorVersion.MSFS2020]).Id);
        Assert.NotNull(s.Drive.RootNode.FindNode($"MSFS2020\\{Selection.Folder}\\layout.json"));
        Assert.True(Directory.Exists(s.Link));
    }
}
