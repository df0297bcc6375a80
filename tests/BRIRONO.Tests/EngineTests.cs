/*
 * Exercises BrironoCFApi against the native engine. Each test gets a fresh RecordingGui and an api
 * whose SynchronizationHelper was made on a PumpContext thread. The tests check that init succeeds
 * with a key and fails without one, that device lists come back as id/name pairs without growing
 * the native heap, and that volume, mute, preview and screen-share changes reach the GUI setters
 * and read back through the api.
 */
using System;
using System.Runtime.InteropServices;
using BRIRONO.Conference.Framework.ClientCommLib;
using Xunit;

namespace BRIRONO.Tests
{
    /// <summary>
    /// DisableParallelization keeps xUnit from running this collection at the same time as any
    /// other test collection.
    /// </summary>
    [CollectionDefinition("Alone", DisableParallelization = true)]
    public class AloneCollection { }

    /// <summary>
    /// BrironoCFApi over the native engine (the stand-in in stubs/NativeLib here).
    /// Alone, so that the native heap it measures is not shared with other tests' work.
    /// </summary>
    [Collection("Alone")]
    public class EngineTests
    {
        private readonly RecordingGui _gui = new RecordingGui();
        private readonly BrironoCFApi _api;

        public EngineTests()
        {
            // xUnit builds a new class instance for every fact, so each test starts with its own
            // native handle and an empty event list.
            _api = new BrironoCFApi(_gui, new PumpContext().NewHelper());
        }

        [Fact]
        public void InitAgoraNeedsAKey()
        {
            Assert.NotEqual(IntPtr.Zero, _api._p);
            Assert.Equal(0, _api.InitAgora("app-key", null));
            Assert.True(BrironoCFApi.CAPI.IsConnected_BrironoCF(_api._p));
            // A successful init must log no error line that names InitAgora_BrironoCF.
            Assert.DoesNotContain(_gui.Events, e => e.Contains("calling InitAgora_BrironoCF"));

            // A second api gets its own handle so that the failed init cannot disturb the
            // connected _p above. It shares _gui, so its error lands in the same event list.
            var other = new BrironoCFApi(_gui, new PumpContext().NewHelper());
            int err = other.InitAgora("", null);
            Assert.NotEqual(0, err);
            Assert.False(BrironoCFApi.CAPI.IsConnected_BrironoCF(other._p));
            // The error text embeds the returned code, so the expected line is built from err.
            Assert.Contains("LogErr:Error " + err + " calling InitAgora_BrironoCF", _gui.Events);
        }

        /// <summary>
        /// Mirrors glibc's struct mallinfo2, which has ten size_t fields in this order. UIntPtr has
        /// the width of size_t, and sequential layout keeps the fields in that order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MallInfo2
        {
            public UIntPtr arena, ordblks, smblks, hblks, hblkhd, usmblks, fsmblks, uordblks, fordblks, keepcost;
        }

        [DllImport("libc", EntryPoint = "mallinfo2")]
        private static extern MallInfo2 mallinfo2();

        [Fact]
        public void DeviceListsComeInIdNamePairsAndAreFreed()
        {
            Assert.Equal(new[] { "stub-cam-0", "Stand-in Camera" }, _api.GetAllVideoDevices());
            Assert.Equal(new[] { "stub-mic-0", "Stand-in Microphone" }, _api.GetAllMicDevices());
            Assert.Equal(new[] { "stub-spk-0", "Stand-in Speaker" }, BrironoCFApi._Util_GetAllSpeakerDevices());

            // uordblks is the number of bytes in allocated blocks. Over 20000 calls, a leak of
            // only 14 bytes per call (280000 bytes) would pass the 262144-byte limit.
            ulong before = mallinfo2().uordblks.ToUInt64();
            for (int i = 0; i < 20000; i++)
                _api.GetAllVideoDevices();
            // If the heap shrank, the ulong subtraction wraps, and the cast to long turns it into
            // a negative number, which passes.
            long grown = (long)(mallinfo2().uordblks.ToUInt64() - before);
            Assert.True(grown < 256 * 1024, "native heap grew by " + grown + " bytes");
        }

        [Fact]
        public void EngineStateIsReportedToTheGui()
        {
            // The GUI value is checked right after the call, so the setter must have reached the
            // GUI before SetSpeakerVolume returns.
            _api.SetSpeakerVolume(42);
            Assert.Equal(42, _gui.SpeakerPercent);
            Assert.Equal(42.0, _api.GetSpeakerVolume());

            _api.MuteMic(true);
            Assert.True(_gui.MicMuted);
            _api.MuteMic(false);
            Assert.False(_gui.MicMuted);

            Assert.True(_api.SetPreview(true));
            Assert.True(_gui.PreviewState);
            Assert.True(_api.IsPreviewEnabled());

            // Choosing the primary-monitor device id is what makes IsScreenShared true. A return
            // of 0 means success.
            Assert.Equal(0, _api.SetVideoDevice(BrironoCFApi.VIDDEVICE_PRIMARY_MONITOR));
            Assert.True(_api.IsScreenShared());
            Assert.Equal(BrironoCFApi.VIDDEVICE_PRIMARY_MONITOR, _api.GetCurrentVideoDeviceId());
        }
    }
}
