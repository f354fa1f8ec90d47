// Stand-in for UnityEngine.LowLevel.PlayerLoop and PlayerLoopSystem (Unity engine, not available here): describes the stand-in's own loop (PlayerLoopHost).
using System;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public Type type;
        public PlayerLoopSystem[] subSystemList;
    }

    public static class PlayerLoop
    {
        public static PlayerLoopSystem GetCurrentPlayerLoop()
        {
            return new PlayerLoopSystem { type = typeof(PlayerLoopHost), subSystemList = new PlayerLoopSystem[0] };
        }
    }
}
