/*
 * Runs an agent's periodic collection work on one background thread, driven by settings cloned
 * from SettingsProvider. The constructor loads settings and decides whether to run at all: only
 * when a "server" value is present does Start launch _RunThread; otherwise it schedules
 * SelbeRia.Instance.Stop two seconds later. _RunThread loops once per sleep (60 seconds, or 10 in
 * debug mode), keeping one counter per job and running a job when its counter reaches its
 * interval. The main block reloads settings at most once a minute, asks the server for commands
 * and drives the module list. The static setters change interval fields on the instance held in
 * _current, and Stop ends the loop and signals the optional waiter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using AppPaths;
using BackgroundLogging;
using SelbeRia.Modules;

namespace SelbeRia
{
    public class Scheduler
    {
        /// <summary>
        /// Set by every constructor to the newest instance. Instance and all static Set…Interval
        /// methods read it, so calling a setter before any Scheduler exists throws
        /// NullReferenceException.
        /// </summary>
        private static Scheduler _current;
        /// <summary>
        /// Optional event supplied by the caller of the three-argument constructor; Stop and the
        /// end of _RunThread call Set on it. Null when built through the parameterless or
        /// debug-only constructor.
        /// </summary>
        private AutoResetEvent _waiter;
        private Thread _thread;
        private bool _running;
        private string _executable;
        private bool _debug;
        /// <summary>
        /// Guards _settings: _ReloadSettings swaps the snapshot and _GetSetting reads it under this
        /// lock, so a reader never sees a half-replaced object.
        /// </summary>
        private object _lock;
        /// <summary>
        /// Cloned snapshot of the provider's settings; stays null if the last reload threw after
        /// clearing it.
        /// </summary>
        private JObject _settings;
        /// <summary>
        /// True only when _IsService found a server value at construction; Start refuses to run the
        /// loop otherwise.
        /// </summary>
        private bool _autonomous;
        private Suppressor _suppressor;
        /// <summary>
        /// Time of the last throttled reload in CheckIfStillOnServer, compared against a 60-second
        /// window.
        /// </summary>
        private DateTime _settingsLastRead;
        /// <summary>
        /// Per-job intervals counted in scheduler passes, not seconds; each is compared with its
        /// own local counter in _RunThread and changed only through the static setters. With the
        /// default of 10 and a 60-second sleep, a job runs about every ten minutes or more.
        /// </summary>
        int securityBenchmarkInterval = 10;
        int fileAnalysisInterval = 10;
        int thorInterval = 10;
        int networkAdapterInterval = 10;
        int autorunsInterval = 10;
        int inventoryInterval = 10;
        int securitySoftwareInterval = 10;
        int remediationInterval = 10;
        int genericArtifactInterval = 10;

        /// <summary>
        /// Returns the most recently constructed scheduler, or null before one has been created.
        /// </summary>
        public static Scheduler Instance => _current;

        /// <summary>
        /// Sets the inventory check interval. The interval is only ever raised.
        /// </summary>
        /// <param name="intervalAsString">Integer indicating scheduler cycles</param>
        public static void SetInventoryInterval(string intervalAsString)
        {
            int interval;
            if (!int.TryParse(intervalAsString, out interval))
            {
                interval = 10;
            }
            // Only raises the value. With the field at 10, "5" leaves it at 10 and "25" sets 25; a
            // later unparsable string becomes 10 and so cannot undo the 25 either.
            if(interval > _current.inventoryInterval)
                _current.inventoryInterval = interval;            
        }


        /// <summary>
        /// Sets the Autoruns check interval.
        /// </summary>
        /// <param name="intervalAsString">Integer indicating scheduler cycles</param>
        public static void SetAutorunsInterval(string intervalAsString)
        {
            // Any parsed integer is stored as is, including zero and negatives. Because counters
            // are at least 1 when checked after a reset, any value of 1 or below makes the job run
            // on every pass. Null or unparsable input falls back to 10.
            int interval;
            if (!int.TryParse(intervalAsString, out interval))
            {
                interval = 10;
            }
            _current.autorunsInterval = interval;
        }

        /// <summary>
        /// Same parse-and-store rule as SetAutorunsInterval. The new value is used at the next loop
        /// pass, so if a counter already stands at 8 and the interval is lowered to 5, the job runs
        /// on that pass.
        /// </summary>
        public static void SetSecuritySoftwareInterval(string intervalAsString)
        {
            int interval;
            if (!int.TryParse(intervalAsString, out interval))
            {
                interval = 10;
            }
            _current.securitySoftwareInterval = interval;
        }

        /// <summary>
        /// Stores the file analysis interval under the same rules. With the 60-second sleep, "30"
        /// means runs at least 30 minutes apart, since each pass also spends time running jobs.
        /// </summary>
        public static void SetFileAnalysisInterval(string intervalAsString)
        {
            int interval;
            if (!int.TryParse(intervalAsString, out interval))
            {
                interval = 10;
            }
            _current.fileAnalysisInterval = interval;
        }

        /// <summary>
        /// Stores the interval for ThorAnalysisCollector under the same rules.
        /// </summary>
        public static void SetThorInterval(string intervalAsString)
        {
            int interval;
            if (!int.TryParse(intervalAsString, out interval))
            {
                interval = 10;
            }
            _current.thorInterval = interval;
        }

        /// <summary>
        /// Stores the interval for NetworkAdapterTrackingCollector under the same rules.
        /// </summary>
        public static void SetNetworkAdapterInterval(string intervalAsString)
        {
            int interval;
            if (!int.TryParse(intervalAsString, out interval))
            {
                interval = 10;
            }
            _current.networkAdapterInterval = interval;
        }

        /// <summary>
        /// Stores the interval that _RunThread uses for SecurityControlCollector, under the same
        /// rules.
        /// </summary>
        public static void SetSecurityBenchmarkInterval(string intervalAsString)
        {
            int interval;
            if (!int.TryParse(intervalAsString, out interval))
            {
                interval = 10;
            }
            _current.securityBenchmarkInterval = interval;
        }

        /// <summary>
        /// Also called from _RunThread after each remediation run with the provider's
        /// "remediationJobInterval", so a missing setting resets this interval to 10 on every run.
        /// </summary>
        public static void SetRemediationJobInterval(string intervalAsString)
        {
            int interval;
            if (!int.TryParse(intervalAsString, out interval))
            {
                interval = 10;
            }
            _current.remediationInterval = interval;
        }

        /// <summary>
        /// Stores the interval for GenericArtifactsCollector under the same rules.
        /// </summary>
        public static void SetGenericArtifactsJobInterval(string intervalAsString)
        {
            int interval;
            if (!int.TryParse(intervalAsString, out interval))
            {
                interval = 10;
            }
            _current.genericArtifactInterval = interval;
        }

        /// <summary>
        /// Builds a scheduler with no waiter and debug off; an attached debugger or the "-d"
        /// argument can still turn debug on.
        /// </summary>
        public Scheduler() : this(null,false)
        {

        }
        /// <summary>
        /// Builds a scheduler with no waiter, so Stop signals nothing.
        /// </summary>
        public Scheduler(bool debug) : this(null,debug)
        {

        }
        /// <summary>
        /// The order of steps matters: _lock must exist before _ReloadSettings locks on it, and
        /// settings must be loaded before _IsService reads the server value.
        /// </summary>
        public Scheduler(AutoResetEvent waiter,bool debug)
        {
            // The last-read time set next is pushed 100 days back, so the first
            // CheckIfStillOnServer call in the loop always reloads.
            BackgroundLogger.LogConditional( "creating scheduler" , true );

            // Read settings
            _settingsLastRead = DateTime.Now.AddDays(-100);
            // Created before _ReloadSettings, which locks on it. A null lock object would throw
            // ArgumentNullException inside that method's try and leave _settings null.
            _lock = new object();

            // Needed here because _IsService below reads the server value from this snapshot.
            _ReloadSettings();

            _debug = debug;
            // Registers this instance for Instance and the static setters; a later constructor
            // call replaces it.
            _current = this;
            _waiter = waiter;

            // An attached debugger forces debug mode, which shortens the loop's sleep to 10
            // seconds.
            if ( Debugger.IsAttached )
            {
                _debug = true;
            }

            // Only a configured server makes the scheduler autonomous, and the "-d" switch is
            // honoured only in that case.
            if ( _IsService() )
            {
                _autonomous = true;

                // Scans every process argument, including the executable path; the first exact
                // "-d" enables debug.
                foreach ( string arg in Environment.GetCommandLineArgs().ToList() )
                {
                    if ( arg == "-d" )
                    {
                        _debug = true;
                        break;
                    }
                }

                BackgroundLogger.LogConditional( "setting debug mode" , true );
            }
            else
            {
                // Without a server, Start will not run the loop.
                _autonomous = false;
                if ( SelbeRia.Instance != null )
                {
                    BackgroundLogger.LogConditional( "setting debug mode" , false );
                }
            }

            BackgroundLogger.LogConditional( "setting foreground" , false );
        }

        /// <summary>
        /// Checks whether a server is configured in the settings
        /// </summary>
        /// <returns>True if a server is configured</returns>
        private bool _IsService()
        {
            // Starts true and flips to false only when the "server" value is null or empty. A
            // whitespace-only value still counts as configured, since only IsNullOrEmpty is
            // checked.
            bool result = true;
            if ( string.IsNullOrEmpty( JSONExt.GetString(_settings,"server") ) )
            {
                result = false;
                BackgroundLogger.LogConditional( "no server configured" , false );
                BackgroundLogger.LogConditional( "running in foreground" , false );
            }
            return result;
        }

        /// <summary>
        /// Reads the most recent service settings
        /// </summary>
        private void _ReloadSettings()
        {
            try
            {
                // Clearing before cloning means a failing Clone leaves _settings null rather than
                // the old snapshot. Later _GetSetting calls then log the failure and return null.
                lock ( _lock )
                {
                    _settings = null;
                    _settings = SettingsProvider.GetInstance().Clone();

                    BackgroundLogger.Log(nameof(_ReloadSettings), "Settings reloaded", true);
                }
            }
            catch ( Exception ex )
            {
                // Errors are logged and swallowed, so construction and the loop continue with
                // whatever _settings holds.
                BackgroundLogger.Log(nameof(_ReloadSettings), "ERROR",false);
                BackgroundLogger.Log(nameof(_ReloadSettings), ex.Message??"",false);
                BackgroundLogger.Log(nameof(_ReloadSettings), ex.StackTrace??"",false);
            }
        }


        /// <summary>
        /// Reloads at most once per 60 seconds and returns whether it did. A call 45 seconds after
        /// the last reload logs and returns false, while one 65 seconds after reloads.
        /// </summary>
        private bool CheckIfStillOnServer(String server)
        {
            BackgroundLogger.Log(nameof(CheckIfStillOnServer), "Server check ...", true);

            bool result = false;

            // Only calls once /min. Being in the collection of the list of commands loop limit frequency of calls. 
            if ( ( DateTime.Now - _settingsLastRead ).TotalSeconds >= 60 )
            {
                result = true;
                // Stamped before the reload, so a reload that fails is not retried until another
                // 60 seconds pass.
                _settingsLastRead = DateTime.Now;
                _ReloadSettings();
                BackgroundLogger.Log(nameof(CheckIfStillOnServer), "Server reload settings", false );
            }
            else
            {
                BackgroundLogger.Log(nameof(CheckIfStillOnServer), "Server check Append later", false );
            }
            return result;

        }

        /// <summary>
        /// Gets a server setting
        /// </summary>
        /// <param name="key">Setting name</param>
        /// <returns>Value for the setting</returns>
        private string _GetSetting(string key)
        {
            // Returns null when the key is absent or the snapshot is missing. Otherwise it returns
            // JToken.ToString, which gives a string value's plain text and JSON text for objects
            // or arrays.
            string result = null;

            lock ( _lock )
            {
                try
                {
                    if ( _settings.Property(key) != null )
                    {
                        result = _settings[key].ToString();
                    }
                }
                catch ( Exception ex )
                {
                    BackgroundLogger.Log( nameof(_GetSetting) , "settings["+key+"] from server settings is..."  ,false );
                    BackgroundLogger.Log( nameof(_GetSetting) , ex.Message ?? "" , false );
                    BackgroundLogger.Log( nameof(_GetSetting) , ex.StackTrace ?? "" , false );
                }
            }

            // Logged after the lock is released, so logging does not hold up a concurrent reload.
            BackgroundLogger.Log( nameof(_GetSetting) , "settings[" + key +"] from server settings is..." + result + "\n*******************\n*******************\n" , true );

            return result;
        }

        /// <summary>
        /// Asks the server for pending commands
        /// </summary>
        /// <param name="url">Server address</param>
        private async Task CheckCommands(string url)                                                
        {
            BackgroundLogger.Log(nameof(CheckCommands), "Checking commands ...", true);

            APIClient client = new APIClient(url);

            JObject parameters = new JObject();
            parameters.Add("deviceGuid", SettingsProvider.GetDeviceGuid());
            parameters.Add("externalIP", ExternalIP.Value);

            ApiResult response = client.Call(parameters);

            bool updateCommand = true;
            bool isSuppressed = true;

            if (response.Success && !String.IsNullOrWhiteSpace(response.Result))
            {
                JObject originalJsonCmds = null;

                try
                {
                    // A reply that is not a JSON object is logged and leaves originalJsonCmds
                    // null, which skips the check of the server-supplied commands.
                    originalJsonCmds = JObject.Parse(response.Result);
                }
                catch (Exception ex)
                {
                    BackgroundLogger.Log( nameof(CheckCommands) , "The server's reply is not JSON: " + ex.Message , false );
                }

                if (originalJsonCmds != null)
                {

                    var cmdsToRunStatus = originalJsonCmds["cmdsToRun"];

                    // The server's own commands count only when cmdsToRun is the string "false"
                    // (case and surrounding spaces ignored) and commands is a non-blank string. In
                    // that case the local "commands" setting is not consulted.
                    if (cmdsToRunStatus != null && cmdsToRunStatus.Type == JTokenType.String && (cmdsToRunStatus).ToString().ToLower().Trim() == "false")
                    {

                        if ( originalJsonCmds["commands"]?.Type == JTokenType.String)
                        {
                            if (!string.IsNullOrWhiteSpace(originalJsonCmds["commands"].ToString()))
                            {
                                updateCommand = false;
                                isSuppressed = false;
                            }
                        }
                    } 
                    
                }

                // When the server's reply did not supply commands, the local "commands" setting
                // from the snapshot is checked instead; a missing or blank setting is skipped.
                if ( updateCommand == true )
                {

                    try
                    {
                        string tempCmds = _settings["commands"]?.ToString();

                        if ( !String.IsNullOrWhiteSpace(tempCmds) )
                        {
                            // Splits on each character of Environment.NewLine and drops empty
                            // entries, so on Windows "a\r\nb" gives "a" and "b". Each entry is
                            // then trimmed.
                            string[] commands = tempCmds.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                            var commandsToExec = commands?.Select(x => x.Trim()).ToList() ?? new List<string>();

                            if ( commandsToExec != null && commandsToExec.Count() > 0 )
                            {
                                isSuppressed = false;
                            }
                        }
                    }
                    catch ( Exception ex )
                    {
                        BackgroundLogger.Log( nameof(CheckCommands) , "ERROR" , false );
                        BackgroundLogger.Log( nameof(CheckCommands) , ex.Message , false );
                        BackgroundLogger.Log( nameof(CheckCommands) , ex.StackTrace , false );
                    }
                }


                originalJsonCmds = null;
            }
            else
            {
                BackgroundLogger.Log( nameof(CheckCommands) , "ERROR" , false );
                // On failure, the result text is logged, falling back to the raw reply.
                BackgroundLogger.Log( nameof(CheckCommands) , response.Result ?? response.Raw ?? "" , false );
            }

            parameters = null;

            BackgroundLogger.Log( nameof(CheckCommands) , "URL is loaded ... ", false );
        }

        /// <summary>
        /// Prepares and runs the scheduler
        /// </summary>
        public void Start()
        {
            try
            {
                BackgroundLogger.Log(nameof(Start), "BEGIN",true);
                // Without a server there is nothing to do. A separate thread waits two seconds and
                // then stops the host through SelbeRia.Instance, and the loop is never started.
                if ( !_autonomous )
                {
                    BackgroundLogger.Log(nameof(Start), "autonomous start: false",false);
                    new Thread(() => {Thread.Sleep(2000); SelbeRia.Instance.Stop(); }).Start();
                    return;
                }
                
                // The data directory is set to the executable's folder before the thread starts,
                // because _RunThread derives the logs and config folders from it.
                _executable = Process.GetCurrentProcess().MainModule.FileName;

                PathProvider.SetDataDirectory(Path.GetDirectoryName(_executable));

                _running = true;
                _thread = new Thread(_RunThread);
                // As a background thread, the loop does not keep the process alive on its own.
                _thread.IsBackground = true;
                _thread.Start();
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("Started");
                BackgroundLogger.Log(nameof(Start), "starting thread",false);
            }
            catch ( Exception ex )
            {
                BackgroundLogger.Log(nameof(Start), "ERROR",false);
                BackgroundLogger.Log(nameof(Start), ex.Message??"",false);
                BackgroundLogger.Log(nameof(Start), ex.StackTrace??"",false);
            }
        }

        /// <summary>
        /// Stops the scheduler loop
        /// </summary>
        public void Stop()
        {
            // The loop reads this flag only at the top of each pass, so stopping can take up to
            // one full sleep (60 seconds, or 10 in debug) plus the time of any jobs in progress.
            _running = false;
            
            if ( _waiter != null )
            {
                // Each Set on an AutoResetEvent releases at most one waiting thread; _RunThread
                // signals again after its modules have stopped.
                _waiter.Set();
                _waiter.Set();
            }

            BackgroundLogger.Log( nameof(Stop) , "Stopping..."  ,false );
        }

        /// <summary>
        /// Scheduler loop
        /// </summary>
        private void _RunThread()
        {

            BackgroundLogger.Log( nameof(_RunThread) , "Running..."  ,true );

            // Every counter starts equal to the default interval of 10, so with default intervals
            // each job runs on the first pass and then once every interval passes.
            int iterations = 10;
            int sysmonIterations = 10;
            int eventLogIterations = 10;
            int inDepthIterations = 10;
            int macroIterations = 10;
            int iterator = 10;
            int sysmonIterator = 10;
            int eventLogIterator = 10;
            int inDepthIterator = 10;
            int macroIterator = 10;
            int securityBenchmarkIterator = 10;
            int networkAdapterIterator = 10;
            int thorIterator = 10;
            int fileAnalysisIterator = 10;
            int securitySoftwareIterator = 10;
            int autorunsIterator = 10;
            int inventoryIterator = 10;
            int remediationIterator = 10;
            int genericArtifactIterator = 10;
            string serverSetting = null;

            try
            {
                BackgroundLogger.Log( nameof(_RunThread) , "Preparing directories ..." , true );

                // Logs and config live under the data directory that Start set. If this setup
                // throws, the error is logged and the loop still starts.
                PathProvider.SetLogDirectory( Path.Combine( PathProvider.GetDataDirectory() , "logs" ) );
                PathProvider.SetConfigDirectory( Path.Combine( PathProvider.GetDataDirectory() , "config" ) );

                // always ensure the directories exist
                if ( !Directory.Exists( PathProvider.GetLogDirectory() ) )
                {
                    Directory.CreateDirectory( PathProvider.GetLogDirectory() );
                }
                if ( !Directory.Exists( PathProvider.GetConfigDirectory() ) )
                {
                    Directory.CreateDirectory( PathProvider.GetConfigDirectory() );
                }
                if ( !Directory.Exists( PathProvider.GetUpdateDirectory() ) )
                {
                    Directory.CreateDirectory( PathProvider.GetUpdateDirectory() );
                }
                if ( !Directory.Exists( Path.Combine( PathProvider.GetUpdateDirectory() , "data" ) ) )
                {
                    Directory.CreateDirectory( Path.Combine( PathProvider.GetUpdateDirectory() , "data" ) );
                }
                
                // The server address is read once here; later settings reloads do not change the
                // address used by CheckCommands and the settings-fetcher module.
                serverSetting = _GetSetting("server");

                // Created once per run; its Seconds is updated from the "timeout" setting in each
                // main block.
                _suppressor = new Suppressor(Path.Combine(PathProvider.GetDataDirectory(),"expiry.txt"));
                SettingsProvider.GetInstance();

                BackgroundLogger.Log( nameof(_RunThread) , "Settings are updated ..." , false );
            }
            catch ( Exception ex )
            {
                BackgroundLogger.Log(nameof(_RunThread), "ERROR",false);
                BackgroundLogger.Log(nameof(_RunThread), ex.Message??"",false);
                BackgroundLogger.Log(nameof(_RunThread), ex.StackTrace??"",false);
            }

            while ( _running == true )
            {
                // Main block: runs on the first pass and then every macroInterval passes. It
                // reloads settings, applies the timeout, checks commands, collects device info,
                // starts the settings fetcher, lets every module send, runs cleanup and finally
                // rereads its own interval.
                if ( iterator >= iterations )
                {
                    // Remove non-essential files
                    string doc = Path.Combine(PathProvider.GetDataDirectory(), "SelbeRia.xml");
                    // Deleted on every main block, so the file never persists across blocks.
                    if ( File.Exists( doc ) )
                    {
                        File.Delete( doc );
                    }
                    
                    SettingsProvider.GetDeviceGuid();                         // Ensure a Device Guid exists
                    
                    try
                    {
                        CheckIfStillOnServer(serverSetting);
                        BackgroundLogger.Log( nameof(_RunThread) , "CheckIfStillOnServer ... Done" , false );
                    }
                    catch ( Exception exc )
                    {
                        BackgroundLogger.Log( nameof(_RunThread) , "ERROR" , false );
                        BackgroundLogger.Log( nameof(_RunThread) , exc.Message , false );
                        BackgroundLogger.Log( nameof(_RunThread) , exc.StackTrace , false );
                    }

                    try
                    {
                        int timeout = 0;
                        // Only a positive integer "timeout" changes the suppressor. Zero,
                        // negative, missing or non-numeric values keep its current Seconds.
                        if ( int.TryParse( _GetSetting( "timeout" ) , out timeout ) && timeout > 0 )
                        {
                            _suppressor.Seconds = timeout;
                        }
                    }
                    catch ( Exception exc )
                    {
                        BackgroundLogger.Log( nameof(_RunThread) , "ERROR" , false );
                        BackgroundLogger.Log( nameof(_RunThread) , exc.Message , false );
                        BackgroundLogger.Log( nameof(_RunThread) , exc.StackTrace , false );
                    }

                    try
                    {
                        BackgroundLogger.Log( nameof(_RunThread) , "CheckCommands ..." , true );
                        // Blocks this thread until the command check finishes; exceptions are
                        // logged and the block continues.
                        CheckCommands(serverSetting).GetAwaiter().GetResult();
                        BackgroundLogger.Log( nameof(_RunThread) , "CheckCommands ... Successfully", false);
                    }
                    catch ( Exception ex )
                    {
                        BackgroundLogger.Log( nameof(_RunThread) , "CheckCommands Error???",false);
                        BackgroundLogger.Log( nameof(_RunThread) , ex.Message,false);
                        BackgroundLogger.Log( nameof(_RunThread) , ex.StackTrace,false);
                    }

                    try
                    {
                        DeviceInfo.CollectManual();
                        DeviceInfo.CollectOSInfo();
                        DeviceInfo.CollectPCInfo();
                    }
                    catch ( Exception ex )
                    {
                        BackgroundLogger.Log(nameof(_RunThread), "ERROR",false);
                        BackgroundLogger.Log(nameof(_RunThread), ex.Message,false);
                        BackgroundLogger.Log(nameof(_RunThread), ex.StackTrace,false);
                    }

                    BackgroundLogger.Log(nameof(_RunThread), "Start module loop ... ",true );

                    // Only the module with id "ServerSettingFetcher" is started, and it gets an
                    // APIClient for the server address read before the loop.
                    foreach ( ModuleBase module in ModuleList.List )
                    {
                        try
                        {
                            if (module.ModuleId == "ServerSettingFetcher" )
                            {
                                module.Start(new APIClient(serverSetting));
                            }
                        }
                        catch ( Exception exc )
                        {
                            BackgroundLogger.Log(nameof(_RunThread), "Caught exception (but continuing): Module is loaded..."+module.ModuleId+"",false);
                            BackgroundLogger.Log(nameof(_RunThread), exc.Message,false);
                            BackgroundLogger.Log(nameof(_RunThread), exc.StackTrace,false);
                        }
                    }

                    BackgroundLogger.Log(nameof(_RunThread), "End module loop ... ",false );

                    BackgroundLogger.Log( nameof(_RunThread) , "Start collectors loop ... "  ,true );

                    // Every module sends its data in list order. Stop sits outside the try, so it
                    // still runs after Send throws.
                    foreach (ModuleBase module in ModuleList.List)
                    {
                        try
                        {
                            module.Send().GetAwaiter().GetResult();

                        }
                        catch ( Exception exc )
                        {
                            BackgroundLogger.Log(nameof(_RunThread), "Caught exception (but continuing): Module is loaded..."+module.ModuleId+"",false);
                            BackgroundLogger.Log(nameof(_RunThread), exc.Message,false);
                            BackgroundLogger.Log(nameof(_RunThread), exc.StackTrace,false);
                        }
                        module.Stop();
                    }

                    BackgroundLogger.Log( nameof(_RunThread) , "Collectors are Loaded ..."  ,false );

                    // Cleanup and uninstall jobs run only after every module has sent and stopped,
                    // and pending files are cleared after them.
                    new Collections.CleanupJobs().Collect();
                    new Collections.UninstallJobs().Collect();

                    BackgroundLogger.Log(nameof(_RunThread), "Cleanup ... ",true);
                    // Cleanup
                    PathProvider.ClearPendingFiles();
                    BackgroundLogger.Log(nameof(_RunThread), "Cleanup ... Done",false);

                    BackgroundLogger.Log(nameof(_RunThread), " Trying to force Gabage Collector ...", true);

                    GC.Collect();
                    GC.WaitForPendingFinalizers();

                    BackgroundLogger.Log(nameof(_RunThread), " Trying to force Gabage Collector ... Done", false);

                    // The spacing of the next main block comes from "macroInterval" in the
                    // snapshot. A missing value parses "10", and a non-numeric one also falls back
                    // to 10. For example, "30" puts main blocks at least 30 minutes apart with the
                    // 60-second sleep, or 5 minutes in debug.
                    if ( !int.TryParse( _GetSetting("macroInterval") ?? "10" , out iterations ) )
                    {
                        iterations = 10;
                    }
                    
                    // Reset to 0 before the increment at the end of the pass, so a value of N runs
                    // the block every N passes.
                    iterator = 0;

                    BackgroundLogger.Log(nameof(_RunThread), string.Format( "macroInterval is set for {0}" , iterations ) , false ); 
                }

                if ( sysmonIterator >= sysmonIterations )
                {
                    // Sysmon, event log, in-depth and macro info jobs read their intervals from
                    // SettingsProvider.GetInstance() directly rather than from the cloned
                    // snapshot. A missing or non-numeric value means 10.
                    new Collections.SysmonLogCollector().Collect();
                    BackgroundLogger.Log( nameof(_RunThread) , "Sysmon logs are collected ..." , true );
                    if ( !int.TryParse( SettingsProvider.GetInstance().GetSetting( "sysmonInterval" ) ?? "10" , out sysmonIterations ) )
                    {
                        sysmonIterations = 10;
                    }
                    BackgroundLogger.Log( nameof(_RunThread) , string.Format( "sysmonInterval is set for {0}" , sysmonIterations ) , false );
                    sysmonIterator = 0;
                }

                if ( eventLogIterator >= eventLogIterations )
                {
                    new Collections.EventLogCollector().Collect();
                    BackgroundLogger.Log( nameof(_RunThread) , "Event logs are collected ..." , true );
                    if ( !int.TryParse( SettingsProvider.GetInstance().GetSetting( "eventInterval" ) ?? "10" , out eventLogIterations ) )
                    {
                        eventLogIterations = 10;
                    }
                    BackgroundLogger.Log( nameof(_RunThread) , string.Format( "eventInterval is set for {0}" , eventLogIterations ) , false );
                    eventLogIterator = 0;
                }

                if ( inDepthIterator >= inDepthIterations )
                {
                    new Collections.InDepthAnalysis().Collect();
                    BackgroundLogger.Log( nameof(_RunThread) , "In-depth analysis is collected ..." , true );
                    if ( !int.TryParse( SettingsProvider.GetInstance().GetSetting( "inDepthInterval" ) ?? "10" , out inDepthIterations ) )
                    {
                        inDepthIterations = 10;
                    }
                    BackgroundLogger.Log( nameof(_RunThread) , string.Format( "inDepthInterval is set for {0}" , inDepthIterations ) , false );
                    inDepthIterator = 0;
                }

                if ( macroIterator >= macroIterations )
                {
                    new Collections.MacroInfoCollector().Collect();
                    BackgroundLogger.Log( nameof(_RunThread) , "Macro info is collected ..." , true );
                    if ( !int.TryParse( SettingsProvider.GetInstance().GetSetting( "macroInfoInterval" ) ?? "10" , out macroIterations ) )
                    {
                        macroIterations = 10;
                    }
                    BackgroundLogger.Log( nameof(_RunThread) , string.Format( "macroInfoInterval is set for {0}" , macroIterations ) , false );
                    macroIterator = 0;
                }

                // This job and those below use the instance interval fields. Only remediation's
                // interval is reread in this loop; the others change only through the static
                // setters.
                if ( autorunsIterator >= autorunsInterval )
                {
                    new Autoruns.AutorunsCollector().Collect();
                    autorunsIterator = 0;
                }

                if ( inventoryIterator >= inventoryInterval )
                {
                    new Autoruns.InventoryCollector().Collect();
                    inventoryIterator = 0;
                }

                if ( securitySoftwareIterator >= securitySoftwareInterval )
                {
                    new Collections.SecuritySoftware().Collect();
                    securitySoftwareIterator = 0;
                }

                if ( fileAnalysisIterator >= fileAnalysisInterval )
                {
                    new Collections.FileAnalysisCollector().Collect();
                    fileAnalysisIterator = 0;
                }

                if ( thorIterator >= thorInterval )
                {
                    new Collections.ThorAnalysisCollector().Collect();
                    thorIterator = 0;
                }

                if ( networkAdapterIterator >= networkAdapterInterval )
                {
                    new Collections.NetworkAdapterTrackingCollector().Collect();
                    networkAdapterIterator = 0;
                }

                if ( securityBenchmarkIterator >= securityBenchmarkInterval )
                {
                    new Collections.SecurityControlCollector().Collect();
                    securityBenchmarkIterator = 0;
                }

                if ( remediationIterator >= remediationInterval )
                {
                    new Collections.RemediationJobs().Collect();
                    // Rereads the remediation interval after each run through the static setter,
                    // which writes to _current; a missing or non-numeric setting resets it to 10.
                    SetRemediationJobInterval( SettingsProvider.GetInstance().GetSetting( "remediationJobInterval" ) );
                    remediationIterator = 0;
                }

                if ( genericArtifactIterator >= genericArtifactInterval )
                {
                    new Collections.GenericArtifactsCollector().Collect();
                    genericArtifactIterator = 0;
                }

                // Debug mode shortens each pass from 60 to 10 seconds. Since all intervals are
                // counted in passes, debug runs every job six times as often.
                int sleepMilliseconds = 60000;
                if ( _debug )
                {
                    sleepMilliseconds = 10000;
                }

                // Counters are incremented after the checks, so a counter just reset to 0 is 1 at
                // the next check.
                iterator++;
                sysmonIterator++;
                eventLogIterator++;
                inDepthIterator++;
                macroIterator++;
                securityBenchmarkIterator++;
                networkAdapterIterator++;
                thorIterator++;
                fileAnalysisIterator++;
                securitySoftwareIterator++;
                autorunsIterator++;
                inventoryIterator++;
                remediationIterator++;
                genericArtifactIterator++;

                Thread.Sleep( sleepMilliseconds );
            }

            try
            {
                BackgroundLogger.Log(nameof(_RunThread), "Iterator is loaded end ...",true);
                // Once the loop ends, every module is stopped again, and the waiter is then
                // signalled so a thread waiting on it can continue.
                foreach ( ModuleBase module in ModuleList.List )
                {
                    module.Stop();
                }

                if ( !_running && _waiter != null )
                {
                    _waiter.Set();
                    _waiter.Set();
                }

                BackgroundLogger.Log(nameof(_RunThread), "Survey is completed!",false);
            }
            catch ( Exception ex )
            {
                BackgroundLogger.Log(nameof(_RunThread), "ERROR",false);
                BackgroundLogger.Log(nameof(_RunThread), ex.Message??"",false);
                BackgroundLogger.Log(nameof(_RunThread), ex.StackTrace??"",false);
            }
        }
    }
}
