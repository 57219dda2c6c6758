using System;
using System.IO.Pipes;
using System.Threading;

namespace DeviceBattery
{
    /// <summary>
    /// Lets a second launch reach the running instance: the first one listens on a named pipe
    /// named after the single-instance mutex, the second one connects and writes one byte.
    /// </summary>
    internal static class SingleInstance
    {
        // Pipe names are machine-wide, unlike the session-local mutex, so the user name keeps the
        // instances of two signed-in users apart.
        private static readonly string PipeName = "DeviceBatteryTray.SingleInstance." + Environment.UserName;
        private static volatile bool _stopping;
        private static Thread _listener;

        /// <summary>
        /// Invoked on the listener thread; the handler marshals to the UI thread itself.
        /// </summary>
        public static Action ShowRequested;

        public static void Listen()
        {
            if (_listener != null) return;
            _stopping = false;
            _listener = new Thread(ListenLoop);
            _listener.IsBackground = true;
            _listener.Name = "SingleInstance";
            _listener.Start();
        }

        public static void SignalExisting()
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    // The running instance may be between two pipe instances in ListenLoop; Connect
                    // waits up to two seconds for the next one.
                    client.Connect(2000);
                    client.WriteByte(1);
                    client.Flush();
                }
            }
            catch (Exception ex)
            {
                Log.Warn("通知已运行的实例失败：" + ex.Message);
            }
        }

        public static void Stop()
        {
            if (_listener == null) return;
            _stopping = true;
            // A connection of our own wakes the listener out of WaitForConnection.
            try
            {
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                    client.Connect(500);
            }
            catch (Exception) { }
            _listener = null;
        }

        private static void ListenLoop()
        {
            bool warned = false;
            while (!_stopping)
            {
                try
                {
                    using (var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1))
                    {
                        server.WaitForConnection();
                        if (_stopping) return;
                        // -1 means the client closed without writing; only a written byte asks for
                        // the panel.
                        if (server.ReadByte() < 0) continue;
                    }
                    Action handler = ShowRequested;
                    if (handler != null) handler();
                }
                catch (Exception ex)
                {
                    if (_stopping) return;
                    // A pipe held by another instance fails on every pass; it is logged once.
                    if (!warned) Log.Warn("单实例监听失败：" + ex.Message);
                    warned = true;
                    Thread.Sleep(1000);
                }
            }
        }
    }
}
