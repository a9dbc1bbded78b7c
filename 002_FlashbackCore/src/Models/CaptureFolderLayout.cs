/*
 * Ways to lay out saved captures: one folder, by game, month, or both.
 */
namespace Flashback.Core.Models;

public enum CaptureFolderLayout
{
    SingleFolder,
    ByGame,
    ByGameAndMonth,
    ByMonth
}
