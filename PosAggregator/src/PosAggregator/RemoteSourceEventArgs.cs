/*
 * RemoteSourceStatus tracks one remote aggregation source: its connection, flags and last success
 * and failure times. From these it works out when the next collection is due. With no failure
 * recorded, the delay is the configured Timeout or the default. After a failure, each
 * IncreaseTimeout call moves the delay up the Constants.TIMEOUTS steps and stops at the last one.
 * RemoteSourceEventArgs carries a status together with either a message or a replication result
 * and restore flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PosAggregator.Data;

namespace PosAggregator
{
    public class RemoteSourceStatus
    {
        public string Slave { get; set; }
        public bool Active { get; set; }

        /// <summary>Интервал между попытками сбора данных с сервера агрегации в секундах (0 - интервал по умолчанию)</summary>
        public uint Timeout { get; set; }

        public string ConnectionString { get; set; }

        /// <summary>Последний успешный сбор данных с агрегационного сервера</summary>
        public DateTime LastSuccessTime { get; set; }

        /// <summary>Последняя неудачная попытка сбора данных с агрегационного сервера</summary>
        public DateTime LastFailTime { get; set; }

        /// <summary>
        /// Success time wins over fail time. For example, success at 10:00 with Timeout 60 and no
        /// failure gives 10:01. If a failure is also set, the backoff step is added instead, and
        /// with neither time set the result is MinValue.
        /// </summary>
        public DateTime NextTime
        {
            get
            {
                if (LastSuccessTime != DateTime.MinValue)
                    return LastSuccessTime
                           + NextTimeout;
                if (LastFailTime != DateTime.MinValue)
                    return LastFailTime
                           + NextTimeout;
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Current backoff step, starting at the first TIMEOUTS entry.
        /// </summary>
        TimeSpan _nextTimeout = Constants.TIMEOUTS.First();

        /// <summary>
        /// Takes the smallest entry above the current step and falls back to the appended last
        /// entry when none is larger. With steps of 1, 5 and 10 minutes this gives 1→5→10→10.
        /// </summary>
        public void IncreaseTimeout()
        {
            _nextTimeout = (Constants.TIMEOUTS.Where(t => t > _nextTimeout).OrderBy(t => t).Concat(new List<TimeSpan>
            {
                Constants.TIMEOUTS.Last(),
            }).FirstOrDefault());
        }

        /// <summary>
        /// The getter has a side effect: while LastFailTime is MinValue it resets the backoff to
        /// the first step and returns Timeout seconds, or the default delay when Timeout is 0.
        /// Otherwise it returns the backoff step.
        /// </summary>
        public TimeSpan NextTimeout
        {
            get
            {
                if (LastFailTime == DateTime.MinValue)
                {
                    _nextTimeout = Constants.TIMEOUTS.First();

                    return (Timeout == 0 ? Constants.DEFAULT_AGGREGATION_DELAY : TimeSpan.FromSeconds(Timeout));
                
                }
                return _nextTimeout;
            }
        }

        public bool IsRunning { get; set; }
    }

    public class RemoteSourceEventArgs : EventArgs
    {
        public RemoteSourceStatus Server { get; private set; }
        public string Message { get; private set; }
        public IReplicateResult Result { get; private set; }
        public bool RestoreFromFail { get; private set; }

        /// <summary>
        /// Status-only form, which yields an empty message, a null result and a false restore flag.
        /// </summary>
        public RemoteSourceEventArgs(RemoteSourceStatus server)
            : this(server, string.Empty)
        {
        }

        public RemoteSourceEventArgs(RemoteSourceStatus server, string message)
            : this(server, message, null, false)
        {
        }

        /// <summary>
        /// Result form, which leaves Message null.
        /// </summary>
        public RemoteSourceEventArgs(RemoteSourceStatus server, IReplicateResult result, bool restoreFromFail)
            : this(server, null, result, restoreFromFail)
        {
        }

        public RemoteSourceEventArgs(RemoteSourceStatus server, string message, IReplicateResult result, bool restoreFromFail)
        {
            Server = server;
            Message = message;
            Result = result;
            RestoreFromFail = restoreFromFail;
        }

    }
}
