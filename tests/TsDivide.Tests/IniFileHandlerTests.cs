/*
 * Checks that the values saveIni writes through IniFileHandler are read back by
 * GetPrivateProfileInt, and that saving twice leaves each key only once, with its comment line
 * right after it. Each test builds its own file at a fresh temporary path. Save always calls
 * CreateIniHeader before the appendIni calls, and Dispose removes the file afterwards.
 */
using System;
using System.IO;
using System.Linq;
using privono;
using tsfile2u;
using Xunit;

namespace TsDivide.Tests
{
    /// <summary>
    /// What saveIni writes, loadIni reads back on the next start.
    /// </summary>
    public class IniFileHandlerTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so the GUID gives every test its own file.
        /// </summary>
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");

        public void Dispose()
        {
            File.Delete(path);
        }

        /// <summary>
        /// Writes as saveIni does.
        /// </summary>
        void Save(int x, int width, int divideTot)
        {
            IniFileHandler.CreateIniHeader(path, "TsDivide");
            IniFileHandler.appendIni(path, "TsDivide", "Location_X", x);
            // The optional last argument is a comment line written after the key. ReadAllLines
            // drops its CRLF, so the expected lines below have none.
            IniFileHandler.appendIni(path, "TsDivide", "WindowHeight", width, "; 起動時のウィンドウ位置とサイズです。\r\n");
            IniFileHandler.appendIni(path, "TsDivide", "NameColumn", 235);
            IniFileHandler.appendIni(path, "TsDivide", "DivideTot", divideTot, "; 1ならTOTが５分以上飛んだ時にファイル分割をします。0なら分割をしません\r\n");
        }

        [Fact]
        public void SavedValuesComeBackOncePerKey()
        {
            Save(10, 300, 1);
            Save(20, 400, 0);

            // Each default differs from the saved value, so a fall-back to the default would fail.
            // The second Save's values win: 20, 400, 235 and 0.
            Assert.Equal(20, IniFileHandler.GetPrivateProfileInt("TsDivide", "Location_X", 0, path));
            Assert.Equal(400, IniFileHandler.GetPrivateProfileInt("TsDivide", "WindowHeight", 200, path));
            Assert.Equal(235, IniFileHandler.GetPrivateProfileInt("TsDivide", "NameColumn", 1, path));
            Assert.Equal(0, IniFileHandler.GetPrivateProfileInt("TsDivide", "DivideTot", 1, path));
            // Blank lines are filtered out. Only the order counts: header, then keys in append
            // order, each comment line directly after its key.
            Assert.Equal(new string[] { "[TsDivide]", "Location_X=20", "WindowHeight=400", "; 起動時のウィンドウ位置とサイズです。",
                "NameColumn=235", "DivideTot=0", "; 1ならTOTが５分以上飛んだ時にファイル分割をします。0なら分割をしません" },
                File.ReadAllLines(path).Where(l => l.Length > 0).ToArray());

            // a window closed while not Normal reads the values after CreateIniHeader
            IniFileHandler.CreateIniHeader(path, "TsDivide");
            // After a repeated CreateIniHeader, WindowHeight still reads 400, and mathRange with
            // 150 and 0 returns it unchanged.
            Assert.Equal(400, CommonMethod.mathRange(IniFileHandler.GetPrivateProfileInt("TsDivide", "WindowHeight", 200, path), 150, 0));
        }

        [Fact]
        public void MissingFileSectionOrKeyGivesTheDefault()
        {
            // Nothing has been written to the path yet, so the default comes back for a missing
            // file.
            Assert.Equal(840, IniFileHandler.GetPrivateProfileInt("TsDivide", "WindowWidth", 840, path));
            Save(10, 300, 1);
            // Location_X exists only under TsDivide, so asking under another section gives the
            // default.
            Assert.Equal(5, IniFileHandler.GetPrivateProfileInt("Other", "Location_X", 5, path));
            Assert.Equal(840, IniFileHandler.GetPrivateProfileInt("TsDivide", "WindowWidth", 840, path));
        }
    }
}
