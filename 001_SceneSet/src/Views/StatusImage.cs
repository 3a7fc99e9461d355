using Xamarin.Forms;

using SceneSet.PlatformHelpers;

namespace SceneSet
{
    /// <summary>
    /// Title bar icon showing the state of the connection.
    /// </summary>
    public class StatusImage : Image
    {
        ConnectionStatus connStatus;

        public ConnectionStatus ConnStatus
        {
            get { return connStatus; }
            set
            {
                connStatus = value;

                switch (connStatus)
                {
                    case ConnectionStatus.Scanning:
                    case ConnectionStatus.ScanningWithAutoConnect:
                        Source = "ConnScan.png";
                        break;
                    case ConnectionStatus.AttemptingConnection:
                    case ConnectionStatus.ConnectedDiscoverService:
                    case ConnectionStatus.ConnectedGettingData:
                        Source = "ConnBusy.png";
                        break;
                    case ConnectionStatus.ConnectedAsUser:
                        Source = "ConnUser.png";
                        break;
                    case ConnectionStatus.ConnectedAsAdmin:
                        Source = "ConnAdmin.png";
                        break;
                    case ConnectionStatus.PasswordWrong:
                    case ConnectionStatus.AdminPasswordWrong:
                        Source = "ConnPwd.png";
                        break;
                    case ConnectionStatus.ConnectedasOTA:
                    case ConnectionStatus.ConnectedasBootloader:
                    case ConnectionStatus.ConnectedasContinueBootloader:
                        Source = "ConnOTA.png";
                        break;
                    default:
                        // not set or disconnected
                        Source = "ConnNC.png";
                        break;
                }
            }
        }
    }
}
