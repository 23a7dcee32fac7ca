// Stand-in for the game (Assembly-CSharp) and PurrNet, a host program that is not rebuilt here:
// only the members that the mod calls, so that its code runs. No networking and no rendering.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PurrNet;
using UnityEngine;

namespace PurrNet
{
    public struct RPCInfo
    {
    }
}

public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    public static T I;

    protected virtual void Awake()
    {
        I = (T)this;
    }
}

public class DrawingManager : MonoSingleton<DrawingManager>
{
    public bool IsActive;
    public List<Color> BrushColors = new List<Color>();
    public List<QuadPainterGPU> CurrentBoards = new List<QuadPainterGPU>();

    // Not inlined, so that the mod's Harmony postfix always runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateDrawing(bool active)
    {
        IsActive = active;
    }
}

public class QuadPainterGPU : MonoBehaviour
{
    public IntList[] PaintColors;
    public Vector2Int gridSize;
    public bool IsActive;

    // Stamps sent to the other players; the stand-in only counts them.
    public int StampsSent;

    public void ReadPixelData(RPCInfo info)
    {
    }

    public void FillTheBlanksRPC(Vector2 uv, Vector2 prev, int colIndex, bool isErase, bool isBigErase, RPCInfo info)
    {
        StampsSent++;
    }
}

public class IntList
{
    public List<int> Ints;

    public IntList(int capacity)
    {
        Ints = new List<int>(capacity);
    }
}
