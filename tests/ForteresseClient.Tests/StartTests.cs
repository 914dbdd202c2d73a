/*
 * The client's start (issue: start the client): the maintenance screen with no server, the solo
 * world with an end-of-service notice, the --screen=, --click= and --fin-apres= command-line jobs.
 */
using Godot;
using Xunit;

namespace Forteresse.Client.Tests;

public class StartTests
{
    [Fact]
    public void WithNoServerAndNoNoticeTheMaintenanceScreenOpens()
    {
        var run = new ClientRun(solo: false);
        run.Until(() => run.Shows("Réessayer"));
        run.Click(run.Button("Quitter"));
        run.Until(() => run.Tree.QuitRequested);
        Assert.Equal(0, run.Tree.ExitCode);
    }

    [Fact]
    public void WithANoticeTheSoloMenuOpensAndFinApresQuits()
    {
        var run = new ClientRun(solo: true, "--fin-apres=5");
        run.Until(() => run.Has<MenuScreen>());
        run.Until(() => run.Tree.QuitRequested);
        Assert.Equal(0, run.Tree.ExitCode);
        Assert.True(File.Exists(Path.Combine(run.UserDir, "profile.json")));
    }
}
