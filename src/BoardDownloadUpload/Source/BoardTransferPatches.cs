/*
 * After each DrawingManager.ActivateDrawing call, a Harmony postfix tells BoardTransferRuntime
 * whether the singleton manager exists and is active.
 */
using HarmonyLib;

namespace BoardDownloadUploadMod
{
    [HarmonyPatch(typeof(DrawingManager), "ActivateDrawing")]
    internal class DrawingStatePatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            var dm = MonoSingleton<DrawingManager>.I;
            BoardTransferRuntime.NotifyDrawingState(dm != null && dm.IsActive);
        }
    }
}
