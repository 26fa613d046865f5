/*
 * Declares the shared enumerations: game modes, a queued turn direction, sound-effect identifiers
 * and the two graphics styles.
 */
namespace NewLabyrinth
{
    public enum GameMode
    {
        Normal,
        Horror,
        Shifting,
        Endless,
        Keys,
        FakeSmileys,
        Cartographer,
        Portal,
        Sonar,
        TronTrail
    }

    /// <summary>
    /// None is the first member, so it is the default value of any field of this type.
    /// </summary>
    public enum QueuedTurn
    {
        None,
        Left,
        Right,
        Forward,
        Back
    }

    public enum Sfx
    {
        Step,
        Turn,
        Flip,
        Win,
        Rise,
        Click,
        Heartbeat,
        Growl,
        Scream,
        Lift,
        Hover,
        Shift,
        Tick,
        TimeUp,
        Key,
        Unlock,
        Laugh,
        PortalShoot,
        PortalFail,
        PortalEnter,
        Ping
    }

    public enum GraphicsMode
    {
        Modern,
        OldSchool
    }
}
