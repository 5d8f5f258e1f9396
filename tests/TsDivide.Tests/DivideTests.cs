/*
 * Runs a saved recording through TsDivideReader, with a TsFileDivideWriter as its sender, into an
 * out folder. It then checks the divide log and the part files. The log lists the first part name,
 * then the reason for each split followed by the next part name. The part files are compared byte
 * for byte with TsMaker's data, so together they must cover the input with no gap or overlap. The
 * last two tests check that the writer throws when a part cannot be made, and that Start can be
 * called again without blocking.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TsDivide.Tests
{
    /// <summary>
    /// TsDivideReader and TsFileDivideWriter joined as MainForm.divideFile joins them.
    /// </summary>
    public class DivideTests : IDisposable
    {
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The reader of the recording with its writer to out/.
        /// </summary>
        TsDivideReader Reader(TsMaker ts, bool divideService = true, bool dividePcr = true, bool divideTot = true)
        {
            string path = ts.Save(Path.Combine(dir, "rec.ts"));
            string output = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
            TsDivideReader reader = new TsDivideReader();
            reader.setFilename(path);
            TsFileDivideWriter wr = new TsFileDivideWriter();
            wr.setFilename(Path.Combine(output, Path.GetFileName(path)));
            reader.TsSender = wr;
            // The three flags switch splitting on service change, PCR jump and TOT jump. The test
            // asserts the file was detected as TS before any divide runs.
            reader.setDivideRule(divideService, dividePcr, divideTot);
            Assert.True(reader.isTsFile);
            return reader;
        }

        /// <summary>
        /// Divides the recording into out/ and returns the divide log.
        /// </summary>
        string[] Divide(TsMaker ts, bool divideService = true, bool dividePcr = true, bool divideTot = true)
        {
            TsDivideReader reader = Reader(ts, divideService, dividePcr, divideTot);
            Assert.True(reader.Start(0));
            // Polls every 100 ms, up to 600 times (60 seconds), until sending finishes. The
            // assertion after the loop fails on a timeout.
            for (int i = 0; i < 600 && !reader.isSendFinished; i++) Thread.Sleep(100);
            Assert.True(reader.isSendFinished);
            reader.Stop();
            return reader.getDivideLog();
        }

        byte[] Part(string name)
        {
            return File.ReadAllBytes(Path.Combine(dir, "out", name));
        }

        void AssertParts(TsMaker ts, long end1, long start2)
        {
            byte[] input = ts.Data.ToArray();
            Assert.Equal(input.Take((int)end1), Part("rec.ts"));
            Assert.Equal(input.Skip((int)start2), Part("rec(1).ts"));
            // Exactly two files must exist: rec.ts with the input up to end1, and rec(1).ts with
            // everything from start2 on.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(dir, "out")).Length);
        }

        [Fact]
        public void CleanRecordingGivesOnePartEqualToItsInput()
        {
            TsMaker ts = new TsMaker();
            ts.Play(20);

            Assert.Equal(new string[] { "rec.ts" }, Divide(ts));

            Assert.Equal(ts.Data.ToArray(), Part("rec.ts"));
            Assert.Single(Directory.GetFiles(Path.Combine(dir, "out")));
        }

        [Fact]
        public void ServiceChangeGivesTwoParts()
        {
            TsMaker ts = new TsMaker();
            ts.Play(10);
            long change = ts.Length;
            ts.Service = 2;
            ts.Play(10);

            string[] log = Divide(ts);

            Assert.Equal("rec(1).ts", log[2]);
            Assert.Contains("サービスが変化したので分割します。", log[1]);
            Assert.Contains("1 => 2", log[1]);
            AssertParts(ts, change, change);
        }

        [Fact]
        public void PcrJumpGivesTwoPartsOnlyWhenDividePcrIsOn()
        {
            TsMaker ts = new TsMaker();
            // a paused recording: PCR and TOT go on two minutes later, away from a TOT packet
            ts.Play(12);
            ts.Skip(120000);
            // The split is expected two 188-byte packets after the point where the skip was
            // written.
            long jump = ts.Length + 2 * 188;
            ts.Play(10);

            string[] log = Divide(ts);

            Assert.Contains("PCRが120秒飛んだので分割します。", log[1]);
            AssertParts(ts, jump, jump);

            // Reader reuses the out folder, so it is emptied before the second run. With PCR
            // splitting off, the same input comes out as one unchanged part.
            Directory.Delete(Path.Combine(dir, "out"), true);
            Assert.Equal(new string[] { "rec.ts" }, Divide(ts, dividePcr: false));
            Assert.Equal(ts.Data.ToArray(), Part("rec.ts"));
        }

        [Fact]
        public void TotJumpGivesTwoParts()
        {
            TsMaker ts = new TsMaker();
            ts.Play(10);
            // Only TOT jumps ten minutes while PCR keeps pace, and the log reports the jump in
            // minutes.
            ts.Tot = ts.Tot.AddMinutes(10);
            long jump = ts.Length + 2 * 188;
            ts.Play(10);

            string[] log = Divide(ts);

            Assert.Contains("TOTが10分飛んだので分割します。", log[1]);
            AssertParts(ts, jump, jump);
        }

        [Fact]
        public void TotAndPcrDriftingApartGivesTwoPartsWhateverTheRules()
        {
            TsMaker ts = new TsMaker();
            ts.Play(10);
            // PCR advances 120000 ms (120 s) while TOT does not. The split and its log line appear
            // even with all three rules off.
            ts.Pcr = tsfile2u.TsPacket.pcrAddMsec(ts.Pcr, 120000);
            ts.Play(10);

            string[] log = Divide(ts, false, false, false);

            Assert.Contains("TOTとPCRの時間の進みに120秒の誤差が発生したので分割します。", log[1]);
        }

        [Fact]
        public void NextPartThatCannotBeMadeStopsTheWriter()
        {
            TsMaker ts = new TsMaker();
            ts.Play(10);
            ts.Service = 2;
            ts.Play(10);
            string output = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
            // a folder where the second part would go
            Directory.CreateDirectory(Path.Combine(output, "rec(1).ts"));
            TsFileDivideWriter wr = new TsFileDivideWriter();
            wr.setFilename(Path.Combine(output, "rec.ts"));
            wr.open();
            byte[] data = ts.Data.ToArray();

            // Pushing the whole recording reaches the service change, where making the second part
            // fails. The push must throw and must not go on silently.
            Assert.ThrowsAny<Exception>(() => wr.push(data, 0, data.Length));
            wr.close();
        }

        [Fact]
        public void StartingAgainWhileReadingDoesNotWaitForTheReadThread()
        {
            TsMaker ts = new TsMaker();
            ts.Play(10);
            TsDivideReader reader = Reader(ts);
            // the sending waits 3 seconds, while the read thread fills its buffer
            Assert.True(reader.Start(3));
            Thread.Sleep(300);
            Stopwatch watch = Stopwatch.StartNew();

            // The second Start must return within 2 seconds, well before the 3-second wait of the
            // first one ends.
            Assert.True(reader.Start(3));
            Assert.True(watch.ElapsedMilliseconds < 2000);
            reader.Stop();
        }
    }
}
