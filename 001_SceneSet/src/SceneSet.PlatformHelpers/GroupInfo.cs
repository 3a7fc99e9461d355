/*
 * Simple name and number pair describing one group.
 */
namespace SceneSet.PlatformHelpers
{
    public class GroupInfo
    {
        public string Name { get; set; }
        public int Number { get; set; }
    }
}
