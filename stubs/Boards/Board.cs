// Stand-in das placas IxteNia (um aparelho: não é o firmware delas). Cada placa abre um
// pseudo-terminal, responde "#?" com a linha de identidade dela e mostra cada linha recebida
// com o nome da placa; quadros repetidos são contados, não repetidos na tela. A barra do
// Horizon (identidade AMBI) também recebe os quadros binários 0xA5 seq len rgb xor e responde
// "Z" seq estado (0 bom) a cada um.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace IxteNia.Boards
{
    public sealed class Board : IDisposable
    {
        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc")] static extern int poll(int[] fds, uint nfds, int timeout);
        [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern int symlink(string target, string link);
        [DllImport("libc")] static extern int unlink(string path);

        const int O_RDWR = 2, O_NOCTTY = 0x100, POLLIN = 1;
        const int MaxFrameBytes = 48 * 3;   // ZONES=48 da identidade da barra
        static readonly object LinkSync = new object();
        static int _nextLink;   // um nome nunca volta para outra placa no mesmo processo

        readonly int _master, _slave;
        readonly Thread _reader;
        readonly List<string> _lines = new List<string>();
        readonly string _link;
        volatile bool _stop;
        readonly Dictionary<string, string> _last = new Dictionary<string, string>();
        readonly Dictionary<string, int> _repeats = new Dictionary<string, int>();
        readonly Dictionary<string, string> _shown = new Dictionary<string, string>();   // o que a tela mostra da última
        byte[] _frame;   // quadro binário do Horizon chegando
        int _got;

        public string Name { get; private set; }
        public volatile string Identity;
        /// <summary>A porta para o plugin: /dev/ttyUSB&lt;n&gt; quando deu para criar o link, senão o pty.</summary>
        public string Port { get; private set; }
        public bool Quiet;

        public Board(string name, string identity, bool linkAsUsb = true)
        {
            Name = name;
            Identity = identity;
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
                throw new IOException("sem pseudo-terminal (erro " + Marshal.GetLastWin32Error() + ")");
            string pts = Marshal.PtrToStringAnsi(ptsname(_master));
            var t = new byte[256];
            tcgetattr(_master, t); cfmakeraw(t); tcsetattr(_master, 0, t);
            // O lado da placa fica aberto o tempo todo: o mestre não vê o plugin fechar a porta.
            _slave = open(pts, O_RDWR | O_NOCTTY);
            Port = pts;
            if (linkAsUsb) _link = LinkAsUsb(pts);
            if (_link != null) Port = _link;
            _reader = new Thread(ReadLoop) { IsBackground = true, Name = name };
            _reader.Start();
        }

        // /dev/ttyUSB<n> livre (ou com link morto) apontando para o pty; null quando não dá.
        static string LinkAsUsb(string pts)
        {
            lock (LinkSync)
                for (int n = _nextLink; n < 64; n++)
                {
                    string link = "/dev/ttyUSB" + n;
                    bool taken = File.Exists(link) || Directory.Exists(link);
                    bool dangling = !taken && unlink(link) == 0;
                    if (taken && !dangling) continue;
                    _nextLink = n + 1;
                    return symlink(pts, link) == 0 ? link : null;
                }
            return null;
        }

        /// <summary>Todas as linhas recebidas até agora.</summary>
        public List<string> Lines() { lock (_lines) return new List<string>(_lines); }

        void ReadLoop()
        {
            var buf = new byte[512];
            var line = new StringBuilder();
            var pfd = new int[2];
            while (!_stop)
            {
                pfd[0] = _master; pfd[1] = POLLIN;
                if (poll(pfd, 1, 100) <= 0) continue;
                long n = (long)read(_master, buf, (IntPtr)buf.Length);
                if (n <= 0) { Thread.Sleep(50); continue; }
                for (int i = 0; i < n; i++)
                {
                    if (_frame != null || (buf[i] == 0xA5 && line.Length == 0 && Identity.StartsWith("@IXTENIA,AMBI,"))) { FrameByte(buf[i]); continue; }
                    char c = (char)buf[i];
                    if (c == '\r') continue;
                    if (c != '\n') { if (line.Length < 512) line.Append(c); continue; }
                    Received(line.ToString());
                    line.Clear();
                }
            }
        }

        // Quadro do Horizon: 0xA5 seq len(lo hi) rgb xor. Fica nas linhas como "A5 <cores>: RRGGBB ...".
        void FrameByte(byte b)
        {
            if (_frame == null) { _frame = new byte[4]; _got = 0; }
            _frame[_got++] = b;
            if (_got == 4)
            {
                int len = _frame[2] | _frame[3] << 8;
                if (len == 0 || len % 3 != 0 || len > MaxFrameBytes) { Ack(_frame[1], 1, "A5 tamanho ruim: " + len); return; }
                Array.Resize(ref _frame, len + 5);
            }
            if (_got < 5 || _got < _frame.Length) return;
            byte x = 0;
            for (int i = 1; i < _frame.Length - 1; i++) x ^= _frame[i];
            if (x != _frame[_frame.Length - 1]) { Ack(_frame[1], 2, "A5 xor ruim"); return; }
            var colors = new List<string>();
            for (int i = 4; i < _frame.Length - 1; i += 3) colors.Add(_frame[i].ToString("X2") + _frame[i + 1].ToString("X2") + _frame[i + 2].ToString("X2"));
            string all = "A5 " + colors.Count + ": " + string.Join(" ", colors);
            Ack(_frame[1], 0, all, "quadro de " + colors.Count + " LEDs: " + string.Join(" ", colors.GetRange(0, Math.Min(6, colors.Count))) + (colors.Count > 6 ? " …" : ""));
        }

        void Ack(byte seq, byte status, string text, string shown = null)
        {
            _frame = null;
            write(_master, new[] { (byte)'Z', seq, status }, (IntPtr)3);
            Received(text, shown);
        }

        void Received(string text, string shown = null)
        {
            lock (_lines) _lines.Add(text);
            if (text == "#?") Answer(Identity + "\n");
            if (Quiet) return;
            // Um quadro repetido só conta; a contagem sai quando o mesmo comando muda.
            string key = text.Length >= 3 && char.IsDigit(text[1]) ? text.Substring(0, 3) : text.Substring(0, Math.Min(2, text.Length));
            string last;
            if (_last.TryGetValue(key, out last) && last == text) { _repeats[key]++; return; }
            if (last != null && _repeats[key] > 0) Console.WriteLine("[" + Name + "]   (" + _shown[key] + " mais " + _repeats[key] + " vezes)");
            _last[key] = text; _shown[key] = shown ?? text; _repeats[key] = 0;
            Console.WriteLine("[" + Name + "] " + _shown[key]);
        }

        void Answer(string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text);
            write(_master, b, (IntPtr)b.Length);
        }

        public void Dispose()
        {
            _stop = true;
            _reader.Join(1000);
            if (_link != null) unlink(_link);
            close(_slave);
            close(_master);
        }
    }
}
