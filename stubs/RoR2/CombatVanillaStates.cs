// Stand-in for the game's vanilla entity-state namespaces the plug-in imports (Merc, GoldGat, Huntress) and HG helpers: plain.
using System;

namespace EntityStates.Merc
{
    public class GroundLight : BaseState
    {
    }
}

namespace EntityStates.GoldGat
{
    public class BaseGoldGatState : EntityState
    {
    }
}

namespace EntityStates.Huntress
{
    public class BlinkState : BaseState
    {
    }
}

namespace HG
{
    public static class ArrayUtils
    {
        public static void ArrayAppend<T>(ref T[] array, in T value)
        {
            Array.Resize(ref array, array.Length + 1);
            array[array.Length - 1] = value;
        }

        public static T GetSafe<T>(T[] array, int index, T defaultValue = default(T))
        {
            return array != null && index >= 0 && index < array.Length ? array[index] : defaultValue;
        }
    }
}
