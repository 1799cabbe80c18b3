/*
 * Named behaviour states for the enemy, from spawning through despawning.
 */
namespace DAYR
{
    internal enum DayrState
    {
        Spawn,
        Idle,
        Roam,
        Investigate,
        Notice,
        Chase,
        Attack,
        Seek,
        Stun,
        Leave,
        Despawn
    }
}
