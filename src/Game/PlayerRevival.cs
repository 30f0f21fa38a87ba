/*
 * Declares three enums: where a revived player is placed, a player's life state, and the outcome
 * of a revive attempt. Default values are the first members, Unknown for PlayerLife and Revived
 * for ReviveResult.
 */
using BepInEx.Logging;
using RoomTools.Features.Rooms;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RoomTools.Game
{
    internal enum RevivalLocation
    {
        DeathHead,
        LevelSpawn,
        Teammate,
        ExtractionPoint,
        Truck
    }

    internal enum PlayerLife
    {
        Unknown,
        Alive,
        Dying,
        Dead
    }

    internal enum ReviveResult
    {
        Revived,
        HostRequired,
        OutsideRound,
        PlayerUnavailable,
        PlayerAlive,
        PlayerNotReady,
        RevivalLocationUnavailable,
        Unconfirmed
    }
}
