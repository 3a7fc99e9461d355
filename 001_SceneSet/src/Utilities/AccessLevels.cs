using SceneSet.PlatformHelpers;

namespace SceneSet
{
    /* password types sent to the Pelredex panel (command_correct_admin / command_correct_user) */
    public enum AccessLevelsE
    {
        ADMIN = 1,
        USER = 2
    }

    public static class CurrentGroup_Class
    {
        /* the values GroupPage.ConnType is written with */
        public static class ConnTypes
        {
            public const int BT_LAN = (int)Settings.ConnectionType.ObdaLio;
            public const int BT_Only = (int)Settings.ConnectionType.Pelredex;
        }
    }
}
