/*
 * Wraps a fixed 1024-byte memory map shared by the plugin and the capture process. Offsets 0 and 4
 * hold a marker and the value 1, and 8–35 hold the settings the plugin writes. Offsets 64–343 hold
 * the counter, size, status, timing and error text the capture side writes, and from 400 on there
 * are three bytes per zone. Create clears and stamps the block, while Open returns null unless the
 * map exists and carries the marker. Every property reads or writes the view directly with no
 * caching, so each access sees the latest value in the block.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace User.IxteNia
{
    sealed class AmbiShared : IDisposable
    {
        /// <summary>
        /// The Local\ prefix keeps the name inside the current Windows session.
        /// </summary>
        public const string Name = "Local\\IxteNiaAmbiCapture";
        const int Size = 1024;
        const int Magic = 0x4C4F4142;
        const int OHeartbeat = 8, OMonitor = 12, OCenter = 16, OHeight = 20, OZones = 24, OFps = 28, OStop = 32;
        const int OSeq = 64, OWidth = 68, OHeightPx = 72, OStatus = 76, OMs = 80, OErrLen = 84, OErr = 88, OErrMax = 256;
        /// <summary>
        /// Colors start here; 96 zones × 3 bytes end at byte 688, inside Size.
        /// </summary>
        const int ORgb = 400;
        public const int MaxZones = 96;
        public const int StatusOk = 0, StatusError = 2;

        readonly MemoryMappedFile _mm;
        readonly MemoryMappedViewAccessor _v;

        AmbiShared(MemoryMappedFile mm) { _mm = mm; _v = mm.CreateViewAccessor(0, Size); }

        // no Mono (Linux) o mapa com nome não passa a outro processo: lá ele fica num arquivo
        static MemoryMappedFile Map(FileMode mode)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                return MemoryMappedFile.CreateFromFile(Path.Combine(Path.GetTempPath(), "IxteNiaAmbiCapture.shm"), mode, null, Size);
            // OpenExisting throws when no process has created the map yet; Open turns that into
            // null.
            return mode == FileMode.Open ? MemoryMappedFile.OpenExisting(Name) : MemoryMappedFile.CreateOrOpen(Name, Size);
        }

        public static AmbiShared Create()
        {
            var a = new AmbiShared(Map(FileMode.OpenOrCreate));
            a._v.WriteArray(0, new byte[Size], 0, Size);   // nada da sessão anterior (o arquivo fica)
            a._v.Write(0, Magic);
            a._v.Write(4, 1);
            return a;
        }

        public static AmbiShared Open()
        {
            try
            {
                var a = new AmbiShared(Map(FileMode.Open));
                // A block that was never stamped by Create has no marker and is refused.
                return a._v.ReadInt32(0) == Magic ? a : null;
            }
            catch { return null; }
        }

        public int Heartbeat { get { return _v.ReadInt32(OHeartbeat); } set { _v.Write(OHeartbeat, value); } }
        public int Monitor { get { return _v.ReadInt32(OMonitor); } set { _v.Write(OMonitor, value); } }
        public float Center { get { return _v.ReadSingle(OCenter); } set { _v.Write(OCenter, value); } }
        public float Height { get { return _v.ReadSingle(OHeight); } set { _v.Write(OHeight, value); } }
        public int Zones { get { return _v.ReadInt32(OZones); } set { _v.Write(OZones, value); } }
        public int Fps { get { return _v.ReadInt32(OFps); } set { _v.Write(OFps, value); } }
        public bool Stop { get { return _v.ReadInt32(OStop) != 0; } set { _v.Write(OStop, value ? 1 : 0); } }

        public int Seq { get { return _v.ReadInt32(OSeq); } }
        public int ScreenWidth { get { return _v.ReadInt32(OWidth); } }
        public int ScreenHeight { get { return _v.ReadInt32(OHeightPx); } }
        public int Status { get { return _v.ReadInt32(OStatus); } }
        public float CaptureMs { get { return _v.ReadSingle(OMs); } }
        public string Error
        {
            get
            {
                // The stored length is capped at OErrMax so the read stays inside the 256-byte
                // text region.
                int n = Math.Min(_v.ReadInt32(OErrLen), OErrMax);
                if (n <= 0) return "";
                var b = new byte[n];
                _v.ReadArray(OErr, b, 0, n);
                return Encoding.UTF8.GetString(b);
            }
        }

        public void SetScreen(int w, int h) { _v.Write(OWidth, w); _v.Write(OHeightPx, h); }

        public void SetError(string msg)
        {
            var b = Encoding.UTF8.GetBytes(msg ?? "");
            int n = Math.Min(b.Length, OErrMax);
            _v.WriteArray(OErr, b, 0, n);
            _v.Write(OErrLen, n);
            // An empty or null message writes length 0 and StatusOk, which clears an earlier
            // error.
            _v.Write(OStatus, n > 0 ? StatusError : StatusOk);
        }

        public void WriteZones(byte[] rgb, int zones, float ms)
        {
            // Zone counts above MaxZones are cut off; 120 zones write 288 bytes.
            int n = Math.Min(zones, MaxZones) * 3;
            _v.WriteArray(ORgb, rgb, 0, n);
            _v.Write(OMs, ms);
            _v.Write(OStatus, StatusOk);
            _v.Write(OErrLen, 0);
            // Seq is raised only after the colors and status are in place. It starts from 0 after
            // Create, so the first frame makes it 1.
            _v.Write(OSeq, _v.ReadInt32(OSeq) + 1);
        }

        public void ReadZones(byte[] rgb, int zones)
        {
            _v.ReadArray(ORgb, rgb, 0, Math.Min(zones, MaxZones) * 3);
        }

        public void Dispose() { _v.Dispose(); _mm.Dispose(); }
    }
}
