// Stand-in for the DotRas library, which wraps the Windows RAS dialer (a device of the OS that
// no package served here provides). It keeps an in-memory phone book per path, knows the four
// built-in WAN Miniport devices, and a dial marks the entry's connection active and raises the
// dialer's StateChanged and the watchers' Connected; HangUp ends it and raises Disconnected.
// Only the members the program calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace DotRas
{
    /// <summary>
    /// The built-in phone book paths are fixed relative strings in this stub; DotRas returns the
    /// full path of the phone book file in the user's or all users' profile.
    /// </summary>
    public enum RasPhoneBookType { User, AllUsers }

    public enum RasDeviceType { Vpn }

    public enum RasPreSharedKey { Client }

    // The numbers are the ones the phone book file stores.
    public enum RasVpnStrategy { Default, PptpOnly, PptpFirst, L2tpOnly, L2tpFirst, SstpOnly, SstpFirst, IkeV2Only, IkeV2First }

    public enum RasConnectionState { OpenPort, PortOpened, ConnectDevice, Authenticate, Authenticated, Connected, Disconnected }

    public sealed class RasDevice
    {
        private static readonly RasDevice[] BuiltIn =
        {
            new RasDevice("WAN Miniport (IKEv2)"),
            new RasDevice("WAN Miniport (SSTP)"),
            new RasDevice("WAN Miniport (L2TP)"),
            new RasDevice("WAN Miniport (PPTP)"),
        };

        private RasDevice(string name) { Name = name; }

        public string Name { get; }

        public static IList<RasDevice> GetDevices() { return BuiltIn.ToList(); }

        // Finds the first device whose name holds the given text, ignoring case; null if none.
        public static RasDevice GetDeviceByName(string name, RasDeviceType type)
        {
            return BuiltIn.FirstOrDefault(d => d.Name.IndexOf(name ?? "", StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }

    public sealed class RasEntryOptions
    {
        public bool IPv6RemoteDefaultGateway { get; set; }
        public bool RequireMSChap2 { get; set; }
        public bool Internet { get; set; }
        public bool UseLogOnCredentials { get; set; }
        public bool UsePreSharedKey { get; set; }
    }

    public sealed class RasNetworkProtocols
    {
        public bool IPv6 { get; set; } = true;
    }

    public sealed class RasEntry
    {
        internal RasPhoneBook Owner;
        internal NetworkCredential Credentials;
        internal string PreSharedKey;
        internal string Server;

        private RasEntry() { }

        public string Name { get; private set; }
        public RasVpnStrategy VpnStrategy { get; set; }
        public RasDevice Device { get; set; }
        public RasEntryOptions Options { get; } = new RasEntryOptions();
        public RasNetworkProtocols NetworkProtocols { get; } = new RasNetworkProtocols();
        public int IdleDisconnectSeconds { get; set; }

        public static RasEntry CreateVpnEntry(string name, string server, RasVpnStrategy strategy, RasDevice device, bool useRemoteDefaultGateway)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("The entry needs a name.", "name");
            if (device == null) throw new ArgumentNullException("device");
            return new RasEntry { Name = name, Server = server, VpnStrategy = strategy, Device = device };
        }

        public bool Remove()
        {
            if (Owner == null) return false;
            return Owner.Entries.Remove(Name);
        }

        /// <summary>
        /// This stub writes nothing and returns true whenever the entry is in a book; DotRas saves
        /// the changed entry to the phone book file.
        /// </summary>
        public bool Update()
        {
            if (Owner == null) throw new InvalidOperationException("The entry is not in a phone book.");
            return true;
        }

        public bool UpdateCredentials(NetworkCredential credentials)
        {
            if (Owner == null) throw new InvalidOperationException("The entry is not in a phone book.");
            Credentials = credentials;
            return true;
        }

        public bool UpdateCredentials(RasPreSharedKey key, string value)
        {
            if (Owner == null) throw new InvalidOperationException("The entry is not in a phone book.");
            PreSharedKey = value;
            return true;
        }
    }

    public sealed class RasEntryCollection : IEnumerable<RasEntry>
    {
        private readonly RasPhoneBook _book;
        internal readonly List<RasEntry> Items = new List<RasEntry>();

        internal RasEntryCollection(RasPhoneBook book) { _book = book; }

        public RasEntry this[string name]
        {
            get { lock (Items) return Items.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public void Add(RasEntry entry)
        {
            lock (Items)
            {
                if (Contains(entry.Name)) throw new ArgumentException("An entry named " + entry.Name + " already exists.");
                entry.Owner = _book;
                Items.Add(entry);
            }
        }

        public bool Remove(string name)
        {
            lock (Items)
            {
                var entry = this[name];
                if (entry == null) return false;
                // Windows keeps an entry that is still dialed.
                if (RasConnection.IsActive(_book.Path, entry.Name)) throw new InvalidOperationException("The entry is in use.");
                entry.Owner = null;
                return Items.Remove(entry);
            }
        }

        public bool Contains(string name) { return this[name] != null; }

        public IEnumerator<RasEntry> GetEnumerator() { lock (Items) return Items.ToList().GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class RasPhoneBook : IDisposable
    {
        // One in-memory book per path, shared by every RasPhoneBook opened on it.
        private static readonly Dictionary<string, RasEntryCollection> Books = new Dictionary<string, RasEntryCollection>(StringComparer.OrdinalIgnoreCase);

        internal string Path;

        public RasEntryCollection Entries { get; private set; }

        public static string GetPhoneBookPath(RasPhoneBookType type)
        {
            return type == RasPhoneBookType.User ? "user/rasphone.pbk" : "allusers/rasphone.pbk";
        }

        /// <summary>
        /// This stub reads and creates no file: each path gets a shared in-memory entry list, while
        /// DotRas loads the entries from the file at the path.
        /// </summary>
        public void Open(string path)
        {
            lock (Books)
            {
                RasEntryCollection entries;
                if (!Books.TryGetValue(path, out entries))
                {
                    Path = path;
                    entries = new RasEntryCollection(this);
                    Books[path] = entries;
                }
                Path = path;
                Entries = entries;
            }
        }

        internal static RasEntry Find(string path, string name)
        {
            lock (Books)
            {
                RasEntryCollection entries;
                return path != null && Books.TryGetValue(path, out entries) ? entries[name] : null;
            }
        }

        /// <summary>
        /// This stub holds nothing to release; DotRas frees the phone book's resources here.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class RasConnectionStatus
    {
        public RasConnectionState ConnectionState { get; internal set; }
    }

    public sealed class RasConnectionEventArgs : EventArgs
    {
        public RasConnectionEventArgs(RasConnection connection) { Connection = connection; }
        public RasConnection Connection { get; }
    }

    public sealed class RasConnection
    {
        private static readonly List<RasConnection> Active = new List<RasConnection>();

        private RasConnection() { }

        public string EntryName { get; private set; }
        internal string PhoneBookPath;

        public static IList<RasConnection> GetActiveConnections() { lock (Active) return Active.ToList(); }

        public RasConnectionStatus GetConnectionStatus()
        {
            lock (Active) return new RasConnectionStatus { ConnectionState = Active.Contains(this) ? RasConnectionState.Connected : RasConnectionState.Disconnected };
        }

        public void HangUp()
        {
            bool removed;
            lock (Active) removed = Active.Remove(this);
            if (removed) RasConnectionWatcher.Raise(false, this);
        }

        internal static bool IsActive(string path, string name)
        {
            lock (Active) return Active.Any(c => c.PhoneBookPath == path && string.Equals(c.EntryName, name, StringComparison.OrdinalIgnoreCase));
        }

        internal static RasConnection Open(string path, string name)
        {
            var c = new RasConnection { EntryName = name, PhoneBookPath = path };
            lock (Active) Active.Add(c);
            RasConnectionWatcher.Raise(true, c);
            return c;
        }
    }

    public sealed class RasConnectionWatcher
    {
        private static readonly List<RasConnectionWatcher> Watchers = new List<RasConnectionWatcher>();

        public event EventHandler<RasConnectionEventArgs> Connected;
        public event EventHandler<RasConnectionEventArgs> Disconnected;
        // Subscribed to by the program; this stand-in has no errors, bandwidth changes or disposal to report.
#pragma warning disable CS0067
        public event EventHandler<System.IO.ErrorEventArgs> Error;
        public event EventHandler<EventArgs> BandwidthAdded;
        public event EventHandler<EventArgs> BandwidthRemoved;
        public event EventHandler<EventArgs> Disposed;
#pragma warning restore CS0067

        private bool _enabled;

        public bool EnableRaisingEvents
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
                lock (Watchers) { if (value) { if (!Watchers.Contains(this)) Watchers.Add(this); } else Watchers.Remove(this); }
            }
        }

        internal static void Raise(bool connected, RasConnection connection)
        {
            RasConnectionWatcher[] all;
            lock (Watchers) all = Watchers.ToArray();
            var args = new RasConnectionEventArgs(connection);
            foreach (var w in all)
            {
                var handler = connected ? w.Connected : w.Disconnected;
                if (handler != null) handler(w, args);
            }
        }
    }

    public sealed class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(RasConnectionState state, int errorCode, string errorMessage)
        {
            State = state; ErrorCode = errorCode; ErrorMessage = errorMessage;
        }
        public RasConnectionState State { get; }
        public int ErrorCode { get; }
        public string ErrorMessage { get; }
    }

    public sealed class RasDialer
    {
        public event EventHandler<StateChangedEventArgs> StateChanged;

        public string EntryName { get; set; }
        public NetworkCredential Credentials { get; set; }
        public string PhoneBookPath { get; set; }

        // Dials on a worker thread: the entry must exist, have credentials (given here or stored
        // on the entry) and, for L2TP, a pre-shared key; an error ends the dial with its code.
        public void DialAsync()
        {
            string path = PhoneBookPath, name = EntryName;
            NetworkCredential given = Credentials;
            Task.Run(() =>
            {
                Raise(RasConnectionState.OpenPort, 0, null);
                RasEntry entry = RasPhoneBook.Find(path, name);
                if (entry == null) { Raise(RasConnectionState.OpenPort, 623, "The phone book entry for this connection was not found."); return; }
                Raise(RasConnectionState.ConnectDevice, 0, null);
                bool l2tp = entry.VpnStrategy == RasVpnStrategy.L2tpOnly || entry.VpnStrategy == RasVpnStrategy.L2tpFirst;
                if (l2tp && (!entry.Options.UsePreSharedKey || string.IsNullOrEmpty(entry.PreSharedKey)))
                { Raise(RasConnectionState.ConnectDevice, 789, "The L2TP connection attempt failed: no pre-shared key."); return; }
                var cred = given ?? entry.Credentials;
                Raise(RasConnectionState.Authenticate, 0, null);
                if (cred == null || string.IsNullOrEmpty(cred.UserName))
                { Raise(RasConnectionState.Authenticate, 691, "The user name or password is not valid."); return; }
                if (RasConnection.IsActive(path, name))
                { Raise(RasConnectionState.Authenticate, 705, "The connection is already being dialed."); return; }
                Raise(RasConnectionState.Authenticated, 0, null);
                RasConnection.Open(path, entry.Name);
                Raise(RasConnectionState.Connected, 0, null);
            });
        }

        private void Raise(RasConnectionState state, int code, string message)
        {
            StateChanged?.Invoke(this, new StateChangedEventArgs(state, code, message));
        }
    }
}
