using System;
using System.Windows.Forms;

namespace boatrace
{
    /// <summary>
    /// A window that takes messages from any thread: PostMessage queues one on the window's own
    /// thread, SendMessage waits until it has been handled. Both do nothing while the window has
    /// no handle.
    /// </summary>
    public class MessageForm : Form
    {
        public void PostMessage(int msg, int wParam, int lParam)
        {
            Deliver(msg, wParam, lParam, false);
        }

        public void SendMessage(int msg, int wParam, int lParam)
        {
            Deliver(msg, wParam, lParam, true);
        }

        void Deliver(int msg, int wParam, int lParam, bool wait)
        {
            if (!IsHandleCreated || IsDisposed) return;
            try
            {
                Action handle = () =>
                {
                    try
                    {
                        OnMessage(msg, wParam, lParam);
                    }
                    catch (Exception e)
                    {
                        Custom.AppUtil.Put(Custom.AppUtil.caution, $"{GetType().Name} {msg} {e.Message} Trace {e.StackTrace}");
                    }
                };
                if (wait) Invoke(handle); else BeginInvoke(handle);
            }
            catch (Exception e) when (e is ObjectDisposedException || e is InvalidOperationException)
            {
                // The window closed meanwhile.
            }
        }

        /// <summary>
        /// Handles one message on the window's thread.
        /// </summary>
        protected virtual void OnMessage(int msg, int wParam, int lParam)
        {
        }
    }
}
