using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Tests that run the engine stand-in in this process, each from a clean engine.</summary>
public abstract class EngineTest : IDisposable
{
    protected EngineTest() => Engine.Reset();

    public virtual void Dispose() => Engine.Reset();

    /// <summary>Runs frames of a fixed length, as fast as they go.</summary>
    protected static void RunFor(float seconds, float frame = 1f / 60f)
    {
        for (float t = 0; t < seconds; t += frame)
            Engine.Step(frame);
    }

    /// <summary>Runs real-time frames until the condition holds; false when the time runs out.</summary>
    protected static bool RunUntil(Func<bool> condition, float seconds = 10f)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds)
                return false;
            Engine.Step();
            Thread.Sleep(5);
        }
        return true;
    }
}
