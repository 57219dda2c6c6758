using System;
using System.Runtime.InteropServices;

namespace DeviceBattery
{
    /// <summary>
    /// An open HID interface: input and output reports over overlapped I/O with timeouts. The
    /// constructor makes no native call; Close and Dispose may repeat, and Open works again after them.
    /// </summary>
    internal sealed class HidConnection : IDisposable
    {
        private const int WriteTimeoutMs = 1000;
        // OVERLAPPED on x64: Internal, InternalHigh, Offset/OffsetHigh, hEvent at 24.
        private const int OverlappedSize = 32;
        private const int EventOffset = 24;

        private IntPtr _handle = IntPtr.Zero;
        private IntPtr _event = IntPtr.Zero;
        private IntPtr _overlapped = IntPtr.Zero;
        // Report lengths from HIDP_CAPS, report-id byte included; 0 when the caps could not be
        // read, and then the callers' sizes are used.
        private int _inputLength;
        private int _outputLength;

        public IntPtr Handle { get { return _handle; } }

        public bool IsOpen { get { return _handle != IntPtr.Zero; } }

        public bool Open(string path)
        {
            return OpenWith(path, Native.GENERIC_READ | Native.GENERIC_WRITE);
        }

        /// <summary>Read-only, for protocols that only listen to input reports.</summary>
        public bool OpenRead(string path)
        {
            return OpenWith(path, Native.GENERIC_READ);
        }

        private bool OpenWith(string path, uint access)
        {
            Close();
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                // Both share flags are needed: the system already holds HID interfaces open, and an
                // exclusive open would fail.
                IntPtr handle = Native.CreateFileW(path, access, Native.FILE_SHARE_READ | Native.FILE_SHARE_WRITE,
                    IntPtr.Zero, Native.OPEN_EXISTING, Native.FILE_FLAG_OVERLAPPED, IntPtr.Zero);
                if (handle == Native.InvalidHandle || handle == IntPtr.Zero) return false;
                _handle = handle;
                // Manual-reset and unsignalled. ReadFile and WriteFile reset it when an I/O starts,
                // so one event serves every transfer.
                _event = Native.CreateEventW(IntPtr.Zero, true, false, null);
                if (_event == IntPtr.Zero)
                {
                    Close();
                    return false;
                }
                _overlapped = Marshal.AllocHGlobal(OverlappedSize);
                IntPtr preparsed;
                if (Native.HidD_GetPreparsedData(handle, out preparsed))
                {
                    Native.HIDP_CAPS caps;
                    if (Native.HidP_GetCaps(preparsed, out caps) == Native.HIDP_STATUS_SUCCESS)
                    {
                        _inputLength = caps.InputReportByteLength;
                        _outputLength = caps.OutputReportByteLength;
                    }
                    Native.HidD_FreePreparsedData(preparsed);
                }
                return true;
            }
            catch (Exception)
            {
                Close();
                return false;
            }
        }

        /// <summary>Writes one output report (report id in byte 0), padded with zeros to the output report length.</summary>
        public bool Write(byte[] report)
        {
            if (!IsOpen || report == null || report.Length == 0) return false;
            // A HID write takes the full output report length, report id included, so a shorter
            // report is padded and a longer one refused.
            int length = _outputLength > 0 ? _outputLength : report.Length;
            if (report.Length > length) return false;
            IntPtr buffer = Marshal.AllocHGlobal(length);
            try
            {
                for (int i = 0; i < length; i++) Marshal.WriteByte(buffer, i, i < report.Length ? report[i] : (byte)0);
                return Transfer(true, buffer, length, WriteTimeoutMs) >= 0;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Reads the next input report; false on timeout. A numbered report keeps its id in byte 0,
        /// an unnumbered one loses its leading 0x00; bytes beyond the buffer are dropped.
        /// </summary>
        public bool Read(byte[] buffer, int timeoutMs, out int read)
        {
            read = 0;
            if (!IsOpen || buffer == null) return false;
            // ReadFile needs at least the input report length. Without caps, room is made for the
            // caller's buffer plus a report-id byte, and at least 65 bytes (a 64-byte report and
            // its id).
            int length = _inputLength > 0 ? _inputLength : Math.Max(buffer.Length + 1, 65);
            IntPtr native = Marshal.AllocHGlobal(length);
            try
            {
                int got = Transfer(false, native, length, Math.Max(0, timeoutMs));
                if (got < 0) return false;
                var report = new byte[got];
                Marshal.Copy(native, report, 0, got);
                int skip = got > 0 && report[0] == 0 ? 1 : 0;
                read = Math.Min(got - skip, buffer.Length);
                Array.Copy(report, skip, buffer, 0, read);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(native);
            }
        }

        /// <summary>One overlapped ReadFile/WriteFile; bytes moved, or -1 on failure or timeout (the I/O is cancelled).</summary>
        private int Transfer(bool write, IntPtr buffer, int length, int timeoutMs)
        {
            // Windows wants unused OVERLAPPED members zeroed before each call; only the event is
            // set.
            for (int i = 0; i < OverlappedSize; i += 8) Marshal.WriteInt64(_overlapped, i, 0);
            Marshal.WriteIntPtr(_overlapped, EventOffset, _event);
            // The byte-count argument is null, as Windows advises for overlapped I/O; the count
            // comes from GetOverlappedResult.
            bool done = write
                ? Native.WriteFile(_handle, buffer, length, IntPtr.Zero, _overlapped)
                : Native.ReadFile(_handle, buffer, length, IntPtr.Zero, _overlapped);
            // ERROR_IO_PENDING means the I/O was queued; any other error fails the transfer at
            // once.
            if (!done && Marshal.GetLastWin32Error() != Native.ERROR_IO_PENDING) return -1;
            int moved;
            if (!done && Native.WaitForSingleObject(_event, timeoutMs) != Native.WAIT_OBJECT_0)
            {
                Native.CancelIo(_handle);
                // Waits for the cancel to finish, so the buffer is no longer in use when freed.
                // A report that completed just before the cancel is still returned.
                return Native.GetOverlappedResult(_handle, _overlapped, out moved, true) ? moved : -1;
            }
            return Native.GetOverlappedResult(_handle, _overlapped, out moved, false) ? moved : -1;
        }

        public void Close()
        {
            try
            {
                if (_handle != IntPtr.Zero) Native.CloseHandle(_handle);
                if (_event != IntPtr.Zero) Native.CloseHandle(_event);
            }
            catch (Exception)
            {
            }
            if (_overlapped != IntPtr.Zero) Marshal.FreeHGlobal(_overlapped);
            _handle = IntPtr.Zero;
            _event = IntPtr.Zero;
            _overlapped = IntPtr.Zero;
            _inputLength = 0;
            _outputLength = 0;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
