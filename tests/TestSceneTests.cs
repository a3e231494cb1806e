/*
 * Drives the SpringJoint and Vibration scenes through Harness by sending keys and waits, then
 * checks positions, joint values, clocks and log output. MarkAt hooks Debug.Logged so that chosen
 * log lines capture the player's x position and both clocks at the moment they appear. The timing
 * tests must call MarkAt after Harness.Start, because the hook looks up "Player" once, when it is
 * installed.
 */
using System.Collections.Generic;
using MIVAREX.Utility;
using UnityEngine;
using Xunit;

public class TestSceneTests
{
    /// <summary>
    /// Each entry holds player x, real time since startup and scaled time, in that order. Only the
    /// first time a line is logged is kept.
    /// </summary>
    private static readonly Dictionary<string, float[]> Marks = new Dictionary<string, float[]>();
    private static System.Action<string> _marker;

    private static void MarkAt(params string[] lines)
    {
        Marks.Clear();
        GameObject player = GameObject.Find("Player");
        // Removing the previous handler first stops an earlier test's hook from also writing into
        // the shared Marks.
        Debug.Logged -= _marker;
        Debug.Logged += _marker = line =>
        {
            if (System.Array.IndexOf(lines, line) >= 0 && !Marks.ContainsKey(line))
            {
                Marks[line] = new[] { player.transform.position.x, Time.realtimeSinceStartup, Time.time };
            }
        };
    }

    [Fact]
    public void F6MovesThePlayerLeftBySpeedTimesTime()
    {
        Harness.Start("SpringJoint");
        MarkAt("Running Test 1.", "Test 1 complete");
        Harness.Type("key F6", "wait 5.5");

        // The start x minus the end x should be about 3, so the player ends about 3 units further
        // left.
        Assert.InRange(Marks["Running Test 1."][0] - Marks["Test 1 complete"][0], 2.95f, 3.05f);
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void F9SwitchesTheSpringBetweenZeroAndTwiceTheForce()
    {
        Harness.Start("SpringJoint");
        SpringJoint joint = GameObject.Find("Player").GetComponent<SpringJoint>();
        HashSet<float> springs = new HashSet<float>();
        Harness.Type("key F9", "wait 3.1");
        // This samples 120 steps of 0.01 s, about 1.2 s in all. Set equality passes only if both 0
        // and 12000 were seen and no other value was.
        for (int frame = 0; frame < 120; frame++)
        {
            Harness.Type("wait 0.01");
            springs.Add(joint.spring);
        }

        Assert.Equal(new HashSet<float> { 0f, 12000f }, springs);
        Assert.True(Harness.Logged("Test 4 complete"));
        Assert.Equal(0.9f, joint.maxDistance);
    }

    [Fact]
    public void CountdownRunsOnRealTimeAndTheTestOnScaledTime()
    {
        Harness.Start("SpringJoint");
        Harness.Set(Harness.Find<Test_SpringJoint>(), "TimeScaleDuringTests", 0.5f);
        MarkAt("3", "Running Test 1.", "Test 1 complete");
        Harness.Type("key F6", "wait 8");

        // The countdown takes 3 s of real time. At scale 0.5 the test phase takes about 4 s of
        // real time but only 2 s of scaled time.
        Assert.InRange(Marks["Running Test 1."][1] - Marks["3"][1], 2.99f, 3.02f);
        Assert.InRange(Marks["Test 1 complete"][1] - Marks["Running Test 1."][1], 3.95f, 4.05f);
        Assert.InRange(Marks["Test 1 complete"][2] - Marks["Running Test 1."][2], 1.95f, 2.05f);
    }

    [Fact]
    public void TheSimulatorIsHeldDuringTheCountdownOfTheForceTests()
    {
        Harness.Start("SpringJoint");
        PhysicsSimulator simulator = Harness.Find<PhysicsSimulator>();
        Transform player = GameObject.Find("Player").transform;
        Harness.Type("key F7", "wait 1");

        // One second in, the countdown is still running, so the player must not move during the
        // next 1.5 s.
        Assert.False(simulator.RunAutomatically);
        Vector3 held = player.position;
        Harness.Type("wait 1.5");
        Assert.Equal(held, player.position);

        Harness.Type("wait 1");
        Assert.True(simulator.RunAutomatically);
        Assert.True(player.position.x < held.x);
        // After F5, Player and Block end up near x -0.6 and 0.6.
        Harness.Type("key F5", "wait 0.01");
        Assert.InRange(GameObject.Find("Player").transform.position.x, -0.61f, -0.59f);
        Assert.InRange(GameObject.Find("Block").transform.position.x, 0.59f, 0.61f);
    }

    [Fact]
    public void VibrationHoldsMotorZeroAtTheIntensity()
    {
        Harness.Start("Vibration");
        Harness.Type("wait 0.5");

        Rewired.Joystick joystick = Assert.Single(Rewired.ReInput.players.GetPlayer(0).controllers.Joysticks);
        Assert.Equal(0.5f, joystick.GetVibration(0));
        Assert.True(Harness.Logged("Num controllers: 1"));
        Assert.True(Harness.Logged("Controller Gamepad 1 supports vibration: True"));
    }
}
