/*
 * Runs script requests through one Roslyn instance. Do queues a request under a lock and signals
 * an event. Listen waits on that event, dequeues under the same lock and runs each request outside
 * it, and it stops after a null request. DoSoon bypasses the queue and runs on the caller's
 * thread. Load runs each script that LoadScript returns and then watches the folder, so created or
 * rewritten files are added and deleted ones removed. Dispose stops the watcher and releases the
 * Roslyn instance.
 */
using boatrace;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using static Custom.Roslyn;

namespace Custom
{
    public class Userhandler : IDisposable
    {
        public Roslyn roslyn = new Roslyn();
        private Object sync = new Object();
        private ManualResetEventSlim slim = new ManualResetEventSlim();
        private Queue<KeyValuePair<string, object[]>> requests
            = new Queue<KeyValuePair<string, object[]>>();
        private FileSystemWatcher watcher = null;
        public bool quit { get; set; } = false;
        /// <summary>
        /// When ext is null, nothing is loaded and no watcher is created, so Dispose finds watcher
        /// null. The filter is "*" plus ext, so ".cs" gives "*.cs".
        /// </summary>
        public void Load(string ext, string folder = null)
        {
            if (ext != null)
            {
                // "." is watched on Windows and under Mono alike, and the files read at start then
                // have the paths that the watcher reports, so a removed one is dropped.
                if (string.IsNullOrEmpty(folder)) folder = ".";
                foreach (var asmc in roslyn.LoadScript(ext, folder))
                    roslyn.Do(asmc);
                watcher = new FileSystemWatcher();
                watcher.Path = folder;
                watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName;
                watcher.Filter = "*" + ext;
                watcher.Created += new FileSystemEventHandler(WatcherCreated);
                // A rewrite goes to the same handler as a creation, so a changed file is passed to
                // AddFile again.
                watcher.Changed += new FileSystemEventHandler(WatcherCreated);
                watcher.Deleted += new FileSystemEventHandler(WatcherDeleted);
                watcher.EnableRaisingEvents = true;
            }
        }
        public void AuthAddon()
        {
            roslyn.AuthAddon();
        }
        private void WatcherCreated(object source, FileSystemEventArgs eventArgs)
        {
            roslyn.AddFile(eventArgs.FullPath);
        }
        private void WatcherDeleted(object source, FileSystemEventArgs eventArgs)
        {
            // Only a non-null result from RemoveFile is run.
            var asm = roslyn.RemoveFile(eventArgs.FullPath);
            if (asm != null)
            {
                roslyn.Do(asm);
            }
        }
        public void Dispose()
        {
            if (watcher != null)
            {
                // Raising is switched off before disposal and before roslyn is set to null.
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
            watcher = null;
            if (roslyn != null)
            {
                // If Listen has not reached a Do(null) request, roslyn.Do() runs once more before
                // roslyn is disposed.
                if (!quit)
                    roslyn.Do();
                roslyn.Dispose();
            }
            roslyn = null;
        }
        public void Do(string request = null, params object[] args)
        {
            // The params array is wrapped as one element, so roslyn.Do receives it as a single
            // argument. Do("x", 1, 2) queues { {1, 2} }, and Do("x") queues { {} } rather than
            // null.
            object[] argsobj = (args != null) ? new object[] {args} : null;
            lock (sync)
            {
                // A null request is queued like any other; Listen ends once it has run it.
                try
                {
                    requests.Enqueue(new KeyValuePair<string, object[]>(request, argsobj));  
                }
                catch { }
                // Setting the event inside the lock wakes Listen even when it is blocked in Wait.
                slim.Set();
            }
        }
        public void DoSoon(string request = null, object[] args = null)
        {
            // A failure is logged as a caution and is not rethrown to the caller.
            try { roslyn.Do(request, (args != null) ? new object[] { args } : null); } catch(Exception e) {
                AppUtil.Put(AppUtil.caution, $"Exception {e.Message} Trace {e.StackTrace}");
            }
        }
        public void Listen()
        {
            while (!quit)
            {
                try
                {
                    if (requests.Count == 0)
                    {
                        slim.Wait(-1);
                        // Reset follows the wake, so later waits block until the next Set.
                        slim.Reset();
                    }
                    KeyValuePair<string, object[]> item;
                    lock (sync)
                    {
                        if (requests.Count == 0) continue;
                        item = requests.Dequeue();
                        // The requests queued before a null one have run, so Listen ends after it.
                        if (item.Key == null) quit = true;
                    }
                    // The script runs outside the lock, so callers of Do are not blocked while it
                    // runs.
                    roslyn.Do(item.Key, item.Value);
                }
                catch (Exception e)
                {
                    // Any exception is logged and the loop goes on to the next request.
                    AppUtil.Put(AppUtil.caution, $"Exception {e.Message} Trace {e.StackTrace}");
                }
            }
            AppUtil.Put(AppUtil.information, $"Listen Terminated");
        }
    }  // class Userhandler
}  // namespace Custom
