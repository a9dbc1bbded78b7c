/*
 * Three voice actions: save a replay, take a screenshot, upload a replay.
 */
namespace Flashback.Core.Models;

public enum VoiceCommand
{
    SaveReplay,
    TakeScreenshot,
    UploadReplay
}
