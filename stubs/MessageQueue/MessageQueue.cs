// Stand-in for System.Messaging and the message-queuing service, which these machines lack: only the
// members MixForward's MSMQServer calls. A queue is a folder (the queue's path); a message is a file in
// it: body = the file's bytes, Id = its name, ArrivedTime = its write time, order = arrival. Receive
// removes the file, Peek leaves it, a cursor walks forward through the files.
using System.IO;
using System.Linq;
using System.Threading;

namespace System.Messaging
{
    public enum MessageQueueErrorCode
    {
        IOTimeout,
        QueueNotFound,
        OperationCanceled,
    }

    public enum PeekAction
    {
        Current,
        Next,
    }

    public class MessageQueueException : Exception
    {
        public MessageQueueException(MessageQueueErrorCode code, string message) : base(message)
        {
            MessageQueueErrorCode = code;
        }

        public MessageQueueErrorCode MessageQueueErrorCode { get; private set; }
    }

    public class MessagePropertyFilter
    {
        /// <summary>
        /// Ignored in this stub, where ArrivedTime is always filled in. In System.Messaging,
        /// reading Message.ArrivedTime while this is false throws.
        /// </summary>
        public bool ArrivedTime { get; set; }
    }

    public class Message
    {
        public string Id { get; internal set; }
        public DateTime ArrivedTime { get; internal set; }
        public Stream BodyStream { get; internal set; }
    }

    /// <summary>A position in a queue: the arrival key of the message it stands on.</summary>
    public class Cursor : IDisposable
    {
        internal DateTime Time;
        internal string Name;

        /// <summary>
        /// Empty in this stub; in System.Messaging, disposing a cursor releases its native handle.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class MessageQueue : IDisposable
    {
        private const int POLL_INTERVAL = 50;
        private bool _disposed;

        public MessageQueue(string path)
        {
            Path = path;
            MessageReadPropertyFilter = new MessagePropertyFilter();
        }

        public string Path { get; private set; }

        public MessagePropertyFilter MessageReadPropertyFilter { get; private set; }

        public Message Peek(TimeSpan timeout)
        {
            return wait(timeout, () => take(null, PeekAction.Current, false));
        }

        public Cursor CreateCursor()
        {
            return new Cursor();
        }

        public IAsyncResult BeginReceive(TimeSpan timeout, object stateObject, AsyncCallback callback)
        {
            return begin(timeout, stateObject, callback, () => take(null, PeekAction.Current, true));
        }

        public IAsyncResult BeginPeek(TimeSpan timeout, Cursor cursor, PeekAction action, object state, AsyncCallback callback)
        {
            return begin(timeout, state, callback, () => take(cursor, action, false));
        }

        /// <summary>Ends a peek or a receive: its message, or the error that ended it.</summary>
        public Message EndPeek(IAsyncResult asyncResult)
        {
            QueueAsyncResult result = (QueueAsyncResult)asyncResult;
            result.AsyncWaitHandle.WaitOne();
            if (result.Error != null)
            {
                throw result.Error;
            }
            return result.Message;
        }

        public void Dispose()
        {
            lock (this)
            {
                _disposed = true;
            }
        }

        /// <summary>
        /// The first message at the cursor (Current) or after it (Next), or null; the cursor moves onto it
        /// and a receive removes its file.
        /// </summary>
        private Message take(Cursor cursor, PeekAction action, bool remove)
        {
            if (!Directory.Exists(Path))
            {
                throw new MessageQueueException(MessageQueueErrorCode.QueueNotFound, string.Format("Queue {0} does not exist", Path));
            }

            var files = new DirectoryInfo(Path).GetFiles()
                .OrderBy(f => f.LastWriteTime).ThenBy(f => f.Name, StringComparer.Ordinal)
                .Where(f => cursor == null || cursor.Name == null || isAfter(f, cursor, action == PeekAction.Current));
            foreach (FileInfo file in files)
            {
                byte[] body;
                try
                {
                    body = File.ReadAllBytes(file.FullName);
                    if (remove)
                    {
                        File.Delete(file.FullName);
                    }
                }
                catch (IOException)
                {
                    continue;
                }
                if (cursor != null)
                {
                    cursor.Time = file.LastWriteTime;
                    cursor.Name = file.Name;
                }
                return new Message { Id = file.Name, ArrivedTime = file.LastWriteTime, BodyStream = new MemoryStream(body) };
            }
            return null;
        }

        private static bool isAfter(FileInfo file, Cursor cursor, bool orAt)
        {
            int order = file.LastWriteTime.CompareTo(cursor.Time);
            if (order == 0)
            {
                order = string.CompareOrdinal(file.Name, cursor.Name);
            }
            return order > 0 || (orAt && order == 0);
        }

        private Message wait(TimeSpan timeout, Func<Message> read)
        {
            DateTime end = DateTime.Now + timeout;
            while (true)
            {
                lock (this)
                {
                    if (_disposed)
                    {
                        throw new MessageQueueException(MessageQueueErrorCode.OperationCanceled, "The queue was closed");
                    }
                    Message message = read();
                    if (message != null)
                    {
                        return message;
                    }
                }
                if (DateTime.Now >= end)
                {
                    throw new MessageQueueException(MessageQueueErrorCode.IOTimeout, "Timeout for the requested operation has expired");
                }
                Thread.Sleep(POLL_INTERVAL);
            }
        }

        private IAsyncResult begin(TimeSpan timeout, object state, AsyncCallback callback, Func<Message> read)
        {
            QueueAsyncResult result = new QueueAsyncResult(state);
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    result.Message = wait(timeout, read);
                }
                catch (Exception ex)
                {
                    result.Error = ex;
                }
                result.Complete();
                if (callback != null)
                {
                    callback(result);
                }
            });
            return result;
        }

        private class QueueAsyncResult : IAsyncResult
        {
            private readonly ManualResetEvent _done = new ManualResetEvent(false);

            public QueueAsyncResult(object state)
            {
                AsyncState = state;
            }

            public Message Message;
            public Exception Error;

            public object AsyncState { get; private set; }
            public WaitHandle AsyncWaitHandle { get { return _done; } }
            public bool CompletedSynchronously { get { return false; } }
            public bool IsCompleted { get { return _done.WaitOne(0); } }

            public void Complete()
            {
                _done.Set();
            }
        }
    }
}
