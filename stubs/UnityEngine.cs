// Stand-in for the Unity engine, which is not rebuilt: the clock, coroutines on the game's frame
// loop, and the sprite type of the HUD's icon.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine;

public class MonoBehaviour
{
    private static readonly List<(IEnumerator Routine, float ResumeAt)> Waiting = new();

    // Runs the coroutine up to its first yield at once, as the engine does.
    public void StartCoroutine(IEnumerator routine)
    {
        Step(routine);
    }

    // Called once a frame by the game's loop: resumes each coroutine whose wait is over.
    internal static void RunCoroutines()
    {
        float now = Time.realtimeSinceStartup;
        var due = Waiting.FindAll(w => w.ResumeAt <= now);
        Waiting.RemoveAll(w => w.ResumeAt <= now);
        foreach (var w in due)
        {
            Step(w.Routine);
        }
    }

    private static void Step(IEnumerator routine)
    {
        if (routine.MoveNext())
        {
            // Any other yield waits for the next frame.
            float wait = routine.Current is WaitForSeconds w ? w.Seconds : 0f;
            Waiting.Add((routine, Time.realtimeSinceStartup + wait));
        }
    }
}

public sealed class WaitForSeconds
{
    internal readonly float Seconds;

    public WaitForSeconds(float seconds)
    {
        Seconds = seconds;
    }
}

public static class Time
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    // The game's loop reads it on its first frame, so it counts from the start.
    public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
}

public sealed class Sprite
{
}
