// Stand-in for the game's vanilla entity-state namespaces the plug-in imports (Merc, GoldGat, Huntress) and HG helpers: plain.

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
    }
}
