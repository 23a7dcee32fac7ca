/*
 * Checks the rules under download and upload: how a typed name becomes a file name, which JSON
 * shapes an upload accepts, how colours are clamped, and which status each refused action logs.
 * Save types into the name field and clicks 下载, the same path the panel uses.
 */
using System.IO;
using UnityEngine;
using Xunit;
using static BoardDownloadUploadMod.Tests.Game;

namespace BoardDownloadUploadMod.Tests
{
    // The rules and error paths that the jobs rest on.
    public class RuleTests
    {
        private static void Save(string typedName)
        {
            Type(typedName);
            Click("下载");
        }

        [Fact]
        public void SaveName_IsSanitisedStrippedCutAndMadeUnique()
        {
            Board(4, 4);
            Paint(0, 0, 1, 0);
            Save("a/b\tc");
            Save("pic.JSON");
            Save(new string('n', 70));
            Save("same");
            Save("same");
            Save("same");

            // Illegal characters become underscores, a typed .JSON extension is dropped whatever
            // its case, names are cut to 64 characters and repeats get _1 and _2; Files sorts
            // ordinally.
            Assert.Equal(new[] { "a_b_c.json", new string('n', 64) + ".json", "pic.json", "same.json", "same_1.json", "same_2.json" }, Files());
        }

        [Fact]
        public void SaveName_EmptyFieldGivesATimestampName()
        {
            Board(4, 4);
            Paint(0, 0, 1, 0);
            Save("  ");
            // Whitespace counts as empty, which gives a board_ name with digit groups of 8, 6 and
            // 3.
            Assert.Matches(@"^board_\d{8}_\d{6}_\d{3}\.json$", Assert.Single(Files()));
        }

        [Fact]
        public void Upload_FileWithOnlyNormalisedRuns()
        {
            Board(10, 10);
            // The file holds only normalised runs: on 10x10, y 0.35 gives row 3 and x 0.25..0.65
            // gives pixels 2..6.
            File.WriteAllText(Path.Combine(FilesDir, "v2.json"), "{\"sourceGridW\":10,\"sourceGridH\":10,\"runs\":[{\"y\":0.35,\"x0\":0.25,\"x1\":0.65,\"color\":2}]}");
            Key(KeyCode.F8);
            Assert.Equal("..22222...", Row(3));
        }

        [Fact]
        public void Upload_ClampsColoursToTheBrushColours()
        {
            Board(4, 4);
            // Colour 9 is clamped to 4 and colour -3 to 0.
            File.WriteAllText(Path.Combine(FilesDir, "c.json"), "{\"runsPackedInt\":\"0,0,1,9;1,2,3,-3\"}");
            Key(KeyCode.F8);
            Assert.Equal("44..", Row(0));
            Assert.Equal("..00", Row(1));
        }

        [Fact]
        public void Download_RefusesAnEmptyBoardAndDoesNothingWhenNotDrawing()
        {
            Board(4, 4);
            Key(KeyCode.F5);
            Assert.Contains("下载失败：未读取到有效像素（空板不会写入）", TakeLog());
            Assert.Empty(Files());

            Paint(0, 0, 1, 0);
            // After Leave the mod is not drawing, so F5 writes nothing even with paint on the
            // board.
            Leave();
            Key(KeyCode.F5);
            Assert.Empty(Files());
        }

        [Theory]
        [InlineData(null, "上传失败：没有可用文件")]
        [InlineData("not json", "上传异常: ")]
        [InlineData("null", "上传失败：JSON 无效")]
        [InlineData("{}", "上传失败：无可用绘图数据")]
        public void Upload_RefusesAMissingOrInvalidFile(string content, string status)
        {
            Board(4, 4);
            Paint(0, 0, 3, 1);
            // A null case leaves the folder empty, and every refused upload keeps the painted row
            // 1111.
            if (content != null) File.WriteAllText(Path.Combine(FilesDir, "bad.json"), content);
            Key(KeyCode.F8);
            Assert.Contains(status, TakeLog());
            Assert.Equal("1111", Row(0));
        }

        [Fact]
        public void Upload_RefusesASelectedFileThatWasDeleted()
        {
            Board(4, 4);
            Paint(0, 0, 1, 0);
            Click("下载");
            // Deleting the selected file makes the upload fail and resets the selection to none.
            File.Delete(Path.Combine(FilesDir, Assert.Single(Files())));
            Key(KeyCode.F8);
            Assert.Contains("上传失败：文件不存在", TakeLog());
            Assert.Contains("当前选中: (无)", Panel);
        }
    }
}
