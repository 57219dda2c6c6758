/*
 * Reads earbud and charging-case battery levels over Bluetooth LE through a vendor GATT service
 * that carries request frames on one characteristic and reply frames as notifications on another.
 * TryRead locates the service and both characteristics, subscribes to notifications, sends one
 * battery request for index 0 and one for index 1, and collects the frames that arrive. The frame
 * list is shared with the notification handler under a lock. Each frame goes through
 * TryParseBatteryFrame, which yields a side (0 left, 1 right, 2 case) and a percentage, and the
 * levels found fill the caller's BatteryReading. All GATT calls are bounded by Wait and Remaining
 * against a single deadline, and the finally block unsubscribes, turns notifications off and
 * disposes the service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace DeviceBattery
{
    internal sealed class AirohaBatterySource
    {
        private static readonly Guid ServiceUuid = new Guid("5052494D-2DAB-0341-6972-6F6861424C45");
        private static readonly Guid TxUuid = new Guid("43484152-2DAB-3241-6972-6F6861424C45");
        private static readonly Guid RxUuid = new Guid("43484152-2DAB-3141-6972-6F6861424C45");
        /// <summary>
        /// Command code written into every request frame and required, little-endian in bytes 4-5,
        /// in every accepted reply.
        /// </summary>
        private const int BatteryCommand = 0x0CD6;

        /// <summary>
        /// True only when the service query succeeded but returned no matching service, so a caller
        /// can tell a device without this service apart from a failed or timed-out query; it is
        /// cleared at the start of each TryRead.
        /// </summary>
        public bool ServiceMissing { get; private set; }

        /// <summary>
        /// Returns true when at least one level was parsed and fills reading in place, leaving
        /// untouched fields with their earlier values. A timeout under 300 ms is rejected before
        /// any GATT work. Any exception, including the TimeoutException thrown by Wait, is logged
        /// and becomes false.
        /// </summary>
        public bool TryRead(BluetoothLEDevice device, int timeoutMs, BatteryReading reading)
        {
            ServiceMissing = false;
            if (device == null || reading == null || timeoutMs < 300)
            {
                return false;
            }
            GattDeviceService service = null;
            GattCharacteristic tx = null, rx = null;
            // The handler runs on a notification thread, so frames is only touched under
            // lock(frames), and signal wakes the sending loop once the first reply frame arrives.
            var signal = new ManualResetEventSlim(false);
            var frames = new List<byte[]>();
            // One absolute deadline shared by every step, so the whole read, not each call, is
            // limited to timeoutMs.
            int deadline = Environment.TickCount + timeoutMs;
            TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> handler = delegate(GattCharacteristic sender, GattValueChangedEventArgs args)
            {
                try
                {
                    // Each notification is copied into its own byte array before being stored.
                    // Errors while reading it are swallowed so they never propagate out of the
                    // event handler.
                    DataReader reader = DataReader.FromBuffer(args.CharacteristicValue);
                    byte[] raw = new byte[args.CharacteristicValue.Length];
                    reader.ReadBytes(raw);
                    lock (frames)
                    {
                        frames.Add(raw);
                    }
                    signal.Set();
                }
                catch (Exception) { }
            };

            try
            {
                // Uncached mode makes the system query the device instead of answering from its
                // stored GATT data.
                var servicesResult = Wait(device.GetGattServicesForUuidAsync(ServiceUuid, BluetoothCacheMode.Uncached), Remaining(deadline, timeoutMs));
                if (servicesResult == null || servicesResult.Status != GattCommunicationStatus.Success)
                {
                    return false;
                }
                // A failed status returns false without setting ServiceMissing; only a successful
                // query that found nothing counts as a missing service.
                if (servicesResult.Services == null || servicesResult.Services.Count == 0)
                {
                    ServiceMissing = true;
                    return false;
                }
                // Only the first matching service is used; storing it here is what lets the
                // finally block dispose it.
                service = servicesResult.Services[0];
                var characteristicsResult = Wait(service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached), Remaining(deadline, timeoutMs));
                if (characteristicsResult == null || characteristicsResult.Status != GattCommunicationStatus.Success || characteristicsResult.Characteristics == null)
                {
                    return false;
                }
                // If several characteristics share a UUID, the last one in the list is kept.
                foreach (GattCharacteristic item in characteristicsResult.Characteristics)
                {
                    if (item.Uuid == TxUuid)
                    {
                        tx = item;
                    }
                    if (item.Uuid == RxUuid)
                    {
                        rx = item;
                    }
                }
                if (tx == null || rx == null)
                {
                    return false;
                }
                // The handler is attached before notifications are enabled so a frame sent right
                // after enabling is not missed.
                rx.ValueChanged += handler;
                GattCommunicationStatus notifyStatus = Wait(rx.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify), Remaining(deadline, timeoutMs));
                if (notifyStatus != GattCommunicationStatus.Success)
                {
                    return false;
                }

                int left = -1, right = -1, box = -1;
                // Two requests go out, with payload byte 0 and then 1; a later frame for the same
                // side overwrites an earlier level, so answers to the second request win.
                for (byte index = 0; index <= 1; index++)
                {
                    lock (frames)
                    {
                        // Clearing the list and resetting the signal before each send keeps
                        // leftover frames from the previous request out of this round.
                        frames.Clear();
                    }
                    signal.Reset();
                    if (Send(tx, Frame(BatteryCommand, index), deadline, timeoutMs))
                    {
                        // Waits for the first notification for at most 1200 ms or the remaining
                        // budget, then pauses 80 ms so frames that trail the first one can still
                        // arrive before the snapshot is taken.
                        signal.Wait(Math.Min(1200, Remaining(deadline, timeoutMs)));
                        Thread.Sleep(80);
                        List<byte[]> snapshot;
                        lock (frames)
                        {
                            // The copy is made under the lock so parsing does not race with the
                            // handler appending more frames.
                            snapshot = new List<byte[]>(frames);
                        }
                        for (int frameIndex = 0; frameIndex < snapshot.Count; frameIndex++)
                        {
                            int side;
                            int level;
                            if (TryParseBatteryFrame(snapshot[frameIndex], out side, out level))
                            {
                                if (side == 0) left = level;
                                else if (side == 1) right = level;
                                else if (side == 2) box = level;
                            }
                        }
                    }
                }
                // Case-only path: for example L=-1 R=-1 C=80 sets CasePercent to 80, leaves
                // Percent as it was, and still returns true.
                if (left < 0 && right < 0)
                {
                    if (box < 0)
                    {
                        return false;
                    }
                    // 只有充电盒电量时（耳机在盒内未连到本机），把盒电量单独放置到
                    // CasePercent，不要让盒充当设备主电量（Percent）。
                    reading.CasePercent = box;
                    // Error is filled even though the method succeeds, and confidence is set to
                    // Low to mark the partial result.
                    reading.Error = string.Format(CultureInfo.InvariantCulture, "只读到充电盒电量（C {0}%），未读到耳机本机电量", box);
                    reading.Source = BatterySourceKind.Vendor;
                    reading.Confidence = ReadingConfidence.Low;
                    reading.Timestamp = DateTime.Now;
                    reading.Raw = string.Format(CultureInfo.InvariantCulture, "Airoha RACE L={0} R={1} C={2}", left, right, box);
                    return true;
                }
                if (left >= 0) reading.LeftPercent = left;
                if (right >= 0) reading.RightPercent = right;
                if (box >= 0) reading.CasePercent = box;
                // With both sides known the device level is the lower one, e.g. L=70 R=55 gives
                // Percent 55. With one side known it is used only when Percent has no value yet.
                if (left >= 0 && right >= 0)
                {
                    reading.Percent = Math.Min(left, right);
                }
                else if (!reading.Percent.HasValue)
                {
                    reading.Percent = left >= 0 ? left : right;
                }
                reading.Source = BatterySourceKind.Vendor;
                reading.Confidence = ReadingConfidence.Medium;
                // Charging is cleared because the parsed frames carry only a side and a level.
                reading.Charging = null;
                reading.Timestamp = DateTime.Now;
                reading.Error = null;
                // Raw records all three values, with -1 marking one that was not read.
                reading.Raw = string.Format(CultureInfo.InvariantCulture, "Airoha RACE L={0} R={1} C={2}", left, right, box);
                return true;
            }
            catch (Exception ex)
            {
                Log.Debug("Airoha 电量读取失败：" + ShortError(ex));
                return false;
            }
            finally
            {
                // Cleanup runs on every exit path. Each step has its own try so that a failure
                // while unsubscribing, or while disabling notifications (waited on for at most 250
                // ms), does not stop the service from being disposed.
                if (rx != null)
                {
                    try { rx.ValueChanged -= handler; } catch (Exception) { }
                    try { rx.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None).AsTask().Wait(250); } catch (Exception) { }
                }
                if (service != null)
                {
                    try { service.Dispose(); } catch (Exception) { }
                }
                signal.Dispose();
            }
        }

        /// <summary>
        /// Accepts a reply laid out as: byte 0 equal to 0x05, byte 1 equal to 0x5B or 0x5D, a
        /// little-endian length in bytes 2-3, a little-endian command in bytes 4-5, then a payload
        /// whose first byte must be zero, followed by a side byte and a level byte. The length
        /// counts the two command bytes, so the payload is length minus 2 and must be at least 3.
        /// Example: 05 5B 05 00 D6 0C 00 01 4B gives side 1, level 75. An out-of-range side or
        /// level returns false but leaves the values in the out parameters.
        /// </summary>
        internal static bool TryParseBatteryFrame(byte[] frame, out int side, out int level)
        {
            side = -1;
            level = -1;
            if (frame == null || frame.Length < 9) { return false; }
            if (frame[0] != 0x05) { return false; }
            if (frame[1] != 0x5B && frame[1] != 0x5D) { return false; }
            int length = frame[2] | (frame[3] << 8);
            int command = frame[4] | (frame[5] << 8);
            if (command != BatteryCommand) { return false; }
            int payloadLength = length - 2;
            if (payloadLength < 3) { return false; }
            if (frame.Length < 6 + payloadLength) { return false; }
            if (frame[6] != 0x00)
            {
                return false;
            }
            side = frame[7];
            level = frame[8];
            return side >= 0 && side <= 2 && level >= 0 && level <= 100;
        }

        /// <summary>
        /// Builds a 7-byte request with a length field of 3 (two command bytes plus one payload
        /// byte) and the command low byte first. For example, command 0x0CD6 with payload 1 gives
        /// 05 5A 03 00 D6 0C 01.
        /// </summary>
        private static byte[] Frame(int command, byte payload)
        {
            var result = new byte[] { 0x05, 0x5a, 0x03, 0x00, 0x00, 0x00, 0x00 };
            result[4] = (byte)(command & 0xff);
            result[5] = (byte)((command >> 8) & 0xff);
            result[6] = payload;
            return result;
        }

        /// <summary>
        /// Writes with response, so success means the device acknowledged the write. Any exception,
        /// including a timeout from Wait, is logged and returned as false, and the caller simply
        /// skips that request.
        /// </summary>
        private static bool Send(GattCharacteristic tx, byte[] frame, int deadline, int timeoutMs)
        {
            try
            {
                var writer = new DataWriter();
                writer.WriteBytes(frame);
                var result = Wait(tx.WriteValueWithResultAsync(writer.DetachBuffer()), Remaining(deadline, timeoutMs));
                return result != null && result.Status == GattCommunicationStatus.Success;
            }
            catch (Exception ex)
            {
                Log.Debug("Airoha 写入失败：" + ShortError(ex));
                return false;
            }
        }

        /// <summary>
        /// Blocks the calling thread on the WinRT operation and throws TimeoutException if it has
        /// not finished in time. A faulted operation surfaces from Result as an AggregateException.
        /// </summary>
        private static T Wait<T>(IAsyncOperation<T> operation, int timeoutMs)
        {
            var task = operation.AsTask();
            if (!task.Wait(timeoutMs)) { throw new TimeoutException(); }
            return task.Result;
        }

        /// <summary>
        /// Returns the time left before the deadline, capped at max (itself raised to at least
        /// 150). Once the deadline has passed it returns 150, so a late step still gets a short
        /// attempt instead of a zero or negative wait. Example: 500 ms left with max 2000 gives
        /// 500; 100 ms left gives 100.
        /// </summary>
        private static int Remaining(int deadline, int max)
        {
            int left = deadline - Environment.TickCount;
            return left <= 0 ? 150 : Math.Min(left, Math.Max(150, max));
        }

        /// <summary>
        /// Appends the inner exception's message when there is one, because the AggregateException
        /// from Task.Result holds the actual cause inside it.
        /// </summary>
        private static string ShortError(Exception ex)
        {
            if (ex == null) { return "未知错误"; }
            string message = ex.Message;
            if (ex.InnerException != null && !string.IsNullOrEmpty(ex.InnerException.Message)) { message = message + " / " + ex.InnerException.Message; }
            return message;
        }
    }
}
