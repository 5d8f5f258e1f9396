using System;
using System.IO;
using tsfile2u;

namespace TsDivide.Tests
{
    /// <summary>
    /// Makes TS data like a broadcast recording: every 100 ms a PAT, a PMT, a PCR and four
    /// video packets, and a TOT every 5 seconds.
    /// </summary>
    class TsMaker
    {
        internal MemoryStream Data = new MemoryStream();
        internal int Service = 1;
        internal long Pcr = 90000L * 1000;
        internal DateTime Tot = new DateTime(2020, 1, 1, 12, 0, 0);
        int slice = 0;

        internal static int PmtPid(int service) { return 0x100 * service; }
        internal static int PcrPid(int service) { return 0x100 * service + 0x11; }

        internal void Play(int seconds)
        {
            for (int i = 0; i < seconds * 10; i++, slice++)
            {
                Write(PatPacket(Service));
                Write(PmtPacket(Service));
                if (slice % 50 == 0) Write(TotPacket(Tot));
                Write(PcrPacket(PcrPid(Service), Pcr, false));
                for (int v = 0; v < 4; v++) Write(Packet(PcrPid(Service), null));
                Skip(100);
            }
        }

        /// <summary>
        /// A PAT with the NIT and one service.
        /// </summary>
        internal static byte[] PatPacket(int service)
        {
            int pmt = PmtPid(service);
            return Packet(0, Section(0x00, 1, new byte[] { 0, 0, 0xE0, 0x10, 0, (byte)service, (byte)(0xE0 | pmt >> 8), (byte)pmt }));
        }

        /// <summary>
        /// The service's PMT with its PCR PID as the one video stream.
        /// </summary>
        internal static byte[] PmtPacket(int service)
        {
            int pcr = PcrPid(service);
            return Packet(PmtPid(service), Section(0x02, service, new byte[] { (byte)(0xE0 | pcr >> 8), (byte)pcr, 0xF0, 0, 0x02, (byte)(0xE0 | pcr >> 8), (byte)pcr, 0xF0, 0 }));
        }

        /// <summary>
        /// Moves the clocks without writing, as a recording that paused.
        /// </summary>
        internal void Skip(int msec)
        {
            Pcr = TsPacket.pcrAddMsec(Pcr, msec);
            Tot = Tot.AddMilliseconds(msec);
        }

        internal long Length { get { return Data.Length; } }

        internal void Write(byte[] packet)
        {
            Data.Write(packet, 0, packet.Length);
        }

        internal string Save(string path)
        {
            File.WriteAllBytes(path, Data.ToArray());
            return path;
        }

        /// <summary>
        /// A packet of 188 bytes; with a section, payload_unit_start and a pointer field of 0.
        /// </summary>
        internal static byte[] Packet(int pid, byte[] section)
        {
            byte[] p = new byte[188];
            for (int i = 4; i < 188; i++) p[i] = 0xFF;
            p[0] = 0x47;
            p[1] = (byte)((section != null ? 0x40 : 0) | pid >> 8);
            p[2] = (byte)pid;
            p[3] = 0x10;
            if (section != null)
            {
                p[4] = 0;
                Array.Copy(section, 0, p, 5, section.Length);
            }
            return p;
        }

        /// <summary>
        /// A long-form section with its CRC.
        /// </summary>
        internal static byte[] Section(int tableId, int extension, byte[] body)
        {
            byte[] s = new byte[12 + body.Length];
            s[0] = (byte)tableId;
            s[1] = (byte)(0xB0 | (s.Length - 3) >> 8);
            s[2] = (byte)(s.Length - 3);
            s[3] = (byte)(extension >> 8);
            s[4] = (byte)extension;
            s[5] = 0xC1;
            Array.Copy(body, 0, s, 8, body.Length);
            uint crc = CommonMethod.crc32(s, 0, s.Length - 4);
            for (int i = 0; i < 4; i++) s[s.Length - 4 + i] = (byte)(crc >> (24 - 8 * i));
            return s;
        }

        internal static byte[] PcrPacket(int pid, long pcr, bool discontinuity)
        {
            byte[] p = Packet(pid, null);
            p[3] = 0x20;
            p[4] = 183;
            p[5] = (byte)(discontinuity ? 0x90 : 0x10);
            p[6] = (byte)(pcr >> 25);
            p[7] = (byte)(pcr >> 17);
            p[8] = (byte)(pcr >> 9);
            p[9] = (byte)(pcr >> 1);
            p[10] = (byte)((pcr & 1) << 7 | 0x7E);
            p[11] = 0;
            return p;
        }

        /// <summary>
        /// A TOT (0x73) or TDT (0x70) with the time in JST.
        /// </summary>
        internal static byte[] TotPacket(DateTime jst, int tableId = 0x73)
        {
            int mjd = (int)(jst.Date - new DateTime(1858, 11, 17)).TotalDays;
            byte[] s = { (byte)tableId, 0x70, 0x0B, (byte)(mjd >> 8), (byte)mjd,
                Bcd(jst.Hour), Bcd(jst.Minute), Bcd(jst.Second), 0xF0, 0, 0, 0, 0, 0 };
            return Packet(0x14, s);
        }

        static byte Bcd(int value)
        {
            return (byte)(value / 10 << 4 | value % 10);
        }
    }
}
