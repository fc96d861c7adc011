// Stand-in for the potentiostat, an Arduino board behind a serial port, which is not here.
// It opens a pseudo terminal, links ./COMn (default COM3) in the current directory to its slave
// side and answers IOContrl's frames: settings frames (0xA0-0xA7) get the status reply 'P', 'Q',
// 'R' or 'V'; a start frame (0xB0 CV, 0xB1 SWV, 0xB2 IT, 0xB3 DPV) gets the run of that technique
// from the settings last received, a data frame every 50 ms, then the end status 'S', 'T', 'U' or
// 'W'. The cell it models is a resistor of Rtial: the current of each point is E / Rtial.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Potentiostat
{
    public class Device
    {
        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte[] buf, nint count);
        [DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte[] buf, nint count);

        const int O_RDWR = 2, O_NOCTTY = 0x100;
        static readonly Dictionary<byte, char> replies = new Dictionary<byte, char>
        {
            [0xA1] = 'P', [0xA3] = 'Q', [0xA4] = 'R', [0xA7] = 'V',
        };

        /// <summary>
        /// The six values of the settings frame last received, by its command code.
        /// </summary>
        public readonly Dictionary<byte, int[]> Settings = new Dictionary<byte, int[]>();
        readonly int master;

        public Device(string portName)
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("no pseudo terminal: error " + Marshal.GetLastPInvokeError());
            File.Delete(portName);
            File.CreateSymbolicLink(portName, Marshal.PtrToStringAnsi(ptsname(master)));
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            string portName = args.Length > 0 ? args[0] : "COM3";
            new Device(portName);
            Console.WriteLine($"Serving ./{portName}; set PNP_DEVICES='Arduino Uno ({portName})|Arduino LLC'");
            Thread.Sleep(Timeout.Infinite);
        }

        void Serve()
        {
            var received = new List<byte>();
            var chunk = new byte[256];
            while (true)
            {
                int n = (int)read(master, chunk, chunk.Length);
                if (n <= 0)
                {
                    // EIO while nobody holds the slave side: the library closed the port.
                    Thread.Sleep(10);
                    continue;
                }
                received.AddRange(chunk[..n]);
                while (received.Count >= 3)
                {
                    if (received[0] != 0xFF || received[1] != 0xFE || received[2] < 4)
                    {
                        received.RemoveAt(0);
                        continue;
                    }
                    int length = received[2] + 2;
                    if (received.Count < length)
                        break;
                    byte[] frame = received.GetRange(0, length).ToArray();
                    received.RemoveRange(0, length);
                    if (frame[3] == Checksum(frame))
                        Handle(frame);
                }
            }
        }

        static byte Checksum(byte[] frame)
        {
            int sum = frame[2];
            for (int i = 4; i < frame.Length; i++)
                sum += frame[i];
            return (byte)sum;
        }

        void Send(params byte[] frame)
        {
            frame[3] = Checksum(frame);
            write(master, frame, frame.Length);
        }

        void Handle(byte[] frame)
        {
            byte code = frame[5];
            if (frame.Length == 20)
            {
                var values = new int[6];
                for (int i = 0; i < 6; i++)
                    values[i] = (frame[8 + 2 * i] << 8 | frame[9 + 2 * i]) * ((frame[7] >> i & 1) == 1 ? -1 : 1);
                Settings[code] = values;
                if (replies.TryGetValue(code, out char letter))
                    Send(0xFF, 0xFE, 0x04, 0, 0x23, (byte)letter);
            }
            else if (frame.Length == 6 && code >= 0xB0 && code <= 0xB3)
            {
                int technique = code - 0xB0;
                var (potentials, rtial) = Sweep(technique);
                foreach (int e in potentials)
                {
                    int current = (int)Math.Round(e * 1000.0 / rtial);
                    int signs = (e < 0 ? 1 : 0) | (current < 0 ? 2 : 0);
                    int e10 = Math.Abs(e * 10);
                    current = Math.Abs(current);
                    Send(0xFF, 0xFE, 0x0C, 0, 0x23, (byte)(0x40 + technique), 3, (byte)signs,
                        (byte)(e10 >> 8), (byte)e10, (byte)(current >> 8), (byte)current, 0, 0);
                    Thread.Sleep(50);
                }
                Send(0xFF, 0xFE, 0x04, 0, 0x23, (byte)"STUW"[technique]);
            }
        }

        /// <summary>
        /// The potentials (mV) of a run from the settings last received, and the Rtial they pass.
        /// No settings, no points.
        /// </summary>
        (List<int>, int) Sweep(int technique)
        {
            var points = new List<int>();
            int[] s, r;
            switch (technique)
            {
                case 0 when Settings.TryGetValue(0xA0, out s) && Settings.TryGetValue(0xA1, out r):
                    // initE, highE, lowE, scanR, segments, step: toward highE first, unless initE
                    // is not below it, turning at each limit.
                    points.Add(s[0]);
                    bool up = s[0] < s[1];
                    for (int segment = 0; segment < s[4]; segment++, up = !up)
                        Walk(points, up ? s[1] : s[2], s[5]);
                    return (points, r[0]);
                case 1 when Settings.TryGetValue(0xA2, out s) && Settings.TryGetValue(0xA3, out r):
                    // initE, finalE, incrE, ...
                    points.Add(s[0]);
                    Walk(points, s[1], s[2]);
                    return (points, r[0]);
                case 2 when Settings.TryGetValue(0xA4, out s):
                    // initE, runtime (s), sampleP (ms), Rtial
                    for (int i = 0; i < s[1] * 1000 / s[2]; i++)
                        points.Add(s[0]);
                    return (points, s[3]);
                case 3 when Settings.TryGetValue(0xA6, out s) && Settings.TryGetValue(0xA7, out r):
                    // initE, finalE, incrE, ... and sampleW, Rtial
                    points.Add(s[0]);
                    Walk(points, s[1], s[2]);
                    return (points, r[1]);
            }
            return (points, 1);
        }

        /// <summary>
        /// Steps from the last point toward target by |step| mV; the target itself is a point.
        /// </summary>
        static void Walk(List<int> points, int target, int step)
        {
            step = Math.Max(1, Math.Abs(step));
            int e = points[^1];
            while (e != target)
            {
                e = e < target ? Math.Min(e + step, target) : Math.Max(e - step, target);
                points.Add(e);
            }
        }
    }
}
