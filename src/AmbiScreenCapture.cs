/*
 * Runs the screen capture in a separate executable next to the plugin assembly and talks to it
 * only through an AmbiShared block. Each Get call writes a heartbeat and the current settings. It
 * starts the process if it is missing, at most once every 3 s. It copies the zone colors back once
 * the capture reports a sequence number above zero, and reports a stall when that number stays the
 * same for more than 3 s. Dispose sets Stop, waits up to 800 ms, kills the process if it is still
 * running and releases the mapping.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace User.IxteNia
{
    // the 64-bit capture runs as its own process; the plugin writes the settings to shared
    // memory, reads the zones back and gives up after ≈3 s without a new frame
    sealed class CaptureClient : IDisposable
    {
        AmbiShared _mem;
        Process _proc;
        /// <summary>
        /// Set to the current tick so that the very first Get may launch the process at once.
        /// </summary>
        int _nextStart = Environment.TickCount;
        int _lastSeqAt;
        /// <summary>
        /// -1 is never equal to a Seq read from the block, so the first read always counts as
        /// progress.
        /// </summary>
        int _lastSeq = -1;

        public double CaptureMs { get; private set; }
        public int ScreenW { get; private set; }
        public int ScreenH { get; private set; }

        static string ExePath
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(CaptureClient).Assembly.Location) ?? "", "IxteNiaAmbiCapture.exe"); }
        }

        // put the latest capture into rgb; false means "no frame this tick" with the reason in error
        public bool Get(AmbiSettings S, byte[] rgb, int zones, out string error)
        {
            error = "";
            // The block is created lazily; Create zeroes it, so Seq reads 0 until the capture
            // writes a frame.
            if (_mem == null) _mem = AmbiShared.Create();

            _mem.Heartbeat = Environment.TickCount;
            _mem.Stop = false;
            _mem.Monitor = S.Monitor;
            _mem.Center = (float)S.BandCenter;
            _mem.Height = (float)S.BandHeight;
            _mem.Zones = zones;
            _mem.Fps = S.Fps;

            if (_proc == null || _proc.HasExited)
            {
                // a start is tried at most once every 3 s
                if (Environment.TickCount - _nextStart < 0) { error = "iniciando a captura…"; return false; }
                _nextStart = Environment.TickCount + 3000;
                if (!File.Exists(ExePath)) { error = "IxteNiaAmbiCapture.exe não está na pasta do SimHub"; return false; }
                try
                {
                    _proc = Process.Start(new ProcessStartInfo(ExePath, Process.GetCurrentProcess().Id.ToString()) { UseShellExecute = false, CreateNoWindow = true });
                    // Resetting these gives a freshly started process a full 3 s before the stall
                    // check can fire.
                    _lastSeq = -1;
                    _lastSeqAt = Environment.TickCount;
                }
                catch (Exception e) { error = "não consegui iniciar a captura: " + e.Message; return false; }
            }

            // An error status wins over any colors still left in the block.
            if (_mem.Status == AmbiShared.StatusError) { error = _mem.Error; return false; }

            int seq = _mem.Seq;
            // An unchanged Seq still returns true with the previous zones until 3 s have passed.
            if (seq != _lastSeq) { _lastSeq = seq; _lastSeqAt = Environment.TickCount; }
            else if (Environment.TickCount - _lastSeqAt > 3000) { error = "a captura parou de responder"; return false; }
            if (seq <= 0) { error = "iniciando a captura…"; return false; }

            // rgb must hold at least Math.Min(zones, 96) * 3 bytes.
            _mem.ReadZones(rgb, zones);
            CaptureMs = _mem.CaptureMs;
            ScreenW = _mem.ScreenWidth; ScreenH = _mem.ScreenHeight;
            return true;
        }

        public void Dispose()
        {
            try
            {
                if (_mem != null) _mem.Stop = true;
                // The empty catch lets Dispose go on to release the mapping even if the process
                // calls throw.
                if (_proc != null && !_proc.HasExited && !_proc.WaitForExit(800)) _proc.Kill();
            }
            catch { }
            _proc = null;
            if (_mem != null) _mem.Dispose();
            _mem = null;
        }
    }
}
