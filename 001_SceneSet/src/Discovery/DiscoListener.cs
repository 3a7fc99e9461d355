/*
 * Listens for UDP discovery broadcasts from routers and passes each sender's address, workgroup
 * name and serial number to a callback. The constructor stores the callback and the version, then
 * starts a background receive loop on port 4250 for v4 or 60000 for v5. Each datagram is parsed at
 * fixed offsets chosen by the version. Packets shorter than the expected length, or with the busy
 * flag bit set, are dropped. Stop and Dispose close the socket, which makes the pending receive
 * fail and ends the loop.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SceneSet.Discovery
{
    /// <summary>
    /// The version chooses both the listening port and the byte layout used to parse packets.
    /// </summary>
    public enum DiscoVersion
    {
        Disco_v4 = 0,
        Disco_v5 = 1
    }

    public delegate void DiscoMessageDelegate(string ipAddress, string Workgroup, int serialNumber);

    public class DiscoListener : IDisposable
    {
        #region Member Variables
        private UdpClient udpReceiver;

        private DiscoMessageDelegate discoMessageDelegate;

        /// <summary>
        /// The delegate is only called while this is true.
        /// </summary>
        private bool iAmAlive = true;

        private DiscoVersion discoVersion;
        #endregion

        #region API Methods
        public DiscoListener(DiscoMessageDelegate messageDelegate, DiscoVersion version)
        {
            discoMessageDelegate = messageDelegate;
            discoVersion = version;
            Start();
        }
        #endregion

        #region Internal Methods
        private void Start()
        {
            var receiveListenPort = 0; 
            switch (discoVersion)
            {
                case DiscoVersion.Disco_v4:
                    receiveListenPort = 4250;
                    break;
                case DiscoVersion.Disco_v5:
                    receiveListenPort = 60000;
                    break;
            }


            // The using block disposes the receiver once the loop is left by an exception, such as
            // the socket being closed.
            Task.Run(async () => { using (udpReceiver = new UdpClient(receiveListenPort))
            {
                udpReceiver.EnableBroadcast = true;
                while (true)
                {
                    var receivedResult = await udpReceiver.ReceiveAsync();
                    ProcessIncommingMessage(receivedResult.RemoteEndPoint.Address.ToString(), receivedResult.Buffer);
                } 
            } });
        }

        public void Stop()
        {
            udpReceiver.Close();
        }

        private void ProcessIncommingMessage(string remoteIP, byte[] byteData)
        {
            var good_disco_response = false;
            // These defaults describe the v5 layout: flags at byte 11, a workgroup of up to 64
            // bytes at 320, the serial number at 32, and a minimum length of 384.
            var flagsOffset = 11;
            var workgroupStart = 320;
            var workgroupMaxLength = 64;
            var serialNumberOffset = 32;
            var expectedLength = 384;

            switch (discoVersion)
            {
                case DiscoVersion.Disco_v4:
                    flagsOffset = 39;
                    workgroupStart = 44;
                    workgroupMaxLength = 44;
                    expectedLength = 88;
                    serialNumberOffset = 12;
                    good_disco_response = true;
                    break;
                case DiscoVersion.Disco_v5:
                    good_disco_response = true;
                    break;
            }

            // The minimum length covers every offset read below: 320 + 64 = 384 for v5 and 44 + 44
            // = 88 for v4.
            if (good_disco_response && (byteData.Length >= expectedLength))
            {
                int zeroTerminator = 0;
                

                //find the null terminator...
                for (zeroTerminator = 0; zeroTerminator < workgroupMaxLength; zeroTerminator++)
                {
                    // zeroTerminator ends at the first zero byte, or at workgroupMaxLength if
                    // there is none. For example, the bytes 'A', 'B', 0 give a two-character
                    // workgroup.
                    if (byteData[workgroupStart + zeroTerminator] == 0x00)
                        break;
                }

                var str_Workgroup = Encoding.UTF8.GetString(byteData, workgroupStart, zeroTerminator);

                // Bit 0x02 of the flags byte marks the router as busy. A flags value of 0x03, for
                // example, causes the packet to be ignored.
                bool discovery_busy_bit = 0 == ((byteData[flagsOffset] & 0x02)) ? false : true;

                // The four bytes are read big-endian, so 00 00 01 02 gives 258. A first byte of
                // 0x80 or more produces a negative value.
                int serialNumber = (byteData[serialNumberOffset] << 24) + (byteData[serialNumberOffset + 1] << 16) + (byteData[serialNumberOffset + 2] << 8) + byteData[serialNumberOffset + 3];

                if (iAmAlive && discoMessageDelegate != null && !discovery_busy_bit)
                {
                    discoMessageDelegate(remoteIP, str_Workgroup, serialNumber);
                }
            }
        }
        #endregion

        #region Disposal Methods

        /// <summary>
        /// Dispose of the resources owned by this object by closing the receive socket
        /// </summary>
        public void Dispose()
        {
            this.Stop();
        }
        #endregion
    }
}
