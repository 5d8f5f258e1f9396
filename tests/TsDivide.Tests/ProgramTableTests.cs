/*
 * Tests TsProgramTable by pushing TsMaker's PAT, PMT and PCR packets at offset 0. They check how
 * it classifies a PCR packet before and after its service leaves the PAT, and the fake PAT and
 * fake PCR packets it builds for a service.
 */
using System.Linq;
using tsfile2u;
using Xunit;

namespace TsDivide.Tests
{
    /// <summary>
    /// The PAT and PMT table that analysing and dividing keep, and the packets it makes.
    /// </summary>
    public class ProgramTableTests
    {
        [Fact]
        public void ServiceDroppedAfterFourPatChangesIsNoLongerFoundByItsPids()
        {
            TsProgramTable pat = new TsProgramTable();
            pat.push(TsMaker.PatPacket(1), 0);
            pat.push(TsMaker.PmtPacket(1), 0);
            byte[] pcr = TsMaker.PcrPacket(TsMaker.PcrPid(1), 90000, false);
            // The PMT of service 1 names PcrPid(1) as its PCR PID, so this packet is classed as
            // PCR only because the PAT and PMT came first.
            Assert.Equal(TsPacket.PacketType.PCR, pat.push(pcr, 0));

            // The PATs alternate between services 2 and 3 (2, 3, 2, 3), so each one differs from
            // the one before it.
            for (int i = 0; i < 4; i++) pat.push(TsMaker.PatPacket(2 + i % 2), 0);

            Assert.False(pat.ServiceList.ContainsKey(1));
            Assert.Null(pat.getPmt(TsMaker.PmtPid(1)));
            // This is the same packet that was PCR above; once its service is gone, it is only
            // ETC.
            Assert.Equal(TsPacket.PacketType.ETC, pat.push(pcr, 0));
        }

        [Fact]
        public void FakePatForAServiceCarriesTheRealPatsHeader()
        {
            TsProgramTable pat = new TsProgramTable();
            byte[] real = TsMaker.PatPacket(1);
            pat.push(real, 0);

            // Only the first 188 bytes are compared below, as one packet.
            byte[] fake = pat.createFakePacket(1, 188);

            // all but the continuity counter
            Assert.Equal(real.Skip(4), fake.Take(188).Skip(4));
        }

        [Fact]
        public void FakePcrIsMadeForARequestedService()
        {
            TsProgramTable pat = new TsProgramTable();
            pat.push(TsMaker.PatPacket(1), 0);
            pat.push(TsMaker.PmtPacket(1), 0);
            pat.push(TsMaker.PcrPacket(TsMaker.PcrPid(1), 90000, false), 0);

            // The result is exactly one 188-byte packet carrying the PID of service 1's PCR.
            byte[] fake = pat.createFakePcrPackets(1, 188, 60);

            Assert.Equal(188, fake.Length);
            Assert.Equal(TsMaker.PcrPid(1), TsPacket.getPid(fake, 0));
        }
    }
}
