/*
 * Two tunnel directions, Forward and Reverse, numbered zero and one.
 */
namespace pelneNor.Tunnels;

internal enum Direction
{
    Forward = 0,
    Reverse = 1,
}
