/*
 * In-game events that GameDetector reports. The value of each is its bit in EventMask.
 */
namespace PritaLix
{
    // Events read off the screen; EventMask bit n enables the event with value n.
    internal enum GameEvent
    {
        Hit = 0,
        LowHealth = 1,
        Kill = 2,
        Reload = 3,
        LowAmmo = 4,
        Death = 5,
        Respawn = 6,
    }
}
