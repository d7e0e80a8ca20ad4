/*
 * Each test starts from an empty scene with the player's two hands; the scene is shared static
 * state, so tests do not run in parallel.
 */
using System;
using System.IO;
using System.Linq;
using FistVR;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class SceneTest
{
    protected const float Frame = 1f / 90f;
    protected readonly FVRViveHand Left;
    protected readonly FVRViveHand Right;

    protected SceneTest()
    {
        Scene.Reset();
        FVRViveHand[] hands = Scene.CreateHands();
        Left = hands[0];
        Right = hands[1];
    }

    protected static void Frames(int count)
    {
        Scene.RunFrames(count, Frame);
    }

    protected static string Sounds()
    {
        return string.Join(" ", SM.Plays.Select(p => p.Event.Name));
    }

    protected static void Grab(FVRViveHand hand, FVRInteractiveObject target)
    {
        hand.Input.Pos = target.transform.position;
        hand.Grab(target);
    }

    /// <summary>
    /// What the action wrote to the error log.
    /// </summary>
    protected static string Errors(Action action)
    {
        TextWriter original = Console.Error;
        StringWriter captured = new StringWriter();
        Console.SetError(captured);
        try
        {
            action();
        }
        finally
        {
            Console.SetError(original);
        }
        return captured.ToString();
    }

    protected static void AssertNear(Vector3 expected, Vector3 actual)
    {
        Assert.True(Vector3.Distance(expected, actual) < 1e-4f, "expected " + expected + ", got " + actual);
    }

    protected static void AssertAngle(float expected, float actual)
    {
        Assert.Equal(0f, Mathf.Repeat(actual - expected + 180f, 360f) - 180f, 2);
    }
}
