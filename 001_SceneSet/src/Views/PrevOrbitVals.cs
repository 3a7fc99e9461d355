/*
 * Value-type record holding a level, a mireds value, and red, green and blue integers.
 */
namespace SceneSet
{
    internal struct PrevOrbitVals
    {
        public int level;
        public uint mireds;
        public int red;
        public int green;
        public int blue;
    }
}
