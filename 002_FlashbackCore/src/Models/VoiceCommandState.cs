/*
 * Voice listener states, from Off (value zero) through Listening, Recovering and Faulted.
 */
namespace Flashback.Core.Models;

public enum VoiceCommandState
{
    Off,
    Starting,
    Listening,
    Recovering,
    Faulted
}
