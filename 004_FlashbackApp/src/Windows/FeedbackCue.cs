/*
 * Names four feedback cues: start, stop, saved and error.
 */
namespace Flashback.App.Windows;

public enum FeedbackCue
{
    Start,
    Stop,
    Saved,
    Error
}
