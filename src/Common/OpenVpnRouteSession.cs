/*
 * Runs one OpenVPN engine process for each session object and watches its output to learn the TAP
 * adapter and the pushed gateway. It then checks, and when needed repairs, the /1 routes that
 * carry traffic through the tunnel. Start checks the paths, takes the DnsGuard lock and clears
 * routes left in the registry journal by earlier sessions. It then writes a per-session config and
 * credentials file and launches the process inside a job object. After that, output lines set the
 * state flags and start CheckRoutes on a background task. A route is recorded in the journal under
 * this session's id before it is added, so Stop, process exit or a later Start can delete exactly
 * that route.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Ikev2VPN.Common
{
    /// <summary>
    /// Single use: the first Start sets _used, and any later Start on the same instance fails, so
    /// each connection attempt needs a new object.
    /// </summary>
    public sealed class OpenVpnRouteSession
    {
        /// <summary>
        /// Registry key in the 64-bit HKLM view that holds route recovery records. Each value name
        /// comes from RecordName, and each value is the TAP GUID, a pipe, then the row's Save()
        /// text.
        /// </summary>
        const string JournalKey=@"SOFTWARE\IxsaTix\OpenVpnRoutes025";
        /// <summary>
        /// Sequential layout matters because Marshal.StructureToPtr copies these fields in order
        /// into the buffer passed to SetInformationJobObject.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct JobBasic
        {
            public long PerProcess,PerJob;
            public uint Flags;
            public UIntPtr Min,Max;
            public uint Active;
            public UIntPtr Affinity;
            public uint Priority,Scheduling;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct JobIo
        {
            public ulong ReadOps,WriteOps,OtherOps,ReadBytes,WriteBytes,OtherBytes;
        }

        /// <summary>
        /// Only Basic.Flags is ever set; the IO block and the four memory fields stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct JobLimits
        {
            public JobBasic Basic;
            public JobIo Io;
            public UIntPtr ProcessMemory,JobMemory,PeakProcess,PeakJob;
        }

        [DllImport("kernel32.dll",CharSet=CharSet.Unicode)]
        private static extern IntPtr CreateJobObject(IntPtr attrs,string name);
        [DllImport("kernel32.dll")]
        private static extern bool SetInformationJobObject(IntPtr job,int type,IntPtr data,uint size);
        [DllImport("kernel32.dll")]
        private static extern bool AssignProcessToJobObject(IntPtr job,IntPtr process);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Guards all instance state; output callbacks, the exit handler, check tasks and Stop all
        /// lock it.
        /// </summary>
        private readonly object _gate=new object();
        private readonly IOvpnRouteTable _routes=new NativeOvpnRouteTable();
        /// <summary>
        /// Thirty-two hex digits with no hyphens; used for the directory name, the exit event name,
        /// the journal prefix and, cut to eight characters, the log prefix.
        /// </summary>
        private readonly string _id=Guid.NewGuid().ToString("N");
        private Process _process;
        private IntPtr _job;
        private EventWaitHandle _exitEvent;
        /// <summary>
        /// _identityConflict is never cleared once set. _insidePem carries PEM block state from one
        /// Safe call to the next.
        /// </summary>
        private bool _used,_initialized,_insidePem,_identityConflict,_processStarted;
        /// <summary>
        /// Volatile so the public properties can read these flags without taking _gate.
        /// </summary>
        private volatile bool _stopping,_stopped,_ready;
        private volatile bool _runningSnapshot,_reconnecting;
        /// <summary>
        /// Interlocked 0/1 flags: _checking allows one route check at a time, and _stopWorker
        /// allows one Stop at a time.
        /// </summary>
        private int _checking,_stopWorker;
        private volatile string _failure="OpenVPN has not started.";
        private static readonly object LogGate=new object();
        /// <summary>
        /// Last 200 sanitized log lines from all sessions, guarded by LogGate; DiagnosticText falls
        /// back to it when the file cannot be read.
        /// </summary>
        private static readonly Queue<string> Tail=new Queue<string>();
        private static readonly string DataRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"IxsaTix","OpenVpn025");
        private static readonly string LogPath=Path.Combine(DataRoot,"openvpn025.log");
        /// <summary>
        /// Matches three kinds of engine output line that end in a braced 36-character GUID, and
        /// captures the GUID as "id".
        /// </summary>
        private static readonly Regex TapIdentity=new Regex(@"(?:TAP-WIN32 device \[.*?\] opened:.*?|Notified TAP-Windows driver to set a DHCP IP/netmask of .*? on interface |Successful ARP Flush on interface \[[0-9]+\] )\{(?<id>[0-9a-fA-F-]{36})\}",RegexOptions.IgnoreCase);
        private static readonly Regex Gateway=new Regex(@"(?:^|[\s,'])route-gateway\s+(?<ip>[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+)(?:[\s,']|$)",RegexOptions.IgnoreCase);
        private string _tapGuid,_directory,_username,_password;
        /// <summary>
        /// Pushed IPv4 gateway as a number from OvpnRouteRow.Ip; it is null until seen and is
        /// cleared whenever a restart is reported.
        /// </summary>
        private uint? _gateway;
        /// <summary>
        /// Session that most recently called Start; DiagnosticText reads it.
        /// </summary>
        private static OpenVpnRouteSession _latest;

        /// <summary>
        /// Cached value, refreshed only by RunningLocked, Start and OnExited, so it can lag a
        /// process that has just exited.
        /// </summary>
        public bool IsRunning{get{return _runningSnapshot;}}
        public bool IsReconnecting{get{return _reconnecting&&!_stopping&&!_stopped;}}
        public bool IsReady{get{return !_stopping&&!_stopped&&_ready&&_runningSnapshot;}}
        public string Failure{get{return _failure;}}

        /// <summary>
        /// Returns true once the process runs inside its job; readiness comes later through
        /// CheckRoutes. Any exception is sanitized into Failure, logged, and followed by Stop,
        /// which ends a launched process and clears its files.
        /// </summary>
        public bool Start(string executable,string originalConfig,string username,string password)
        {
            lock(_gate)
            {
                if(_used){_failure="This OpenVPN connection attempt has already been used.";return false;}
                _used=true;_latest=this;
                // Null credentials become empty strings, so the auth file is still written and
                // Safe's replacements skip them.
                _username=username ?? "";_password=password ?? "";
                try
                {
                    string app=AppDomain.CurrentDomain.BaseDirectory;
                    // A relative path resolves against the application directory, and ".exe" is
                    // added only when the bare path does not exist.
                    string exe=Path.GetFullPath(Path.IsPathRooted(executable)?executable:Path.Combine(app,executable));
                    if(!File.Exists(exe) && File.Exists(exe+".exe")) exe+=".exe";
                    // Adding a trailing separator before the prefix test means C:\App2\openvpn.exe
                    // fails when the application directory is C:\App.
                    if(!exe.StartsWith(app.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||!File.Exists(exe))throw new InvalidOperationException("OpenVPN executable is not in this installation.");
                    string source=Path.GetFullPath(Path.IsPathRooted(originalConfig)?originalConfig:Path.Combine(app,originalConfig));
                    if(!File.Exists(source))throw new InvalidOperationException("OpenVPN configuration is missing.");
                    // TryLock returns null when the lock is busy. The lock is held across recovery
                    // and launch so no other network recovery runs in between.
                    using(IDisposable recovery=DnsGuard.TryLock(3000))
                    {
                        if(recovery==null)throw new InvalidOperationException("Network recovery is busy. Please retry.");
                        List<int> running=DnsGuard.FindOwn(DnsGuard.OPENVPN_EXES,false);
                        // A null result from FindOwn is treated the same as finding running
                        // engines, and Start refuses.
                        if(running==null||running.Count!=0)throw new InvalidOperationException("A previous Titan OpenVPN engine may still be running.");
                        // Leftover journaled routes must be removed before a new engine can add
                        // its own.
                        RecoverJournal(_routes);
                        PrepareDirectory();
                        string auth=Path.Combine(_directory,"auth.txt");
                        string runtime=Path.Combine(_directory,"connection.ovpn");
                        string contents=PrepareConfiguration(File.ReadAllText(source));
                        // Written without a byte-order mark so nothing comes before the username
                        // on the first line.
                        File.WriteAllText(auth,_username+"\r\n"+_password+"\r\n",new UTF8Encoding(false));
                        // PrepareConfiguration has already removed any auth-user-pass line, so
                        // this appended one is the only one the engine reads.
                        File.WriteAllText(runtime,contents+"\r\n"+"auth-user-pass \""+auth.Replace('\\','/')+"\"\r\n",new UTF8Encoding(false));
                        // The Global name is unique to this session. The engine receives it
                        // through --service and exits when Stop sets the event.
                        string eventName=@"Global\IxsaTix.OpenVpn025."+_id;
                        bool created;
                        _exitEvent=new EventWaitHandle(false,EventResetMode.ManualReset,eventName,out created);
                        // If the name already exists, another holder could signal the engine's
                        // exit, so Start refuses.
                        if(!created)throw new InvalidOperationException("OpenVPN exit event already exists.");
                        Process process=new Process();
                        _process=process;
                        process.StartInfo=new ProcessStartInfo
                        {
                            FileName=exe,
                            Arguments="--config \""+runtime+"\" --verb 3 --service \""+eventName+"\" 0",
                            WorkingDirectory=app,
                            UseShellExecute=false,
                            CreateNoWindow=true,
                            RedirectStandardOutput=true,
                            RedirectStandardError=true
                        };
                        process.EnableRaisingEvents=true;
                        // The handlers capture this Process instance; OnLine and OnExited ignore
                        // events whose sender is no longer _process.
                        process.OutputDataReceived+=(s,e)=>OnLine(process,e.Data);
                        process.ErrorDataReceived+=(s,e)=>OnLine(process,e.Data);
                        process.Exited+=(s,e)=>OnExited(process);
                        if(!process.Start())throw new InvalidOperationException("OpenVPN did not start.");
                        // _processStarted must be true before the readers start, because
                        // RunningLocked reports false without it.
                        _processStarted=true;_runningSnapshot=true;
                        process.BeginOutputReadLine();process.BeginErrorReadLine();
                        // The job is created after launch. If it fails, the catch calls Stop,
                        // which ends the process that is already running.
                        _job=CreateOwnedJob(process);
                        if(_job==IntPtr.Zero)throw new InvalidOperationException("OpenVPN process lifetime protection could not be enabled.");
                        _failure="Waiting for OpenVPN initialization and routes.";
                        Log("started; pid="+process.Id+"; session="+_id);
                        // The credentials file is removed after five seconds whether or not
                        // initialization has completed; OnLine also removes it on completion.
                        Task.Delay(5000).ContinueWith(t=>Wipe(auth));
                        return true;
                    }
                }
                catch(Exception ex){_failure=Safe(ex.Message);Log("start failed: "+_failure);Stop();return false;}
            }
        }
        /// <summary>
        /// Locks DataRoot down to SYSTEM, Administrators and the current user, with inherited rules
        /// turned off and the new rules inherited by children. It then wipes up to 32 stale session
        /// directories and creates this session's directory with the same ACL.
        /// </summary>
        private void PrepareDirectory()
        {
            Directory.CreateDirectory(DataRoot);
            DirectorySecurity security=new DirectorySecurity();
            security.SetAccessRuleProtection(true,false);
            foreach(SecurityIdentifier sid in new[]{new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null),WindowsIdentity.GetCurrent().User})
                security.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
            Directory.SetAccessControl(DataRoot,security);
            foreach(string old in Directory.GetDirectories(DataRoot).Take(32))
            {
                Guid id;
                // Only directories named like session ids are touched, and reparse points are
                // skipped so wiping does not follow a link out of DataRoot. Directory.Delete is
                // non-recursive, so a directory that still holds other files stays.
                if(Guid.TryParseExact(Path.GetFileName(old),"N",out id)&&(File.GetAttributes(old)&FileAttributes.ReparsePoint)==0)
                {
                    Wipe(Path.Combine(old,"auth.txt"));Wipe(Path.Combine(old,"connection.ovpn"));
                    try{Directory.Delete(old,false);}catch{}
                }
            }
            _directory=Path.Combine(DataRoot,_id);
            Directory.CreateDirectory(_directory);
            Directory.SetAccessControl(_directory,security);
        }
        /// <summary>
        /// The caller must hold _gate. If HasExited throws, the process is treated as running, so
        /// cleanup and Stop assume it is alive.
        /// </summary>
        private bool RunningLocked()
        {
            if(_process==null||!_processStarted){_runningSnapshot=false;return false;}
            try{_runningSnapshot=!_process.HasExited;}
            catch{_runningSnapshot=true;}
            return _runningSnapshot;
        }
        /// <summary>
        /// Runs on the output reader threads; a null line marks the end of a stream. Under the lock
        /// it logs the line, records the TAP GUID and gateway, and updates flags from keywords. It
        /// then requests a route check.
        /// </summary>
        private void OnLine(Process sender,string line)
        {
            if(line==null)return;
            lock(_gate)
            {
                if(!ReferenceEquals(sender,_process)||_stopped)return;
                Log(line);
                Match id=TapIdentity.Match(line);
                Guid guid;
                if(id.Success&&Guid.TryParse(id.Groups["id"].Value,out guid))
                {
                    string canonical=guid.ToString("D");
                    // A second, different GUID in the same process sets a conflict that is never
                    // cleared. For example, a first GUID ending in 01 followed by one ending in 02
                    // leaves CheckRoutes unable to report ready until a new session starts.
                    if(_tapGuid!=null&&!String.Equals(_tapGuid,canonical,StringComparison.OrdinalIgnoreCase)){_identityConflict=true;_ready=false;_initialized=false;_failure="OpenVPN changed TAP identity; reconnect is required.";}
                    else _tapGuid=canonical;
                }
                Match gw=Gateway.Match(line);
                IPAddress gateway;
                if(gw.Success&&IPAddress.TryParse(gw.Groups["ip"].Value,out gateway)&&gateway.AddressFamily==AddressFamily.InterNetwork)_gateway=OvpnRouteRow.Ip(gateway.ToString());
                // Completion counts as initialized only without a TAP conflict. The credentials
                // are no longer needed after this point.
                if(line.IndexOf("Initialization Sequence Completed",StringComparison.OrdinalIgnoreCase)>=0){_reconnecting=false;_initialized=!_identityConflict;if(_directory!=null)Wipe(Path.Combine(_directory,"auth.txt"));}
                else if(Regex.IsMatch(line,@"process restarting|Restart pause|restarting \[|Inactivity timeout",RegexOptions.IgnoreCase)){_ready=false;_initialized=false;_gateway=null;_reconnecting=true;_failure="OpenVPN is reconnecting; routes are not verified.";}
                else if(Regex.IsMatch(line,@"AUTH_FAILED|Exiting due to fatal error|process exiting",RegexOptions.IgnoreCase)){_ready=false;_initialized=false;_failure="OpenVPN reported a connection failure. See the diagnostic log.";}
            }
            // Called outside the lock; RequestCheck merges the calls because only one check runs
            // at a time.
            RequestCheck();
        }
        /// <summary>
        /// If a check is already running, the request is dropped rather than queued; a later output
        /// line or caller starts the next check. Exceptions from the check clear _ready and are
        /// recorded in _failure.
        /// </summary>
        public void RequestCheck()
        {
            if(Interlocked.CompareExchange(ref _checking,1,0)!=0)return;
            Task.Run(()=>{
                try{CheckRoutes();}
                catch(Exception ex)
                {
                    lock(_gate){_ready=false;_failure="OpenVPN route verification failed: "+Safe(ex.Message);Log(_failure);}
                }
                finally{Interlocked.Exchange(ref _checking,0);}
            });
        }
        /// <summary>
        /// Checks, in order: not stopping, no TAP conflict, process alive, initialized, TAP known,
        /// and the DnsGuard lock taken. It then plans the routes. At most one missing row is added
        /// per check: it is journaled first, the TAP and plan are read again, and then it is added.
        /// Last, it confirms that Windows actually selects an owned route.
        /// </summary>
        private void CheckRoutes()
        {
            OvpnTap tap;
            lock(_gate)
            {
                if(_stopping||_stopped)return;
                if(_identityConflict){_ready=false;return;}
                if(!RunningLocked()){_ready=false;_failure="OpenVPN engine has exited.";return;}
                if(!_initialized){_ready=false;return;}
                if(_tapGuid==null){_ready=false;_failure="The current OpenVPN process has not identified its TAP adapter.";return;}
                using(IDisposable recovery=DnsGuard.TryLock(1500))
                {
                    if(recovery==null){_ready=false;_failure="Network recovery is busy; OpenVPN route verification is pending.";return;}
                    // The state is checked again because waiting up to 1.5 s for the lock gives
                    // the process time to exit or Stop time to begin.
                    if(_stopping||_stopped||!RunningLocked())return;
                    tap=_routes.Tap(_tapGuid);
                    OvpnRoutePlan plan=OvpnRoutePlanner.Plan(tap,_gateway,_routes.Read());
                    if(plan.Missing.HasValue)
                    {
                        OvpnRouteRow row=plan.Missing.Value;
                        string record=RecordName(row);
                        // The journal record is written before the route is added, so a crash
                        // right after Add still leaves a record for RecoverJournal to remove.
                        WriteRecord(record,_tapGuid,row);
                        OvpnTap current=_routes.Tap(_tapGuid);
                        // The TAP is read again after the registry write. If the adapter went down
                        // or its index no longer matches the planned row, the record is dropped
                        // and nothing is added.
                        if(!RunningLocked()||_stopping||current==null||!current.Up||current.Index!=row.InterfaceIndex){DeleteRecord(record);_ready=false;_failure="OpenVPN changed while preparing route repair.";return;}
                        OvpnRoutePlan freshPlan=OvpnRoutePlanner.Plan(current,_gateway,_routes.Read());
                        // The route is added only if a fresh plan still wants exactly the same
                        // owned row. Otherwise the table changed, and the record is dropped
                        // without touching routes.
                        if(!freshPlan.Missing.HasValue||!freshPlan.Missing.Value.SameOwnedRow(row))
                        {
                            DeleteRecord(record);
                            _ready=false;_failure=freshPlan.Ready?"OpenVPN routes changed; selected-route verification will retry.":freshPlan.Reason;
                            return;
                        }
                        uint error=_routes.Add(row);
                        // A nonzero Add result removes the journal record so no cleanup later
                        // targets a route that was never created.
                        if(error!=0){DeleteRecord(record);_ready=false;_failure="OpenVPN route creation failed ("+error+").";Log(_failure);return;}
                        Log("added missing "+OvpnRouteRow.Text(row.Destination)+"/1 if="+row.InterfaceIndex+" gateway="+OvpnRouteRow.Text(row.NextHop));
                        plan=OvpnRoutePlanner.Plan(_routes.Tap(_tapGuid),_gateway,_routes.Read());
                    }
                    bool ready=plan.Ready&&RunningLocked()&&!_stopping;
                    string reason=ready?"":plan.Reason;
                    if(ready)
                    {
                        // Owned routes are /1 rows on the TAP interface whose next hop is on-link
                        // for the TAP and, once a gateway is known, equal to it.
                        OvpnRouteRow[] owned=_routes.Read().Where(r=>r.IsHalf&&r.InterfaceIndex==tap.Index&&tap.GatewayOnLink(r.NextHop)&&(!_gateway.HasValue||r.NextHop==_gateway.Value)).ToArray();
                        // For each probe address, the route Windows would pick must match an owned
                        // row by interface and next hop. If one does not, the session is not
                        // ready, and no route is changed.
                        foreach(string target in new[]{"8.8.8.8","208.67.222.222"})
                        {
                            OvpnRouteRow selected=_routes.Best(OvpnRouteRow.Ip(target));
                            if(!owned.Any(r=>r.InterfaceIndex==selected.InterfaceIndex&&r.NextHop==selected.NextHop))
                            {ready=false;reason="Windows is selecting a different route for "+target+"; existing routes were preserved.";break;}
                        }
                    }
                    // Running and stopping are checked once more so a process that exited during
                    // the check is not reported ready.
                    _ready=ready&&RunningLocked()&&!_stopping&&!_stopped;_failure=_ready?"":reason;
                }
            }
        }
        /// <summary>
        /// Runs on a process event thread. The failure message is set only when the exit was not
        /// started by Stop. Journal cleanup runs on a separate task, and only if the process is
        /// confirmed gone.
        /// </summary>
        private void OnExited(Process sender)
        {
            lock(_gate)
            {
                if(!ReferenceEquals(sender,_process)||_stopped)return;
                _runningSnapshot=false;_ready=false;_initialized=false;
                if(!_stopping)_failure="OpenVPN engine has exited.";
                Log("owned OpenVPN process exited");
            }
            Task.Run(()=>{lock(_gate){if(!RunningLocked())CleanupRecords();}});
        }
        /// <summary>
        /// Returns false when another Stop is running or the engine survives. It returns true when
        /// the session is already stopped or shutdown finishes. The engine is signalled through the
        /// exit event and given 3 s, then killed and given 2 s more. _gate is not held while
        /// waiting, so the output and exit handlers can still run.
        /// </summary>
        public bool Stop()
        {
            if(Interlocked.CompareExchange(ref _stopWorker,1,0)!=0)return false;
            try
            {
                bool failedReady; bool running; Process process; EventWaitHandle exitEvent;
                // The fields are read under the lock; the slow waits below use these local copies.
                lock(_gate){if(_stopped)return true;failedReady=_ready;_stopping=true;running=RunningLocked();process=_process;exitEvent=_exitEvent;}
                if(running)
                {
                    try{if(exitEvent!=null)exitEvent.Set();process.WaitForExit(3000);}
                    catch{}
                    bool stillRunning;
                    try{stillRunning=!process.HasExited;}
                    catch{stillRunning=true;}
                    if(stillRunning){try{process.Kill();process.WaitForExit(2000);}catch{}}
                }
                lock(_gate)
                {
                    if(RunningLocked())
                    {
                        // If the engine survives, the earlier ready state is restored and
                        // _stopping is cleared so the caller can retry Stop.
                        _stopping=false;_ready=failedReady;
                        _failure="The OpenVPN engine could not be stopped. Retry disconnect.";
                        Log(_failure);return false;
                    }
                    _ready=false;_initialized=false;_stopped=true;
                    // Routes are cleaned up while _id is still set; CleanupRecords removes only
                    // this session's journal entries.
                    CleanupRecords();
                    // Handles are released only after the process is confirmed gone. Closing the
                    // job also ends anything still assigned to it, because of its kill-on-close
                    // flag.
                    if(_job!=IntPtr.Zero){CloseHandle(_job);_job=IntPtr.Zero;}
                    if(_exitEvent!=null){_exitEvent.Dispose();_exitEvent=null;}
                    if(_process!=null){_process.Dispose();_process=null;}
                    if(_directory!=null)
                    {
                        Wipe(Path.Combine(_directory,"auth.txt"));Wipe(Path.Combine(_directory,"connection.ovpn"));
                        try{Directory.Delete(_directory,false);}catch{}
                    }
                    Log("stopped; owned route cleanup checked");
                    return true;
                }
            }
            finally{Interlocked.Exchange(ref _stopWorker,0);}
        }
        /// <summary>
        /// The caller must hold _gate. It takes the DnsGuard lock and does nothing while the engine
        /// still runs. A failure leaves the records for the next Start's RecoverJournal and is
        /// reported through _failure.
        /// </summary>
        private void CleanupRecords()
        {
            try
            {
                using(IDisposable recovery=DnsGuard.TryLock(3000))
                {
                    if(recovery==null)throw new InvalidOperationException("Recovery lock is busy");
                    if(RunningLocked())return;
                    CleanupJournal(_routes,_id+"_");
                }
            }
            catch(Exception ex){_failure="OpenVPN route recovery is pending: "+Safe(ex.Message);Log(_failure);}
        }
        /// <summary>
        /// Made from the session id plus the row's destination, next hop and interface index as
        /// numbers, for example "&lt;id&gt;_&lt;destination&gt;_&lt;nexthop&gt;_12" for interface
        /// 12. The id prefix is what CleanupRecords filters on.
        /// </summary>
        private string RecordName(OvpnRouteRow row){return _id+"_"+row.Destination+"_"+row.NextHop+"_"+row.InterfaceIndex;}
        /// <summary>
        /// Always opens the 64-bit view, so 32-bit and 64-bit processes share one journal. The
        /// write mode creates the key; the read mode returns null when the key is absent.
        /// </summary>
        private static RegistryKey Journal(bool write)
        {
            using(RegistryKey hk=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64))
                return write?hk.CreateSubKey(JournalKey):hk.OpenSubKey(JournalKey,false);
        }
        /// <summary>
        /// Flushes the value and reads it back; a mismatch throws, so CheckRoutes never adds a
        /// route without a confirmed record.
        /// </summary>
        private static void WriteRecord(string name,string guid,OvpnRouteRow row)
        {
            string value=guid+"|"+row.Save();
            using(RegistryKey key=Journal(true)){key.SetValue(name,value,RegistryValueKind.String);key.Flush();if(key.GetValue(name) as string!=value)throw new InvalidOperationException("Route recovery record could not be verified");}
        }
        private static void DeleteRecord(string name)
        {
            using(RegistryKey key=Journal(true)){key.DeleteValue(name,false);key.Flush();}
        }
        /// <summary>
        /// Returns at once when the journal is empty. Otherwise it refuses while any process named
        /// openvpn or openvpn32 is alive, because a live engine may still use those routes. Then it
        /// cleans every record, whatever session wrote it.
        /// </summary>
        private static void RecoverJournal(IOvpnRouteTable routes)
        {
            using(RegistryKey key=Journal(false)){if(key==null||key.ValueCount==0)return;}
            foreach(string name in new[]{"openvpn","openvpn32"})
                foreach(Process p in Process.GetProcessesByName(name))
                    using(p)
                        if(!p.HasExited)throw new InvalidOperationException("OpenVPN route recovery is pending while another OpenVPN engine is running.");
            CleanupJournal(routes,null);
        }
        /// <summary>
        /// With a null prefix, every record is handled; otherwise only names that start with the
        /// prefix. For each record: no matching route means the record is stale and is dropped. A
        /// match that is not the owned row is left alone and its record dropped. An exact match is
        /// deleted only while the TAP GUID still resolves to the recorded interface index.
        /// </summary>
        private static void CleanupJournal(IOvpnRouteTable routes,string prefix)
        {
            string[] names;
            using(RegistryKey key=Journal(false)){if(key==null)return;names=key.GetValueNames();}
            // More than 64 records stops recovery entirely instead of processing an unbounded
            // list.
            if(names.Length>64)throw new InvalidOperationException("Too many route recovery records");
            foreach(string name in names)
            {
                if(prefix!=null&&!name.StartsWith(prefix,StringComparison.Ordinal))continue;
                string value;
                using(RegistryKey key=Journal(false)){value=key==null?null:key.GetValue(name) as string;}
                if(String.IsNullOrEmpty(value))continue;
                string[] part=value.Split('|');
                if(part.Length!=2||!Guid.TryParse(part[0],out Guid guid))throw new InvalidOperationException("Invalid route recovery identity");
                OvpnRouteRow row=OvpnRouteRow.Load(part[1]);
                OvpnRouteRow[] matches=routes.Read().Where(r=>r.SameKey(row)).ToArray();
                if(matches.Length==0){DeleteRecord(name);continue;}
                // Two or more routes with the same key throw instead of guessing which one to
                // remove.
                if(matches.Length!=1)throw new InvalidOperationException("Ambiguous route recovery row");
                if(!matches[0].SameOwnedRow(row)){DeleteRecord(name);continue;}
                OvpnTap tap=routes.Tap(guid.ToString("D"));
                if(tap==null||tap.Index!=row.InterfaceIndex)throw new InvalidOperationException("TAP identity cannot be confirmed for recovery");
                uint error=routes.Delete(matches[0]);
                // Zero and 1168 are both accepted; the re-read on the next line decides whether
                // the route is really gone.
                if(error!=0&&error!=1168)throw new InvalidOperationException("Route removal failed ("+error+")");
                if(routes.Read().Any(r=>r.SameKey(row)))throw new InvalidOperationException("Route removal could not be verified");
                // The record is removed only after the route's absence is confirmed. An exception
                // earlier in the loop leaves this record and all later ones for the next attempt.
                DeleteRecord(name);
            }
        }
        /// <summary>
        /// Tries SecurityHelper.SecureDeleteFile, then falls back to File.Delete; all errors are
        /// swallowed, so a missing file is not an error.
        /// </summary>
        private static void Wipe(string path){try{SecurityHelper.SecureDeleteFile(path);}catch{try{File.Delete(path);}catch{}}}
        /// <summary>
        /// Same GUID capture as OnLine but with no state changes. Null input yields null, and a
        /// match comes back as lower-case hyphenated text with the braces removed.
        /// </summary>
        internal static string ParseTapIdentity(string line)
        {
            Match match=TapIdentity.Match(line??"");
            Guid guid;
            return match.Success&&Guid.TryParse(match.Groups["id"].Value,out guid)?guid.ToString("D"):null;
        }
        /// <summary>
        /// Removes auth-user-pass, log, log-append, syslog, daemon and service lines, with or
        /// without a leading "--", so Start's own auth line and --service argument are the only
        /// ones and output stays on the redirected streams. Lines inside inline blocks such as
        /// &lt;ca&gt; … &lt;/ca&gt; are kept unchanged. A closing tag ends the block before the
        /// filter runs, so the tag itself is kept.
        /// </summary>
        internal static string PrepareConfiguration(string original)
        {
            StringBuilder builder=new StringBuilder();
            bool embedded=false;
            foreach(string line in (original??"").Replace("\r\n","\n").Split('\n'))
            {
                string t=line.Trim();
                if(t.StartsWith("</",StringComparison.Ordinal))embedded=false;
                if(!embedded&&Regex.IsMatch(t,@"^(?:--)?(?:auth-user-pass|log|log-append|syslog|daemon|service)\b",RegexOptions.IgnoreCase))continue;
                builder.AppendLine(line);
                if(t.StartsWith("<",StringComparison.Ordinal)&&!t.StartsWith("</",StringComparison.Ordinal))embedded=true;
            }
            return builder.ToString();
        }
        /// <summary>
        /// Redacts in this order: key/value secrets, such as "password=abc" becoming "password
        /// [redacted]"; the exact password; the username in any case; whole PEM blocks, including
        /// the BEGIN and END lines; and email addresses. Newlines are flattened and text longer
        /// than 1600 characters is cut with "...".
        /// </summary>
        private string Safe(string line)
        {
            line=line??"";
            line=Regex.Replace(line,@"(?i)(auth-token(?:-user)?|password|passwd|username|token)(?:\s+|[=:]\s*)[^\s,']+","$1 [redacted]");
            if(!String.IsNullOrEmpty(_password))line=line.Replace(_password,"[secret]");
            if(!String.IsNullOrEmpty(_username))line=Regex.Replace(line,Regex.Escape(_username),"[user]",RegexOptions.IgnoreCase);
            if(line.IndexOf("-----BEGIN",StringComparison.Ordinal)>=0)_insidePem=true;
            if(_insidePem){if(line.IndexOf("-----END",StringComparison.Ordinal)>=0)_insidePem=false;return "[certificate/key data omitted]";}
            line=Regex.Replace(line,@"[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}","[email]",RegexOptions.IgnoreCase);
            line=line.Replace('\r',' ').Replace('\n',' ');
            return line.Length>1600?line.Substring(0,1600)+"...":line;
        }
        /// <summary>
        /// Adds a UTC timestamp and the first eight characters of the session id to the sanitized
        /// message. Under LogGate it appends to Tail and to the file. The file is rotated to ".1"
        /// once the next write would pass 256 KiB, replacing any older ".1". File errors are
        /// ignored.
        /// </summary>
        private void Log(string message)
        {
            string line=DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss'Z'")+" "+_id.Substring(0,8)+" "+Safe(message);
            lock(LogGate)
            {
                Tail.Enqueue(line);while(Tail.Count>200)Tail.Dequeue();
                try
                {
                    Directory.CreateDirectory(DataRoot);
                    if(File.Exists(LogPath)&&new FileInfo(LogPath).Length+Encoding.UTF8.GetByteCount(line)+2>256*1024)
                    {
                        if(File.Exists(LogPath+".1"))File.Delete(LogPath+".1");
                        File.Move(LogPath,LogPath+".1");
                    }
                    File.AppendAllText(LogPath,line+Environment.NewLine,new UTF8Encoding(false));
                }
                catch{}
            }
        }
        /// <summary>
        /// Builds the summary from _latest under that session's lock, then takes the last 200 log
        /// lines from the file, or from Tail when there is no file or it cannot be read. Whole
        /// lines are dropped from the front until the body fits. For example, a 200-byte summary
        /// leaves a budget of 8192−200−4 = 7988 bytes. A body with no newline left loses 128
        /// characters at a time.
        /// </summary>
        public static string DiagnosticText()
        {
            string summary="OpenVPN: no session in this app.";
            OpenVpnRouteSession latest=_latest;
            if(latest!=null)lock(latest._gate)summary="OpenVPN: running="+latest.RunningLocked()+", ready="+latest._ready+", session="+latest._id+", TAP="+(latest._tapGuid??"unknown")+", reason="+latest.Safe(latest._failure);
            string body;
            lock(LogGate)
            {
                try{body=File.Exists(LogPath)?String.Join(Environment.NewLine,File.ReadAllLines(LogPath).Reverse().Take(200).Reverse().ToArray()):String.Join(Environment.NewLine,Tail.ToArray());}
                catch{body=String.Join(Environment.NewLine,Tail.ToArray());}
            }
            int max=8192-Encoding.UTF8.GetByteCount(summary)-4;
            while(body.Length>0&&Encoding.UTF8.GetByteCount(body)>Math.Max(0,max))
            {
                int newline=body.IndexOf('\n');
                body=newline>=0?body.Substring(newline+1):body.Substring(Math.Min(128,body.Length));
            }
            return summary+Environment.NewLine+body;
        }

        /// <summary>
        /// Creates an unnamed job, sets the kill-on-close limit flag and assigns the process. If
        /// either call fails or an exception occurs, the job is closed and zero is returned. The
        /// unmanaged buffer is freed in every case.
        /// </summary>
        private static IntPtr CreateOwnedJob(Process process)
        {
            IntPtr job=CreateJobObject(IntPtr.Zero,null);
            if(job==IntPtr.Zero)return IntPtr.Zero;
            JobLimits info=new JobLimits();
            info.Basic.Flags=0x2000; // Kill the process when the last job handle is closed.
            int length=Marshal.SizeOf(typeof(JobLimits));
            IntPtr data=Marshal.AllocHGlobal(length);
            try
            {
                Marshal.StructureToPtr(info,data,false);
                if(!SetInformationJobObject(job,9,data,(uint)length)||!AssignProcessToJobObject(job,process.Handle))
                {
                    CloseHandle(job);return IntPtr.Zero;
                }
                return job;
            }
            catch{CloseHandle(job);return IntPtr.Zero;}
            finally{Marshal.FreeHGlobal(data);}
        }
    }
}
