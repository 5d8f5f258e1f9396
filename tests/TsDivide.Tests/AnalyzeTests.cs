/*
 * Checks the row of eight columns that ClassTsDivideFile builds for a file. Each test makes a
 * recording with TsMaker and saves it in a fresh temporary folder. It then reads the row from
 * getData(), or reads ShuffleLevel for files that are not TS. One test runs with the second
 * constructor argument set to true, which skips the analysis.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TsDivide.Tests
{
    /// <summary>
    /// The row that ClassTsDivideFile gives an added file.
    /// </summary>
    public class AnalyzeTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, and Dispose
        /// deletes it with everything in it.
        /// </summary>
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void RecordingGivesItsRow()
        {
            TsMaker ts = new TsMaker();
            ts.Play(60);
            string path = ts.Save(Path.Combine(dir, "rec.ts"));

            ClassTsDivideFile file = new ClassTsDivideFile(path, false);

            // The row holds the path, the name, the size right-aligned to 14 characters with group
            // separators, the first and last TOT, the length, two service columns and the risk.
            // Sixty seconds of play give 12:00:00 to 12:00:59, so the length is the span 00:00:59,
            // not the 60 seconds played.
            Assert.Equal(new string[] { path, "rec.ts", String.Format("{0,14:N0}", ts.Length),
                "2020/01/01 12:00:00 - 2020/01/01 12:00:59", "00:00:59", "1", "1", "低" }, file.getData());
        }

        [Fact]
        public void ServiceChangeGivesOtherServicesAndHigherRisk()
        {
            TsMaker ts = new TsMaker();
            ts.Play(30);
            ts.Service = 2;
            ts.Play(30);

            string[] row = new ClassTsDivideFile(ts.Save(Path.Combine(dir, "rec.ts")), false).getData();

            Assert.Equal("1", row[5]);
            Assert.Equal("2", row[6]);
            // A mid-file service change moves column 6 to the new service and raises the risk from
            // 低 to 中.
            Assert.Equal("中", row[7]);
        }

        [Fact]
        public void RecordingEndingInZerosGivesItsRowAtOnce()
        {
            TsMaker ts = new TsMaker();
            ts.Play(20);
            // Appends 2 MiB (2 << 20 = 2,097,152 bytes) of zeros. The row must come back within 5
            // seconds, and the length must stay at the 19 seconds of the 20 played.
            ts.Write(new byte[2 << 20]);
            string path = ts.Save(Path.Combine(dir, "rec.ts"));
            Stopwatch watch = Stopwatch.StartNew();

            string[] row = new ClassTsDivideFile(path, false).getData();

            Assert.True(watch.ElapsedMilliseconds < 5000);
            Assert.Equal("00:00:19", row[4]);
        }

        [Fact]
        public void OtherFilesAreLeftOut()
        {
            byte[] random = new byte[188 * 100];
            new Random(1).NextBytes(random);
            File.WriteAllBytes(Path.Combine(dir, "random.ts"), random);
            File.WriteAllBytes(Path.Combine(dir, "empty.ts"), new byte[0]);
            TsMaker ts = new TsMaker();
            ts.Play(5);
            ts.Save(Path.Combine(dir, "rec.txt"));

            // Random bytes, an empty file, a real recording saved as .txt, and a path with no file
            // all count as no TS and leave the risk column empty.
            foreach (string name in new string[] { "random.ts", "empty.ts", "rec.txt", "missing.ts" })
            {
                ClassTsDivideFile file = new ClassTsDivideFile(Path.Combine(dir, name), false);
                Assert.Equal(SHUFFLE_LEVEL.LvX_NO_TS_FILE, file.ShuffleLevel);
                Assert.True(String.IsNullOrEmpty(file.getData()[7]));
            }
        }

        [Fact]
        public void NoAnalyzeFillsPathNameAndSize()
        {
            TsMaker ts = new TsMaker();
            ts.Play(5);
            string path = ts.Save(Path.Combine(dir, "rec.ts"));

            // With analysis off, only the path, name and size are filled, and the other five
            // columns stay null.
            string[] row = new ClassTsDivideFile(path, true).getData();

            Assert.Equal(new string[] { path, "rec.ts", String.Format("{0,14:N0}", ts.Length), null, null, null, null, null }, row);
        }
    }
}
