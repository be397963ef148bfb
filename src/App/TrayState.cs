/*
 * Four colour states for the tray icon, Grey through Red, numbered zero to three.
 */
namespace pelneNor.App;

internal enum TrayState
{
    Grey = 0,
    Green = 1,
    Amber = 2,
    Red = 3,
}
