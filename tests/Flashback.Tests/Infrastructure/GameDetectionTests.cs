/*
 * Checks how a suggested profile name is derived from a process name and, when given, its
 * executable path, and how RunningApplicationCatalog describes an executable picked by path.
 */
using Flashback.Infrastructure.Windows;

namespace Flashback.Tests.Infrastructure;

/// <summary>Game profiles are named from the program: a known game, a generic engine's game folder, or the program.</summary>
public sealed class GameDetectionTests
{
    [Fact]
    public void ProfileNamesComeFromKnownGamesGameFoldersOrThePrograms()
    {
        // A generic Game.exe sits under Binaries\Win64, so the name comes from the game folder
        // above it, with the " v1.2" suffix expected to be dropped.
        var engine = Path.Combine(Path.GetTempPath(), "Games", "Hollow Quest v1.2", "Binaries", "Win64", "Game.exe");

        Assert.Equal("Counter-Strike 2", ForegroundGameDetector.SuggestProfileName("cs2.exe"));
        Assert.Equal("FiveM", ForegroundGameDetector.SuggestProfileName("FiveM_b2802_GTAProcess"));
        Assert.Equal("Hollow Quest", ForegroundGameDetector.SuggestProfileName("Game", engine));
        Assert.Equal("MyIndieGame", ForegroundGameDetector.SuggestProfileName("MyIndieGame.exe"));

        var picked = RunningApplicationCatalog.DescribeExecutable(engine);
        Assert.Equal(("Game", "Hollow Quest"), (picked.ProcessName, picked.SuggestedName));
        // A path that is not an .exe is rejected.
        Assert.Throws<ArgumentException>(() => RunningApplicationCatalog.DescribeExecutable(Path.ChangeExtension(engine, ".txt")));
    }
}
