/*
 * Plug-in entry point. When loaded, it binds nine settings from its config file into ModShared,
 * applies every Harmony patch in this assembly, and then creates a BoardTransferRuntime on an
 * object that is kept across scene loads. ModShared is filled before the patching runs and before
 * the runtime component is added.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BoardDownloadUploadMod
{
    [BepInPlugin(GUID, "Board Download Upload", "1.0.0")]
    public class BoardDownloadUploadPlugin : BaseUnityPlugin
    {
        public const string GUID = "BoardDownloadUploadMod";

        void Awake()
        {
            ModShared.Log = Logger;
            ModShared.EnableMod = Config.Bind("General", "EnableMod", true, "启用本模组");
            ModShared.ShowTopCenterUI = Config.Bind("General", "ShowTopCenterUI", true, "绘制时显示右上角面板");
            ModShared.DownloadKey = Config.Bind("Keys", "DownloadKey", KeyCode.F7, "下载当前黑板");
            ModShared.UploadKey = Config.Bind("Keys", "UploadKey", KeyCode.F8, "上传选中的文件");
            ModShared.NetworkReplayAfterUpload = Config.Bind("Replay", "NetworkReplayAfterUpload", false, "上传后逐帧重放给其他玩家");
            ModShared.ReplayPlanCellsPerFrame = Config.Bind("Replay", "ReplayPlanCellsPerFrame", 220, "每帧规划的格子数 (10-5000)");
            ModShared.ReplayQueueSoftLimit = Config.Bind("Replay", "ReplayQueueSoftLimit", 12000, "队列软上限 (500-MaxQueueSize)");
            ModShared.MaxQueueSize = Config.Bind("Replay", "MaxQueueSize", 30000, "队列硬上限 (2000-2000000)");
            ModShared.SlowReplayOpsPerFrame = Config.Bind("Replay", "SlowReplayOpsPerFrame", 80, "每帧发送的笔触数 (1-5000)");

            new Harmony(GUID).PatchAll();

            var go = new GameObject("BoardTransferRuntime");
            go.AddComponent<BoardTransferRuntime>();
            Object.DontDestroyOnLoad(go);
            Logger.LogInfo("Board Download Upload loaded.");
        }
    }
}
