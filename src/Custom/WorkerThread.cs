/*
 * Runs a subclass's DoSomething once on a background thread that Start creates, logs any exception
 * other than a thread abort as a caution, and always calls Terminate afterwards, so subclasses put
 * their cleanup in Terminate.
 */
using System;
using System.Threading;

namespace Custom
{
    /// <summary>
    /// Runs DoSomething once on a background thread; Terminate follows it, also when it throws.
    /// </summary>
    public abstract class WorkerThread
    {
        Thread thread;

        protected void Start()
        {
            // IsBackground lets the process exit without waiting for this thread.
            thread = new Thread(Run) { IsBackground = true };
            thread.Start();
        }

        void Run()
        {
            try
            {
                DoSomething();
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                AppUtil.Put(AppUtil.caution, string.Format("Exception {0} Trace {1}", e.Message, e.StackTrace));
            }
            finally
            {
                Terminate();
            }
        }

        protected abstract void DoSomething();

        protected virtual void Terminate()
        {
        }
    }
}
