/*
 * Holds one shared string constant so that every user refers to the same value.
 */
namespace NORSAREL.Foundation.SF
{
    public static class Constants
    {
        public const string BrilatroActorStateKey = "__BrilatroActorState__";
    }
}
