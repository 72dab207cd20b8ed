// Stand-in for the DiskQueue package, which is not served here: only what IOMetricServiceClient calls.
// The items live in one file in the queue's folder, which is also the lock that WaitFor waits for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace DiskQueue
{
    public class PersistentQueue : IDisposable
    {
        private readonly FileStream file;
        internal List<byte[]> Items = new List<byte[]>();

        private PersistentQueue(string path)
        {
            Directory.CreateDirectory(path);
            // Here the queue is one file of length-prefixed items, all read into memory on open
            // and rewritten on each Flush; the DiskQueue package instead keeps a folder of data
            // files with a transaction log and a lock file.
            file = new FileStream(Path.Combine(path, "queue.bin"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var reader = new BinaryReader(file);
            while (file.Position < file.Length)
            {
                Items.Add(reader.ReadBytes(reader.ReadInt32()));
            }
        }

        public static PersistentQueue WaitFor(string path, TimeSpan timeout)
        {
            var until = DateTime.Now + timeout;
            while (true)
            {
                try
                {
                    return new PersistentQueue(path);
                }
                catch (IOException) when (DateTime.Now < until)
                {
                    Thread.Sleep(50);
                }
            }
        }

        public int EstimatedCountOfItemsInQueue => Items.Count;

        public PersistentQueueSession OpenSession()
        {
            return new PersistentQueueSession(this);
        }

        internal void Save(List<byte[]> items)
        {
            Items = items;
            var writer = new BinaryWriter(file);
            file.Position = 0;
            foreach (var item in items)
            {
                writer.Write(item.Length);
                writer.Write(item);
            }
            writer.Flush();
            file.SetLength(file.Position);
            file.Flush(true);
        }

        public void Dispose()
        {
            file.Dispose();
        }
    }

    public class PersistentQueueSession : IDisposable
    {
        private readonly PersistentQueue queue;
        private readonly List<byte[]> given = new List<byte[]>();
        private int taken;

        internal PersistentQueueSession(PersistentQueue queue)
        {
            this.queue = queue;
        }

        public void Enqueue(byte[] data)
        {
            given.Add(data);
        }

        public byte[] Dequeue()
        {
            return taken < queue.Items.Count ? queue.Items[taken++] : null;
        }

        public void Flush()
        {
            queue.Save(queue.Items.Skip(taken).Concat(given).ToList());
            taken = 0;
            given.Clear();
        }

        public void Dispose()
        {
        }
    }
}
