/*
 * Forwards messages from the configured message queues as data events, one asynchronous peek or
 * receive at a time per queue. Start resets everything through Stop, sets the arrival-time cutoff
 * and opens each queue, and each completed read is filtered, raised through OnDataReceived and
 * followed by the next read. Each queue also has a one-shot timer that reopens it when no read
 * completes in time. The timer callbacks, the read callbacks and Start/Stop all lock _queues, so
 * the queue table and the per-queue state change one thread at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Messaging;
using System.IO;
using System.Threading;
using ForwardContracts;
using DRAREREX.Misc;

namespace MixForward
{
    internal class MSMQServer : IServer
    {
        public MSMQServer(MSMQSettings settings)
        {
            _settings = ParameterHelper.CheckNull(settings);
        }

        public string Name { get { return NAME; } }

        public bool Start()
        {
            Stop();

            try
            {
                lock (_queues)
                {
                    // Messages that arrived before this cutoff are skipped. For example, a start
                    // at 10:00:00 skips anything that arrived before 09:59:00, and NoTimeFilter
                    // lets everything through.
                    _receiveTime = _settings.NoTimeFilter ? DateTime.MinValue : DateTime.Now - RECENT_TIMEOUT;

                    foreach (MSMQQueue queue in _settings.Queues)
                    {
                        startQueue(queue.Path);
                    }

                    CSU.Call(this, OnClientConnected, new ServerEventArgs(MSMQ, MSMQ));

                    return true;
                }
            }
            catch (Exception ex)
            {
                onError(ex);
            }

            return false;
        }

        public void Stop()
        {
            try
            {
                lock (_queues)
                {
                    // The keys are copied first because stopQueue removes entries from _queues.
                    List<string> queues = new List<string>(_queues.Keys);
                    queues.ForEach(queue => stopQueue(queue));

                    CSU.Call(this, OnClientDisconnected, new ServerEventArgs(MSMQ, MSMQ));
                }
            }
            catch (Exception ex)
            {
                onError(ex);
            }
        }

        public bool Send(string clientId, byte[] data)
        {
            onError(new Exception("Send operation is not implemented"));
            return false;
        }

        public event EventHandler<ServerEventArgs> OnClientConnected;

        public event EventHandler<ServerEventArgs> OnClientDisconnected;

        public event EventHandler<ServerDataEventArgs> OnDataReceived;

        public void Dispose()
        {
            Stop();
        }

        public event ContainingEventHandler<Exception> OnError;

        public override string ToString()
        {
            return Name;
        }


        private void onError(Exception ex)
        {
            CSU.Call(this, OnError, ex);
        }

        private QueueData getData(string queueName)
        {
            QueueData data;
            // This creates the entry lazily. First throws if no configured queue has this path.
            // The filter is kept apart from _queues and outlives stopQueue, so duplicate tracking
            // survives reconnects.
            if (!_queues.TryGetValue(queueName, out data))
            {
                MessageQueue queue = new MessageQueue(queueName);
                queue.MessageReadPropertyFilter.ArrivedTime = true;
                data = new QueueData
                        {
                            Queue = queue,
                            Timer = new System.Threading.Timer(onTimer, queueName, Timeout.Infinite, Timeout.Infinite),
                            Terminal = _settings.Queues.First(q => q.Path == queueName).Terminal
                        };
                _queues[queueName] = data;
                if (!_filters.ContainsKey(queueName))
                {
                    _filters[queueName] = new QueueFilter();
                }
            }

            return data;
        }

        private bool isQueueEmpty(MessageQueue queue)
        {
            try
            {
                // A zero timeout makes Peek throw IOTimeout on an empty queue. Any other queue
                // error is rethrown to the caller.
                queue.Peek(new TimeSpan(0));
            }
            catch (MessageQueueException ex)
            {
                if (ex.MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout)
                {
                    return true;
                }

                throw;
            }

            return false;
        }

        private void startQueue(string queueName)
        {
            try
            {
                QueueData data = getData(queueName);

                if (data.Cursor == null)
                {
                    // The result is not used here, but the peek makes queue errors throw before a
                    // cursor is created.
                    this.isQueueEmpty(data.Queue);
                    data.Cursor = data.Queue.CreateCursor();
                    // A fresh Id marks this cursor's generation, so callbacks from an earlier
                    // queue object are ignored in onReceiveCompleted.
                    data.Id = Guid.NewGuid();
                }

                // When ReconnectTimeout is zero or less, a read waits up to one day and the
                // reconnect timer stays off.
                TimeSpan timeout = _settings.ReconnectTimeout > 0 ? TimeSpan.FromSeconds(_settings.ReconnectTimeout) : TimeSpan.FromDays(1);
                QueueIdentifier id = new QueueIdentifier { Id = data.Id, Name = data.Queue.Path };

                if (_settings.DeleteMessages)
                {
                    data.Queue.BeginReceive(timeout, id, onReceiveCompleted);
                }
                else
                {
                    // The first peek on a new cursor reads the current message. After a message
                    // has been handled, Received is true and the peek moves to the next one.
                    data.Queue.BeginPeek(timeout, data.Cursor, data.Received ? PeekAction.Next : PeekAction.Current, id, onReceiveCompleted);
                }
            }
            catch (Exception ex)
            {
                onError(ex);
            }

            // This runs even when starting the read failed, so the timer later retries the queue.
            startTimer(queueName);
        }

        private void stopQueue(string queueName)
        {
            // If there is no entry for the name, getData builds one first and it is disposed at
            // once.
            QueueData data = getData(queueName);
            data.Timer.Change(Timeout.Infinite, Timeout.Infinite);
            // The next getData makes a new timer, so this one is released.
            data.Timer.Dispose();
            if (data.Cursor != null)
            {
                data.Cursor.Dispose();
            }
            data.Queue.Dispose();

            _queues.Remove(queueName);
        }

        private void startTimer(string queueName)
        {
            // This is one-shot, not periodic, and each startQueue restarts it. For example,
            // ReconnectTimeout 30 gives 30000 ms.
            getData(queueName).Timer.Change(_settings.ReconnectTimeout > 0 ? _settings.ReconnectTimeout * MILLISECONDS : Timeout.Infinite, Timeout.Infinite);
        }

        private void onTimer(object state)
        {
            lock (_queues)
            {
                stopQueue(state as string);
                startQueue(state as string);
            }
        }

        private void onReceiveCompleted(IAsyncResult result)
        {
            lock (_queues)
            {
                QueueIdentifier id = result.AsyncState as QueueIdentifier;

                // An empty table means Stop has run, so late callbacks are dropped.
                if (!string.IsNullOrEmpty(id.Name) && _queues.Count > 0)
                {
                    try
                    {
                        QueueData data = getData(id.Name);
                        // After stopQueue, getData returns a new entry with an empty Id, so a
                        // callback from the disposed queue stops here.
                        if (data.Id != id.Id)
                        {
                            return;
                        }

                        // Received stays false if anything below throws, so the next read on this
                        // cursor does not skip ahead.
                        data.Received = false;

                        Message msg = data.Queue.EndPeek(result);

                        // Both the start cutoff and the per-queue duplicate filter must accept the
                        // message.
                        if (msg.ArrivedTime >= _receiveTime && _filters[id.Name].Filter(msg))
                        {
                            MemoryStream stream = msg.BodyStream as MemoryStream;
                            byte[] content = new byte[stream.Length];
                            stream.Read(content, 0, (int)stream.Length);
                            PluginAdditionalInfo info = new PluginAdditionalInfo { Terminal = data.Terminal };
                            CSU.Call(this, OnDataReceived, new ServerDataEventArgs(MSMQ, MSMQ, content, info));
                        }

                        data.Received = true;
                    }
                    catch (Exception ex)
                    {
                        // This drops the failed queue and cursor, so the startQueue below opens
                        // them afresh.
                        stopQueue(id.Name);
                        onError(ex);
                    }

                    startQueue(id.Name);
                }
            }
        }


        private MSMQSettings _settings;

        private Dictionary<string, QueueData> _queues = new Dictionary<string, QueueData>();

        private Dictionary<string, QueueFilter> _filters = new Dictionary<string, QueueFilter>();

        private DateTime _receiveTime;

        private static readonly TimeSpan RECENT_TIMEOUT = new TimeSpan(0, 1, 0);

        private const string MSMQ = "MSMQ";
        private const string NAME = "MSMQ server";
        private const int MILLISECONDS = 1000;


        private class QueueData
        {
            public MessageQueue Queue;
            public System.Threading.Timer Timer;
            public Cursor Cursor;
            public bool Received;
            public Guid Id;
            public string Terminal;
        }

        private class QueueIdentifier
        {
            public string Name;
            public Guid Id;
        }

        /// <summary>
        /// Passes only messages that arrived later than, or at the same time as, the newest one
        /// seen, skipping IDs already seen at that time. For example, A and B at t1 pass, a re-read
        /// A at t1 is rejected, C at t2 clears the list and passes, and anything earlier than t2 is
        /// rejected.
        /// </summary>
        private class QueueFilter
        {
            public bool Filter(Message msg)
            {
                if (msg.ArrivedTime > _receiveTime)
                {
                    _ids.Clear();
                    _ids.Add(msg.Id);
                    _receiveTime = msg.ArrivedTime;
                    return true;
                }

                if (msg.ArrivedTime == _receiveTime && !_ids.Contains(msg.Id))
                {
                    _ids.Add(msg.Id);
                    return true;
                }
                return false;
            }

            private DateTime _receiveTime = DateTime.MinValue;
            private List<string> _ids = new List<string>();
        }
    }
}
