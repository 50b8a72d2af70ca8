/*
 * Declares seven status values, from Idle and Ringing through Info.
 */
namespace HikariDenwa.Core.Theme;

public enum StatusState
{
    Idle, Ringing, Talking, Ok, Warn, Error, Info
}
