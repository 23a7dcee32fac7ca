/*
 * Drives the mod end to end through the shared Game helpers, with one scenario for each job:
 * binding the cfg at start, downloading a board into a JSON file, uploading it locally or by stamp
 * replay, cancelling a replay, refreshing and picking files, and showing the panel. Each test
 * starts with Board, which empties the files folder unless keepFiles is set, so a test never sees
 * files left by another. NetworkReplayAfterUpload is static and shared by every later test, so the
 * tests that turn it on switch it off again in finally.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using static BoardDownloadUploadMod.Tests.Game;

namespace BoardDownloadUploadMod.Tests
{
    // One test for each job that the mod sets out to do.
    public class JobTests
    {
        [Fact]
        public void Start_BindsTheCfgListsSavedFilesAndSelectsTheNewest()
        {
            // StartPanel was captured during the static Game setup, where old.json was dated an
            // hour earlier than new.json, so the newer file is listed first and selected.
            Assert.Contains("当前选中: new.json", StartPanel);
            Assert.True(StartPanel.IndexOf("new.json") < StartPanel.IndexOf("old.json"));

            // Board empties the folder, so the F5 written into the cfg during setup must produce
            // exactly one file here.
            Board(10, 10);
            Paint(2, 1, 3, 0);
            Key(KeyCode.F5);
            Assert.Single(Files());
            Assert.Contains("已下载: ", TakeLog());
        }

        [Fact]
        public void Download_WritesTheBoardAsRunsAndSelectsTheNewFile()
        {
            Board(40, 20);
            Paint(3, 5, 30, 1);
            Paint(10, 2, 20, 3);
            Type("picture");
            Click("下载");

            Assert.Equal(new[] { "picture.json" }, Files());
            var json = JObject.Parse(File.ReadAllText(Path.Combine(FilesDir, "picture.json")));
            // Each painted row becomes one y,x0,x1,color run in pixels, and the runs are joined by
            // semicolons in row order.
            Assert.Equal("3,5,30,1;10,2,20,3", (string)json["runsPackedInt"]);
            Assert.Equal(2, (int)json["runCount"]);
            Assert.Equal(40, (int)json["sourceGridW"]);
            // Normalised values use pixel centres over the grid: y is (3+0.5)/20 = 0.175 and x0 is
            // (5+0.5)/40 = 0.1375.
            Assert.Equal(0.175f, (float)json["runs"][0]["y"]);
            Assert.Equal(0.1375f, (float)json["runs"][0]["x0"]);
            Assert.Equal(3, (int)json["runs"][1]["color"]);
            Assert.Contains("当前选中: picture.json", Panel);
        }

        [Fact]
        public void UploadLocal_PaintsTheSelectedFileOntoABoardOfAnotherSize()
        {
            Board(20, 10);
            Paint(4, 2, 11, 3);
            Click("下载");
            Board(10, 5, keepFiles: true);
            Paint(0, 0, 9, 4);
            Key(KeyCode.F8);

            // The file is 20x10 and the target is 10x5, so source row 4 lands on row 2 and pixels
            // 2..11 cover columns 1..5; row 0's colour 4 is gone because the upload replaces the
            // board.
            Assert.Equal(".33333....", Row(2));
            Assert.Equal("..........", Row(0));
            Assert.Contains("已上传(无损本地)", TakeLog());
            // A local upload sends no stamps to the other players.
            Assert.Equal(0, Current.StampsSent);

            Board(40, 20, keepFiles: true);
            Key(KeyCode.F8);
            // On 40x20 each source pixel covers two target pixels each way, so columns 4..23 are
            // painted on rows 8 and 9.
            Assert.Equal("...." + new string('3', 20) + new string('.', 16), Row(8));
            Assert.Equal(Row(8), Row(9));
        }

        [Fact]
        public void UploadWithReplay_ClearsTheBoardAndReplaysStampsToOthers()
        {
            ModShared.NetworkReplayAfterUpload.Value = true;
            try
            {
                Board(20, 10);
                Paint(4, 2, 11, 2);
                Click("下载");
                Board(20, 10, keepFiles: true);
                Paint(0, 0, 19, 1);
                Click("上传");
                // With replay on, the board is cleared at once and the run is drawn over the later
                // frames.
                Assert.Equal(new string('.', 20), Row(0));
                Assert.Equal(new string('.', 20), Row(4));

                Frames(300);
                Assert.Contains("网络重放完成", TakeLog());
                Assert.Equal("..2222222222........", Row(4));
                // One stamp for each pixel of the ten-pixel run 2..11.
                Assert.Equal(10, Current.StampsSent);
            }
            finally
            {
                ModShared.NetworkReplayAfterUpload.Value = false;
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CancelReplay_ByButtonOrLeavingTheBoard_StopsTheStamps(bool byButton)
        {
            ModShared.NetworkReplayAfterUpload.Value = true;
            try
            {
                // Sixty full rows give 4800 pixels, so after three frames the replay has started
                // but, by the 1000 bound, is far from done.
                Board(80, 60);
                for (int y = 0; y < 60; y++) Paint(y, 0, 79, y % 5);
                Click("下载");
                Key(KeyCode.F8);
                Frames(3);
                Assert.InRange(Current.StampsSent, 1, 1000);

                if (byButton) Click("中断"); else Leave();
                // Once cancelled, fifty more frames send no stamp and no completion is logged.
                int sent = Current.StampsSent;
                Frames(50);
                Assert.Equal(sent, Current.StampsSent);
                Assert.DoesNotContain("网络重放完成", TakeLog());
            }
            finally
            {
                ModShared.NetworkReplayAfterUpload.Value = false;
            }
        }

        [Fact]
        public void FileList_RefreshShowsNewFilesAndAClickSelectsTheOneToUpload()
        {
            Board(10, 10);
            // These files are written after Board's refresh, so they appear only after the next 刷新
            // click.
            File.WriteAllText(Path.Combine(FilesDir, "a.json"), "{\"runsPackedInt\":\"0,0,0,0\"}");
            File.WriteAllText(Path.Combine(FilesDir, "b.json"), "{\"runsPackedInt\":\"0,0,0,1\"}");
            Assert.DoesNotContain("a.json", Panel);

            Click("刷新");
            Assert.Contains("a.json", Panel);
            Click("a.json");
            Assert.Contains("当前选中: a.json", Panel);
            Click("上传");
            // The run 0,0,0,0 paints pixel 0 of row 0 with colour 0.
            Assert.Equal("0.........", Row(0));
        }

        [Fact]
        public void Panel_ShownWhileDrawingFoldsToDAndTellsTheReplayState()
        {
            Board(10, 10);
            Assert.Contains("黑板画下载与上传", Panel);
            Assert.Contains("默认文件名为时间戳", Panel);
            Assert.Contains("绘画完成", Panel);
            Type("x1");
            // Any typed name hides the timestamp hint.
            Assert.DoesNotContain("默认文件名为时间戳", Panel);

            // Clicking x folds the panel to a single D button, and D opens it again.
            Click("x");
            Assert.Equal(new[] { "D" }, Panel);
            Click("D");
            Assert.Contains("黑板画下载与上传", Panel);

            ModShared.ShowTopCenterUI.Value = false;
            Frames(1);
            ModShared.ShowTopCenterUI.Value = true;
            // Switching ShowTopCenterUI or EnableMod off for one frame leaves the panel closed
            // after it is switched back on, and leaving the board closes it as well.
            Assert.Empty(Panel);
            ModShared.EnableMod.Value = false;
            Frames(1);
            ModShared.EnableMod.Value = true;
            Assert.Empty(Panel);
            Leave();
            Assert.Empty(Panel);

            ModShared.NetworkReplayAfterUpload.Value = true;
            try
            {
                Board(10, 10);
                Paint(1, 0, 9, 0);
                Click("下载");
                Click("上传");
                // While the replay runs, the panel shows 绘画中 until the stamps finish.
                Assert.Contains("绘画中", Panel);
                Frames(300);
                Assert.Contains("绘画完成", Panel);
            }
            finally
            {
                ModShared.NetworkReplayAfterUpload.Value = false;
            }
        }
    }
}
