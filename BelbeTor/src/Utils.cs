/*
 * Declares GameTick, a callback that takes a number of seconds as a double.
 */
namespace BelbeTor
{
    public delegate void GameTick(double TheSeconds);
}
