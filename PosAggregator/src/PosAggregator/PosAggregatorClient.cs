/*
 * Schedules replication runs for a set of remote sources and reports each run through events.
 * Setup loads the sources from a message and arms a one-shot timer. When it fires,
 * startNextAggregation marks the chosen source running and calls Runner.Run on a thread-pool
 * thread, then updates the source's success or failure times and re-arms the timer. The source
 * list, each source's running flag and times, and the timer are shared by callers, the timer
 * callback and pool threads, and are changed under _lock. Scheduling picks nothing while five or
 * more sources run, but PullData starts a named source without that limit, and Delete clears the
 * list and stops scheduling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using PosAggregator.BL;
using PosAggregator.Data;
using DRAREREX.Misc;

namespace PosAggregator
{
    public class PosAggregatorClient : DRAREREX.Clients.Implementation.DRAREREXClient
    {
        /// <summary>
        /// Raised from thread-pool threads during a run; TaskComplete carries the result and
        /// whether the source had failed before, TaskFail the exception message.
        /// </summary>
        public event EventHandler<RemoteSourceEventArgs> TaskStarted;
        public event EventHandler<RemoteSourceEventArgs> TaskComplete;
        public event EventHandler<RemoteSourceEventArgs> TaskFail;

        private void onTaskStarted(RemoteSourceStatus s)
        {
            Trace.WriteLine(string.Format("{1} notifyStart {0}",s.Slave,DateTime.Now));
            raise(TaskStarted, new RemoteSourceEventArgs(s));
        }

        private void onTaskComplete(RemoteSourceStatus s, IReplicateResult result, bool restoreFromFail)
        {
            Trace.WriteLine(string.Format("{1} notifyComplete {0}",s.Slave,DateTime.Now));
            raise(TaskComplete, new RemoteSourceEventArgs(s, result, restoreFromFail));
        }

        private void onTaskFail(RemoteSourceStatus s, string reason)
        {
            Trace.WriteLine(string.Format("{1} notifyFail {0}", s.Slave,DateTime.Now));
            raise(TaskFail, new RemoteSourceEventArgs(s, reason));
        }

        /// <summary>
        /// A subscriber's error is traced; it neither counts as a failed run nor escapes the pool
        /// thread.
        /// </summary>
        private void raise(EventHandler<RemoteSourceEventArgs> handler, RemoteSourceEventArgs e)
        {
            try
            {
                handler.RaiseEvent(this, e);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        #region Fields

        /// <summary>
        /// Guards _remoteSources, the IsRunning and time fields of each source, and _timer; the
        /// Monitor is reentrant, so armTimer can call stopTimer while holding it.
        /// </summary>
        private object _lock = new object();

        /// <summary>
        /// Коллекция источников
        /// </summary>
        private List<RemoteSourceStatus> _remoteSources = new List<RemoteSourceStatus>();
        /// <summary>
        /// One-shot timer: a new one replaces it on every arm, and it is null when nothing is
        /// scheduled.
        /// </summary>
        private Timer _timer;

        #endregion Fields

        #region Constructor

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="logger">Провайдер записи журнала в консоль</param>
        public PosAggregatorClient(string type, string id, string name, string slave, ILogWriter logger)
            : base(type, id, name)
        {
            // Runner and Logger are set once here and then read from timer and pool threads.
            Runner = new ReplicationRunner();
            Logger = logger;
           
        }

        #endregion Constructor

        #region PosAggregatorClient Members
        #region Properties

        #region Properties (runner)

        public IStoredProcRunner Runner { get; private set; }

        #endregion Properties (runner)

        #region Properties (logger)

        public ILogWriter Logger { get; private set; }

        #endregion Properties (logger)

        #endregion Properties

        #region Methods


        #region Methods (scheduling)

        private void stopTimer()
        {
            lock (_lock)
            {
                if (_timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        private void armTimer()
        {
            var item = getNextItem();
            var delay = getNextDelay(item);
            // Example: a source due 30 seconds from now gives 30000 ms; the int cast drops
            // fractional milliseconds.
            var delayMilliseconds = (int) delay.TotalMilliseconds;
            
            Logger.WriteLog(string.Format("{0} next delay {1}", DateTime.Now, delayMilliseconds));
            lock (_lock)
            {
                // Any pending timer is disposed first, so only the latest schedule fires; with no
                // sources left no timer is created and scheduling stops until Setup loads sources
                // again.
                stopTimer();

                if (_remoteSources.Count != 0)
                {
                    // The item is captured now; when getNextItem returned null the timer still
                    // fires after the minimum delay, so the list is polled again.
                    _timer = new Timer(s => 
                         {
                              startNextAggregation(item);
                         }, 
                        null, delayMilliseconds, Timeout.Infinite);
                }
            }
        }

        #endregion Methods (scheduling)

        #region Methods (public)

        public void Setup(Msg msg)
        {
            Logger.WriteLog(string.Format("{0} Setup", DateTime.Now)); 
            stopTimer();
            lock (_lock)
            {
                // The list is replaced wholesale; every source starts idle with both times at
                // DateTime.MinValue, meaning no run has succeeded or failed yet.
                _remoteSources = (from s in msg.GetUnion("SERVER")
                                  select new RemoteSourceStatus
                                  {
                                      Slave = s.GetParam("slave"),
                                      Timeout = (UInt32)s.GetParamAsInt32("timeout"),
                                      ConnectionString = s.GetParam("connectionstring"),
                                      Active = s.GetParamAsBool("active"),
                                      LastSuccessTime = DateTime.MinValue,
                                      LastFailTime = DateTime.MinValue,
                                      IsRunning = false
                                  }).ToList();
            }

            armTimer();
        }

        private RemoteSourceStatus getNextItem()
        {
            lock (_lock)
            {
                var countRunning = _remoteSources.Count(s => s.IsRunning);
                // With five or more runs in progress nothing new is picked, and armTimer falls
                // back to the minimum delay to check again.
                if (countRunning >= 5) return null;

                // Among active idle sources the one with the earliest NextTime wins;
                // FirstOrDefault gives null when none qualifies.
                return _remoteSources
                    .Where(s => s.Active && !s.IsRunning)
                    .OrderBy(s => s.NextTime)
                    .FirstOrDefault();
            }
        }

        private TimeSpan getNextDelay(RemoteSourceStatus item)
        {
            lock (_lock)
            {
                // A source not yet due is waited for until its NextTime; a null item or an overdue
                // source gets the minimum delay instead of zero or a negative wait.
                DateTime now = DateTime.Now;
                if (item != null && item.NextTime > now)
                {
                    return item.NextTime - now;
                }

                return Constants.MINIMUM_TIMER_DELAY;
            }
        }

        private void startNextAggregation (RemoteSourceStatus item)
        {
            Logger.WriteLog (string.Format("{0} startNextAggregation fired (item = {1})", 
                DateTime.Now, item != null ? item.Slave : "<null>"));

            bool idle;
            lock (_lock)
            {
                // The item was picked before the timer fired and may have been started since, so
                // it is checked again here. Marked running before queueing so the re-arm below does
                // not pick the same source again.
                idle = item != null && !item.IsRunning;
                if (idle) item.IsRunning = true;
            }

            if (idle)
            {
                ThreadPool.QueueUserWorkItem(o =>
                {
                    try
                    {
                        var isFailedPreviously = false;
                        lock (_lock)
                        {
                            // A fail time other than MinValue means the last run failed; it is
                            // passed on as restoreFromFail to TaskComplete.
                            isFailedPreviously = item.LastFailTime != DateTime.MinValue;
                        }

                        onTaskStarted(item);
                        var result = Runner.Run(item.Slave, item.ConnectionString);
                        onTaskComplete(item, result, isFailedPreviously);

                        lock (_lock)
                        {
                            // Success clears the fail time, so the next completed run reports
                            // restoreFromFail as false.
                            item.LastSuccessTime = DateTime.Now;
                            item.LastFailTime = DateTime.MinValue;
                            item.IsRunning = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reached mainly by exceptions from Runner.Run, since raise swallows
                        // subscriber errors; the source stays active and IncreaseTimeout is
                        // applied before it is freed.
                        onTaskFail(item, ex.Message);

                        lock (_lock)
                        {
                            item.LastFailTime = DateTime.Now;
                            item.IncreaseTimeout();
                            item.IsRunning = false;
                        }
                    }

                    Logger.WriteLog("armTimer on task completion!!!");
                    // Re-arming after each run lets a source freed here, or one held back by the
                    // five-run limit, be scheduled again.
                    armTimer();
                });
            }

            else
            {
                Logger.WriteLog(string.Format("{0} no items", DateTime.Now));
            }

            // Re-armed at once as well, whether a run was queued or not, so other due sources are
            // not held back until this run ends.
            armTimer();
        }

        // not used
        [Conditional ("DEBUG")]
        private void traceThreads ()
        {
            int workerThreads;
            int completionPortThreads;

            ThreadPool.GetAvailableThreads(out workerThreads, out completionPortThreads);
            Trace.TraceInformation("\nAvailable threads: workerThreads {0}, completionPortThreads {1}", workerThreads, completionPortThreads);
        }

        // not used
        [Conditional("DEBUG")]
        private void traceRemoteSources ()
        {
            // lstStopped also lists inactive sources, since it keeps any source that is inactive
            // or idle.
            var lstDisabled = _remoteSources.Where(s => !s.Active).Select(s => string.Format("{0}|{1}|{2}(next{3}) ", s.Slave, s.LastSuccessTime.TimeOfDay, s.LastFailTime.TimeOfDay, s.NextTime.TimeOfDay)).ToList();
            var lstStopped = _remoteSources.Where(s => !s.Active || !s.IsRunning).Select(s => string.Format("{0}|{1}|{2}(next{3}) ", s.Slave, s.LastSuccessTime.TimeOfDay, s.LastFailTime.TimeOfDay, s.NextTime.TimeOfDay)).ToList();
            var lstRunning = _remoteSources.Where(s => s.Active && s.IsRunning).Select(s => string.Format("{0}|{1}|{2}(next{3}) ", s.Slave, s.LastSuccessTime.TimeOfDay, s.LastFailTime.TimeOfDay, s.NextTime.TimeOfDay)).ToArray();

            Logger.WriteLog(string.Format("Running {0}", String.Join (" ", lstRunning)));
            Logger.WriteLog(string.Format("Stopped {0}", String.Join (" ", lstStopped)));
            Logger.WriteLog(string.Format("Disabled {0}", String.Join (" ", lstDisabled)));
        }

        /// <summary>
        /// Starts at once the source named by the message's "slave" parameter, when it is idle.
        /// </summary>
        public void PullData(Msg msg)
        {
            string slave = msg.GetParam("slave");
            RemoteSourceStatus item;
            lock (_lock)
            {
                // Active is not checked, so an inactive source can still be started by name; a
                // running one is skipped.
                item = _remoteSources.FirstOrDefault(s => s.Slave == slave && !s.IsRunning);
            }

            Logger.WriteLog(string.Format("{0} PullData {1}", DateTime.Now, item != null ? slave : "<none idle>"));
            if (item != null)
            {
                // startNextAggregation checks IsRunning again under the lock and also re-arms the
                // timer, replacing the pending schedule.
                startNextAggregation(item);
            }
        }

        public void Delete()
        {
            Logger.WriteLog(string.Format("{0} Delete", DateTime.Now));
            lock (_lock)
            {
                // Clearing before stopping the timer means a run still in progress that calls
                // armTimer finds no sources and arms nothing.
                _remoteSources.Clear();
            }

            stopTimer();
        }

        #endregion Methods (public)

        #endregion Methods
        #endregion PosAggregatorClient Members
    }
}
