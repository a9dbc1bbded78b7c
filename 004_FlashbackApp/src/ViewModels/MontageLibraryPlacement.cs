namespace Flashback.App.ViewModels;

/// <summary>
/// Where a new montage lands: the Library folder it lives in and the game it is recorded
/// against.
/// </summary>
/// <param name="Directory">
/// The game folder, or the library root for a montage of clips from more than one game.
/// </param>
/// <param name="GameName">
/// The name the saved file is stamped with, or <see langword="null"/> when no single game owns
/// it.
/// </param>
internal sealed record MontageLibraryPlacement(string Directory, string? GameName);
