/*
 * Static fields through which the plug-in's Awake passes its logger and config entries to the rest
 * of the mod; each one stays null until that Awake has run.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BoardDownloadUploadMod
{
    public static class ModShared
    {
        public static ConfigEntry<bool> EnableMod;
        public static ConfigEntry<bool> ShowTopCenterUI;
        public static ConfigEntry<bool> NetworkReplayAfterUpload;
        public static ConfigEntry<KeyCode> DownloadKey;
        public static ConfigEntry<KeyCode> UploadKey;
        public static ConfigEntry<int> ReplayPlanCellsPerFrame;
        public static ConfigEntry<int> ReplayQueueSoftLimit;
        public static ConfigEntry<int> MaxQueueSize;
        public static ConfigEntry<int> SlowReplayOpsPerFrame;
        public static ManualLogSource Log;
    }
}
