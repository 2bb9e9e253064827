// Stand-in for the Windows event log reader (System.Diagnostics.Eventing.Reader), which Mono's
// System.Core lacks: only the members that OneStopLocalPrinterAgent calls. It is compiled into the
// service's own assembly. A log is a text file beside that assembly, named after the log with '/'
// written as '-', plus ".log"; a record is one line appended to it: the event id, then the
// record's properties in order, separated by tabs.
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1,
        FilePath = 2
    }

    public class EventLogQuery
    {
        internal readonly string path;

        public EventLogQuery(string path, PathType pathType)
        {
            this.path = path;
        }
    }

    public class EventProperty
    {
        public object Value { get; internal set; }
    }

    public class EventRecord
    {
        public int Id { get; internal set; }
        public IList<EventProperty> Properties { get; } = new List<EventProperty>();
    }

    public class EventRecordWrittenEventArgs : EventArgs
    {
        public EventRecord EventRecord { get; internal set; }
    }

    public class EventLogWatcher : IDisposable
    {
        private readonly string file;
        private Thread thread;
        private volatile bool enabled;
        private long position;

        public EventLogWatcher(EventLogQuery eventQuery)
        {
            string folder = Path.GetDirectoryName(typeof(EventLogWatcher).Assembly.Location);
            file = Path.Combine(folder, eventQuery.path.Replace('/', '-') + ".log");
        }

        public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;

        /// <summary>
        /// While true, a thread of its own raises EventRecordWritten for each line appended since.
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
            set
            {
                if (value && thread == null)
                {
                    position = File.Exists(file) ? new FileInfo(file).Length : 0;
                    enabled = true;
                    thread = new Thread(Watch);
                    thread.IsBackground = true;
                    thread.Start();
                }
                else if (!value && thread != null)
                {
                    enabled = false;
                    thread.Join();
                    thread = null;
                }
            }
        }

        private void Watch()
        {
            while (enabled)
            {
                Thread.Sleep(100);
                if (!File.Exists(file))
                {
                    continue;
                }
                byte[] bytes;
                using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    stream.Seek(position, SeekOrigin.Begin);
                    bytes = new byte[stream.Length - position];
                    Array.Resize(ref bytes, stream.Read(bytes, 0, bytes.Length));
                }
                // Only whole lines are read; the rest waits for its end.
                int end = Array.LastIndexOf(bytes, (byte)'\n');
                if (end < 0)
                {
                    continue;
                }
                position += end + 1;
                foreach (string line in Encoding.UTF8.GetString(bytes, 0, end).Split('\n'))
                {
                    string[] fields = line.TrimEnd('\r').Split('\t');
                    EventRecord record = new EventRecord();
                    int id;
                    if (!int.TryParse(fields[0], out id))
                    {
                        continue;
                    }
                    record.Id = id;
                    for (int i = 1; i < fields.Length; i++)
                    {
                        record.Properties.Add(new EventProperty { Value = fields[i] });
                    }
                    EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs { EventRecord = record });
                }
            }
        }

        public void Dispose()
        {
            Enabled = false;
        }
    }
}
