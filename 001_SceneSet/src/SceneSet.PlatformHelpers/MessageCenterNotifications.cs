/*
 * Holds the string keys for app notifications, grouped as user messages, general info and alerts,
 * and each value matches its field name without the prefix. Every member is static, so the keys
 * are read without an instance and the empty constructor does nothing. A sender and a receiver
 * only meet when both use the same string.
 */
namespace SceneSet.PlatformHelpers
{
    public class MessageCenterNotifications
    {
        public MessageCenterNotifications()
        {

        }

        //User messages
        public static string notification_WorkgroupsDiscovery = "WorkgroupsDiscovery";
        /// <summary>
        /// The fields are not readonly, so assigning one changes the key for every later reader of
        /// it, including code already subscribed under the old value.
        /// </summary>
        public static string notification_GroupAndSceneDiscoveryComplete = "GroupAndSceneDiscoveryComplete";
        public static string notification_WorkgroupFound = "WorkgroupFound";
        public static string notification_LightButtons = "LightButtons";
        public static string notification_UploadFinish = "UploadFinish";
        public static string notification_DownloadFinish = "DownloadFinish";
        public static string notification_GtinChanged = "GtinChanged";
        public static string notification_FirmwareUpdateAction = "FirmwareUpdateAction";
        public static string notification_GroupPageChanged = "GroupPageChanged";
        public static string notification_ScanAction = "ScanAction";
        public static string notification_ConnectionStatusChanged = "ConnectionStatusChanged";
        public static string notification_OTAProgress = "OTAProgress";
        public static string notification_SetUpdateTimer = "SetUpdateTimer";
        public static string notification_RemainingOtaTime = "RemainingOtaTime";
        public static string notification_UpdatedOtaTime = "UpdatedOtaTime";

        // For Error Messages
        public static string notification_GeneralInfo = "GeneralInfo";

        // Alert message
        public static string notification_AlertInfo = "AlertInfo";
    }
}
