/*
 * Tests the TsPacket helpers, TsSection and CommonMethod.crc32 on packets built by TsMaker. They
 * cover reading PCRs, PCR arithmetic modulo 2^33, decoding TOT and TDT times, finding the packet
 * size from sync bytes, joining a section split over packets and counting its changes, and the CRC
 * check value.
 */
using System;
using System.Text;
using tsfile2u;
using Xunit;

namespace TsDivide.Tests
{
    /// <summary>
    /// The packet rules that analysing and dividing rest on.
    /// </summary>
    public class TsPacketTests
    {
        [Fact]
        public void PcrIsReadAsPresentNoneOrDiscontinuous()
        {
            // 2^33 − 12345 is odd and near the top of the range, so all 33 bits are used,
            // including the low bit in byte 10.
            long pcr = (1L << 33) - 12345;
            Assert.Equal(pcr, TsPacket.getPcrtime(TsMaker.PcrPacket(0x111, pcr, false), 0));
            // PcrPacket sets the discontinuity flag (0x90 instead of 0x10), and that reads as −1.
            Assert.Equal(-1, TsPacket.getPcrtime(TsMaker.PcrPacket(0x111, pcr, true), 0));
            // A payload-only packet (byte 3 = 0x10) has no adaptation field, so it reads as 0.
            Assert.Equal(0, TsPacket.getPcrtime(TsMaker.Packet(0x111, null), 0));
            byte[] lost = TsMaker.PcrPacket(0x111, pcr, false);
            lost[0] = 0;
            // Clearing the sync byte gives a value below −1, distinct from "no PCR" (0) and
            // discontinuity (−1).
            Assert.True(TsPacket.getPcrtime(lost, 0) < -1);
        }

        [Fact]
        public void Pcr2msecWrapsAt2Pow33()
        {
            // top is 90000 ticks, one second, below 2^33. Adding 2000 ms wraps to 90000, and the
            // difference still comes out as 2000.
            long top = (1L << 33) - 90000;
            Assert.Equal(2000, TsPacket.pcr2msec(top, TsPacket.pcrAddMsec(top, 2000)));
            // a step backwards comes out as more than a day
            Assert.True(TsPacket.pcr2msec(90000 * 10, 0) / 1000 > 86400);
        }

        [Fact]
        public void TotAndTdtGiveTheirDateAndTime()
        {
            DateTime dt;
            // TotPacket stores the date as days since 1858-11-17 and the time in BCD. 23:59:58
            // checks both digits of each field.
            Assert.True(TsPacket.getTotDatetime(TsMaker.TotPacket(new DateTime(2011, 6, 30, 23, 59, 58)), 0, out dt));
            Assert.Equal(new DateTime(2011, 6, 30, 23, 59, 58), dt);
            Assert.True(TsPacket.getTotDatetime(TsMaker.TotPacket(new DateTime(2020, 2, 29, 1, 2, 3), 0x70), 0, out dt));
            Assert.Equal(new DateTime(2020, 2, 29, 1, 2, 3), dt);
            // Only table ids 0x73 and 0x70 are accepted; 0x72 gives false.
            Assert.False(TsPacket.getTotDatetime(TsMaker.TotPacket(new DateTime(2020, 2, 29), 0x72), 0, out dt));
            Assert.False(TsPacket.getTotDatetime(TsMaker.Packet(0x14, null), 0, out dt));
        }

        [Theory]
        [InlineData(192, 192)]
        [InlineData(190, 0)]
        public void PacketSizeIsFoundFromTheSyncBytes(int spacing, int expected)
        {
            // Sync bytes start at offset 7, 20 times at the given spacing. 192 is found, while a
            // spacing of 190 gives 0.
            byte[] buff = new byte[spacing * 20 + 7];
            for (int i = 7; i < buff.Length; i += spacing) buff[i] = 0x47;
            Assert.Equal(expected, TsPacket.analyzePacketSize(buff, 0));
        }

        [Fact]
        public void SectionSplitOverTwoPacketsIsAssembledAndCountedOnlyOnChange()
        {
            // The section is 12 + 250 = 262 bytes. The first packet carries 183 of them after the
            // pointer field, and the second carries the remaining 79 from byte 4, without
            // payload_unit_start.
            byte[] body = new byte[250];
            for (int i = 0; i < body.Length; i++) body[i] = (byte)i;
            byte[] section = TsMaker.Section(0x02, 7, body);
            byte[] first = TsMaker.Packet(0x100, null);
            first[1] |= 0x40;
            first[4] = 0;
            Array.Copy(section, 0, first, 5, 183);
            byte[] second = TsMaker.Packet(0x100, null);
            Array.Copy(section, 183, second, 4, section.Length - 183);

            TsSection ts = new TsSection(0x100);
            ts.put(first, 0);
            // No data is available until the whole section has arrived.
            Assert.Null(ts.getData());
            ts.put(second, 0);
            // getData returns only the body, without the 8-byte header and the CRC.
            Assert.Equal(body, ts.getData());
            Assert.Equal(7, ts.SectionHeader.table_id_extension);
            Assert.Equal(1, ts.ChangeCount);

            ts.put(first, 0);
            ts.put(second, 0);
            // Sending the identical section again does not count as a change.
            Assert.Equal(1, ts.ChangeCount);

            // A different section on the same PID counts as a change and replaces the data.
            ts.put(TsMaker.Packet(0x100, TsMaker.Section(0x02, 7, new byte[] { 1, 2, 3, 4 })), 0);
            Assert.Equal(2, ts.ChangeCount);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, ts.getData());
        }

        [Fact]
        public void Crc32IsTheMpeg2Crc()
        {
            // 0x0376E6E7 is the known CRC-32/MPEG-2 check value for "123456789". TsMaker.Section
            // uses this CRC for its sections.
            Assert.Equal(0x0376E6E7u, CommonMethod.crc32(Encoding.ASCII.GetBytes("123456789"), 0, 9));
        }
    }
}
