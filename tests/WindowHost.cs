using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace boatrace.Tests
{
    /// <summary>
    /// Runs a window with its own message loop on a thread of its own, as the program runs its
    /// windows, and lets a test act on it from that thread.
    /// </summary>
    sealed class WindowHost<T> : IDisposable where T : Form
    {
        public T Form { get; private set; }
        readonly Thread thread;

        public WindowHost(Func<T> create)
        {
            var shown = new ManualResetEventSlim();
            thread = new Thread(() =>
            {
                Form = create();
                Form.Shown += (s, e) => shown.Set();
                Application.Run(Form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            if (!shown.Wait(30000)) throw new TimeoutException("the window did not open");
        }

        public R Do<R>(Func<T, R> action) => (R)Form.Invoke(new Func<R>(() => action(Form)));

        public void Do(Action<T> action) => Form.Invoke(new Action(() => action(Form)));

        /// <summary>Waits until the messages posted so far have been handled.</summary>
        public void Settle()
        {
            for (int i = 0; i < 3; i++) Do(f => Application.DoEvents());
        }

        public C Field<C>(string name) => (C)typeof(T).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

        public void Dispose()
        {
            try { Do(f => f.Close()); } catch (ObjectDisposedException) { }
            thread.Join(10000);
        }
    }
}
