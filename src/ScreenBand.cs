/*
 * Captures one monitor through DXGI desktop duplication with SharpDX and turns a horizontal band
 * of it into one color per zone. Enumerate lists desktop-attached outputs with the primary first.
 * ListMonitors and Open both use that list, so an index picked from the labels opens the same
 * monitor. Open builds the factory, adapter, device, output and duplication. Read acquires a frame
 * without waiting, copies only the band rows into a CPU-readable staging texture, and averages it
 * per zone. Close releases everything, and Open also calls it on failure.
 */
using System;
using System.Collections.Generic;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Resource = SharpDX.DXGI.Resource;
using Device = SharpDX.Direct3D11.Device;
using MapFlags = SharpDX.Direct3D11.MapFlags;
using Output = SharpDX.DXGI.Output;

namespace User.IxteNia
{
    sealed class ScreenBand : IDisposable
    {
        /// <summary>
        /// Fresh means rgb was rewritten; Unchanged means no new desktop image and rgb is
        /// untouched; Lost means the duplication is missing or failed.
        /// </summary>
        public enum Grab { Fresh, Unchanged, Lost }

        Factory1 _factory;
        Adapter1 _adapter;
        Device _device;
        Output1 _output;
        OutputDuplication _dup;
        Texture2D _staging;
        /// <summary>
        /// Holds the band height the staging texture was built for; a different height makes Read
        /// rebuild it.
        /// </summary>
        int _stagingH;

        public int Width { get; private set; }
        public int Height { get; private set; }
        /// <summary>
        /// -1 means nothing is open; Close resets it.
        /// </summary>
        public int MonitorIndex { get; private set; } = -1;
        public string LastError { get; private set; } = "";
        public bool IsOpen { get { return _dup != null; } }

        sealed class MonitorRef
        {
            public int Adapter, Output, W, H;
            public bool Primary;
            public string Label;
        }

        static List<MonitorRef> Enumerate()
        {
            var list = new List<MonitorRef>();
            try
            {
                using (var factory = new Factory1())
                    for (int a = 0; a < factory.GetAdapterCount1(); a++)
                        using (var adapter = factory.GetAdapter1(a))
                            for (int oIdx = 0; oIdx < adapter.GetOutputCount(); oIdx++)
                                using (var output = adapter.GetOutput(oIdx))
                                {
                                    var desc = output.Description;
                                    // Detached outputs are skipped so the indices count only
                                    // monitors that are in use.
                                    if (!desc.IsAttachedToDesktop) continue;
                                    var b = desc.DesktopBounds;
                                    // Size comes from desktop bounds; Left 1920 and Right 3840
                                    // give W 1920. Bounds starting at 0,0 mark the primary
                                    // monitor.
                                    list.Add(new MonitorRef { Adapter = a, Output = oIdx, W = b.Right - b.Left, H = b.Bottom - b.Top, Primary = b.Left == 0 && b.Top == 0 });
                                }
            }
            catch { }
            // the primary first, then the order Windows reports them
            list.Sort((x, y) => (y.Primary ? 1 : 0) - (x.Primary ? 1 : 0));
            // The first entry is labeled Principal, and the others carry their position and size,
            // such as "Monitor 2 · 2560×1440".
            for (int i = 0; i < list.Count; i++)
                list[i].Label = (i == 0 ? "Principal" : "Monitor " + (i + 1)) + " · " + list[i].W + "×" + list[i].H;
            return list;
        }

        // the labels shown in the settings, in the same order Open(index) counts
        public static List<string> ListMonitors()
        {
            var list = new List<string>();
            foreach (var m in Enumerate()) list.Add(m.Label);
            return list;
        }

        // index counts the monitors listed by ListMonitors (primary first)
        public bool Open(int monitor)
        {
            // Closing first releases any earlier duplication before a new one is requested.
            Close();
            try
            {
                var mons = Enumerate();
                if (mons.Count == 0) { LastError = "nenhum monitor encontrado"; return false; }
                // An out-of-range index falls back to the first entry instead of failing.
                if (monitor < 0 || monitor >= mons.Count) monitor = 0;
                var m = mons[monitor];

                _factory = new Factory1();
                _adapter = _factory.GetAdapter1(m.Adapter);
                _device = new Device(_adapter);
                using (var o = _adapter.GetOutput(m.Output))
                    _output = o.QueryInterface<Output1>();

                _dup = _output.DuplicateOutput(_device);
                Width = m.W;
                Height = m.H;
                MonitorIndex = monitor;
                LastError = "";
                return true;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                // Frees whatever was built before the exception, leaving IsOpen false.
                Close();
                return false;
            }
        }

