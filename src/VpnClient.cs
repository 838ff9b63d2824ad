/*
 * Creates, dials and hangs up the Windows dial-up VPN entry named by Global.APP_NAME through
 * DotRas. NewRasEntry removes any older entry of that name and builds a new one for the protocol,
 * with credentials, in the user phonebook. Connect must come after it, because it dials the entry
 * and credentials that NewRasEntry stored. A static RasConnectionWatcher reports connects and
 * disconnects of that entry through the Connected event, and DisConnect and isConnected find the
 * live connection by the same name.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using DotRas;
using Ikev2VPN.V2ray;

namespace Ikev2VPN
{
    public delegate void OutputDataReceivedEventHandler(string Data);
}

namespace Ikev2VPN.Common
{
    public class VpnClient
    {
        /// <summary>
        /// Shared by all instances, and each constructor opens the user phonebook on it again.
        /// </summary>
        static RasPhoneBook Pbk = new RasPhoneBook();
        public static SysProxy Proxy = new SysProxy();

        static string PbkPath = RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User);

        private RasEntry vpnConnectionInfo;
        public static RasConnectionWatcher watcher;
        public delegate void ConnectEvent(bool isConnect);
        /// <summary>
        /// Starts with an empty handler, so the watcher callbacks can invoke it without a null
        /// check.
        /// </summary>
        public event ConnectEvent Connected = (isConnect) =>
        {

            return;
        };

        /// <summary>
        /// Set by NewRasEntry and read by Connect.
        /// </summary>
        System.Net.NetworkCredential cred;
        public RasDialer vpnConnector = new RasDialer();




        public VpnClient()
        {

            Pbk.Open(PbkPath);

        }

        public void SubscribeEvent()
        {
            // The watcher is static, so only the first call in the process creates it. The
            // dialer's StateChanged handler is attached only on that same call, to the instance
            // that made it.
            if (watcher == null)
            {

                watcher = new RasConnectionWatcher();
                watcher.Connected += Watcher_Connected;
                watcher.Disconnected += Watcher_Disconnected;
                watcher.Error += Watcher_Error;
                watcher.BandwidthAdded += Watcher_BandwidthAdded;
                watcher.BandwidthRemoved += Watcher_BandwidthRemoved;
                watcher.Disposed += Watcher_Disposed;
                // Events start flowing once this is set, after every handler has been attached.
                watcher.EnableRaisingEvents = true;

                vpnConnector.StateChanged += VpnConnector_StateChanged;
            }
        }

        private void VpnConnector_StateChanged(object sender, StateChangedEventArgs e)
        {
            // Writes each dial state to the console and, on an error, the message and code as
            // well.
            Console.WriteLine(e.State.ToString());

            if (e.ErrorMessage != null)
            {
                Console.WriteLine(e.ErrorMessage.ToString());
                Console.WriteLine(e.ErrorCode.ToString());
            }
        }

        private void Watcher_Disposed(object sender, EventArgs e)
        {
        }

        private void Watcher_BandwidthRemoved(object sender, EventArgs e)
        {
        }

        private void Watcher_BandwidthAdded(object sender, EventArgs e)
        {
        }

        private void Watcher_Error(object sender, System.IO.ErrorEventArgs e)
        {
        }

        public bool isSubscribe()
        {
            return Connected == null;
        }

        private void Watcher_Disconnected(object sender, RasConnectionEventArgs e)
        {
            if (!IsOurs(e)) return;
            Console.WriteLine("Disconnected from IKEv2");
            Connected.Invoke(false);
        }

        private void Watcher_Connected(object sender, RasConnectionEventArgs e)
        {
            if (!IsOurs(e)) return;
            Console.WriteLine("Connected to IKEv2");
            Connected.Invoke(true);
        }

        /// <summary>
        /// The watcher sees every dialed connection on the PC (broadband, another VPN); only the
        /// program's entry is reported.
        /// </summary>
        private static bool IsOurs(RasConnectionEventArgs e)
        {
            // Entry names are compared ignoring case.
            return e.Connection != null && string.Equals(e.Connection.EntryName, Global.APP_NAME, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes the first phonebook entry whose name contains the given text, not only an exact
        /// match. If Remove throws, rasphone run through PowerShell removes it instead, followed by
        /// a one-second wait.
        /// </summary>
        private void RemoveEntryNamed(string name)
        {
            foreach (RasEntry rasEntry in Pbk.Entries)
            {
                if (rasEntry.Name.Contains(name))
                {
                    try
                    {
                        rasEntry.Remove();
                        return;
                    }
                    catch
                    {
                        ForceVpnRemove(name);
                        Task.Delay(1000).Wait();
                        return;
                    }
                }

            }
        }

        /*
         * Need to run Powershell in the Admin for RasDeleteEntry that's why we using the workaround
         * 
         * For more information: https://github.com/microsoft/referencesource/blob/master/System.Net/System/Net/NetworkInformation/win32.cs#L482-L503
         */
        private void ForceVpnRemove(string name)
        {
            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            Process process = new Process();

            processStartInfo.FileName = "powershell";
            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processStartInfo.CreateNoWindow = true;
            processStartInfo.UseShellExecute = false;      //Disable popup powershell
            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.RedirectStandardInput = true;
            processStartInfo.RedirectStandardError = true;

            process.EnableRaisingEvents = false;
            process.StartInfo = processStartInfo;
            process.Start();

            // Single quotes are doubled so the name stays one PowerShell single-quoted string;
            // closing input then ends the shell after this command.
            process.StandardInput.Write("rasphone -R '" + (name ?? "").Replace("'", "''") + "' " + Environment.NewLine);

            process.StandardInput.Close();
            // Reading to the end waits until PowerShell finishes, so the removal is done before
            // the caller goes on.
            string stdOutput = process.StandardOutput.ReadToEnd();
            process.Dispose();

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("[Result Info]" + DateTime.Now + "\r\n");
            sb.Append(stdOutput);
            sb.Append("\r\n");

            Console.WriteLine(sb.ToString());
        }

        public void NewRasEntry(string userName, string ipAddress, string password, string protocol)
        {

            // Check on PBK VPN if exists
            // If exists, first hangup
            var actives = RasConnection.GetActiveConnections().Where(c => c.EntryName == Global.APP_NAME);
            // Only the first active connection whose name matches exactly (case-sensitive) is hung
            // up.
            var active = actives.FirstOrDefault();
            if (active != null) { active.HangUp(); }


            // If not then remove
            // First check VPN Name
            RemoveEntryNamed(Global.APP_NAME);

            // Get Available RAS device then Check on destination vpn protocol
            // The device is chosen by the protocol's part of the device name, as RasEntryGuard
            // checks it. If none matches, rasDevice is null.
            RasDevice rasDevice = RasDevice.GetDevices().FirstOrDefault(d => d.Name.IndexOf(RasEntryGuard.DeviceTokenFor(protocol), StringComparison.OrdinalIgnoreCase) >= 0);


            // Create new ras connection entry for VPN connection
            foreach (RasEntry rasEntry in Pbk.Entries)
            {
                // If an entry with this name is still present, the new entry gets a GUID suffix.
                // Global.APP_NAME changes to match, so later dialing, hang-up and status checks
                // use the new name.
                if (rasEntry.Name == Global.APP_NAME)
                {
                    Global.APP_NAME = string.Format("{0}_{1}", Global.APP_NAME, Guid.NewGuid());
                    break;
                }
            }
            //Check the Vpn Type: the strategy RasEntryGuard checks the entry against before a dial
            vpnConnectionInfo = RasEntry.CreateVpnEntry(Global.APP_NAME, ipAddress, RasEntryGuard.StrategyFor(protocol), rasDevice, true);


            // Required Settings
            // Don't try to connect using IPv6
            vpnConnectionInfo.Options.IPv6RemoteDefaultGateway = false;
            vpnConnectionInfo.NetworkProtocols.IPv6 = false;
            // Set idle disconnect to one hour
            vpnConnectionInfo.IdleDisconnectSeconds = 3600;
            // Log on using MS-Chapv2
            vpnConnectionInfo.Options.RequireMSChap2 = true;
            // Force Use the Gateway on Remote network
            vpnConnectionInfo.Options.Internet = true;
            // Use Current user login credential.
            vpnConnectionInfo.Options.UseLogOnCredentials = true;

            // The device id is fetched once and then cached in Global.deviceId.
            if (string.IsNullOrEmpty(Global.deviceId))
            {
                Global.deviceId = DeviceIdManager.GetOrCreateDeviceId(userName);
            }

            // Example: user "user1" with id "abc" is sent as "user1::abc". A name that already
            // holds "::", or an empty id, is sent unchanged.
            var userNameWithDeviceId = string.IsNullOrEmpty(Global.deviceId) || userName.Contains("::")
                ? userName
                : userName + "::" + Global.deviceId;

            cred = new System.Net.NetworkCredential();
            cred.UserName = userNameWithDeviceId;
            cred.Password = password;

            //Insert new vpn connection to the phonebook
            Pbk.Entries.Add(vpnConnectionInfo);


            // L2TP needed to use PSK
            if (protocol.Equals("L2TP"))
            {
                // protocol.Equals is case-sensitive, so only exactly "L2TP" gets the pre-shared
                // key.
                vpnConnectionInfo.Options.UsePreSharedKey = true;
                vpnConnectionInfo.UpdateCredentials(RasPreSharedKey.Client, Global.sharedKey);
                vpnConnectionInfo.Update();
            }

            // This required to set the credentials to connect
            Pbk.Entries[vpnConnectionInfo.Name].UpdateCredentials(cred);



        }

        public void Connect()
        {
            // vpnConnectionInfo is null until NewRasEntry has run. DialAsync returns at once, and
            // progress arrives through StateChanged and the watcher.
            vpnConnector.EntryName = vpnConnectionInfo.Name;
            vpnConnector.Credentials = cred;
            vpnConnector.PhoneBookPath = RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User);
            vpnConnector.DialAsync();
        }

        public void DisConnect()
        {
            try {
                // Hangs up every active connection with the entry name, ignoring case; any failure
                // is swallowed, so this never throws.
                foreach (var active in RasConnection.GetActiveConnections())
                {
                    if (string.Equals(active.EntryName, Global.APP_NAME, StringComparison.OrdinalIgnoreCase))
                        active.HangUp();
                }
            } catch { }
        }

        public static string getAppName()
        {
            return Global.APP_NAME + " v" + Global.APP_VERSION + " (Build " + Global.BUILD_NUMBER + ")";
        }

        public bool isConnected()
        {
            foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (item.OperationalStatus == OperationalStatus.Up)
                {
                    // Matches only an up PPP adapter whose name equals the entry name exactly;
                    // Global.IsConnected is only ever set to true here.
                    if (item.NetworkInterfaceType == NetworkInterfaceType.Ppp && item.Name.Equals(Global.APP_NAME))
                    {
                        Global.IsConnected = true;
                        return true;
                    }
                }
            }
            return false;
        }

    }
}