        // one grab = the band copied from the desktop, averaged into one color per zone
        public Grab Read(double center, double height, int zones, byte[] rgb)
        {
            if (_dup == null) return Grab.Lost;

            // With Height 1080 and height 0.1, bandH is 108 rows; a height below 0.02 still gives
            // 21 rows, and never fewer than 2.
            int bandH = Math.Max(2, (int)(Height * Clamp(height, 0.02, 1.0)));
            int y = (int)(Height * Clamp(center, 0.0, 1.0)) - bandH / 2;
            if (y < 0) y = 0;
            // Keeps the band on screen; with center 0.98, y is 1058 - 54 = 1004, which overflows
            // and is pulled back to 1080 - 108 = 972.
            if (y + bandH > Height) y = Height - bandH;

            SharpDX.DXGI.Resource frame = null;
            try
            {
                OutputDuplicateFrameInformation info;
                // A timeout of 0 never blocks the caller; WaitTimeout simply means the desktop has
                // not changed.
                var acquire = _dup.TryAcquireNextFrame(0, out info, out frame);
                if (acquire.Code == SharpDX.DXGI.ResultCode.WaitTimeout.Result.Code) return Grab.Unchanged;
                if (acquire.Failure) { LastError = "captura: " + acquire.Code.ToString("X"); return Grab.Lost; }
                // A zero LastPresentTime means the desktop image was not updated, so the frame is
                // released and nothing is copied.
                if (info.LastPresentTime == 0) { _dup.ReleaseFrame(); return Grab.Unchanged; }

                // The texture spans the full width and only the band rows, and is rebuilt only
                // when bandH changes.
                if (_staging == null || _stagingH != bandH)
                {
                    if (_staging != null) _staging.Dispose();
                    _staging = new Texture2D(_device, new Texture2DDescription
                    {
                        Width = Width, Height = bandH, MipLevels = 1, ArraySize = 1,
                        Format = Format.B8G8R8A8_UNorm,
                        SampleDescription = new SampleDescription(1, 0),
                        Usage = ResourceUsage.Staging,
                        BindFlags = BindFlags.None,
                        CpuAccessFlags = CpuAccessFlags.Read,
                        OptionFlags = ResourceOptionFlags.None
                    });
                    _stagingH = bandH;
                }
                using (var tex = frame.QueryInterface<Texture2D>())
                    _device.ImmediateContext.CopySubresourceRegion(tex, 0,
                        new ResourceRegion(0, y, 0, Width, y + bandH, 1), _staging, 0, 0, 0, 0);
                // The frame is released right after the copy, so the next acquire can succeed.
                _dup.ReleaseFrame();
            }
            catch (SharpDX.SharpDXException e)
            {
                LastError = e.Message;
                return Grab.Lost;
            }
            finally
            {
                // Runs on every path, including the early returns, so the frame reference is
                // always dropped.
                if (frame != null) frame.Dispose();
            }

            // Mapping happens after the frame is released, because it reads the staging copy and
            // not the desktop.
            var map = _device.ImmediateContext.MapSubresource(_staging, 0, MapMode.Read, MapFlags.None);
            try { Average(map.DataPointer, map.RowPitch, Width, bandH, zones, rgb); }
            finally { _device.ImmediateContext.UnmapSubresource(_staging, 0); }
            return Grab.Fresh;
        }

        // average the top-to-bottom stretch of the band over an even set of columns,
        // so each strip stripe gets the color of the screen above it
        static unsafe void Average(IntPtr data, int pitch, int w, int h, int zones, byte[] rgb)
        {
            byte* basep = (byte*)(void*)data;
            for (int z = 0; z < zones; z++)
            {
                int x0 = z * w / zones;
                int x1 = (z + 1) * w / zones;
                long sr = 0, sg = 0, sb = 0, n = 0;
                for (int row = 0; row < h; row += 2)
                {
                    byte* p = basep + (long)row * pitch;
                    for (int x = x0; x < x1; x += 4)
                    {
                        // Pixels are BGRA, so byte 2 is red while rgb is written as R, G, B.
                        byte* px = p + x * 4;   // BGRA
                        sb += px[0];
                        sg += px[1];
                        sr += px[2];
                        n++;
                    }
                }
                // A zone narrower than one column, which happens when zones exceed w, gets no
                // samples and turns black instead of dividing by zero.
                if (n == 0) n = 1;
                rgb[z * 3] = (byte)(sr / n);
                rgb[z * 3 + 1] = (byte)(sg / n);
                rgb[z * 3 + 2] = (byte)(sb / n);
            }
        }

        static double Clamp(double v, double lo, double hi) { return v < lo ? lo : v > hi ? hi : v; }

        public void Close()
        {
            // Objects go from the most dependent (staging, duplication) to the factory they came
            // from, so the same instance can call Open again.
            if (_staging != null) _staging.Dispose();
            _staging = null;
            _stagingH = 0;
            if (_dup != null) _dup.Dispose();
            _dup = null;
            if (_output != null) _output.Dispose();
            _output = null;
            if (_device != null) _device.Dispose();
            _device = null;
            if (_adapter != null) _adapter.Dispose();
            _adapter = null;
            if (_factory != null) _factory.Dispose();
            _factory = null;
            MonitorIndex = -1;
        }

        /// <summary>
        /// Dispose is just Close, so the two calls can be used in place of each other.
        /// </summary>
        public void Dispose() { Close(); }
    }
}
