/*
 * Manual test harness for a spring joint on the player: F5 reloads the active scene and F6 to F9
 * each start a coroutine test that is judged by watching it. Each test counts down three real-time
 * seconds, which WaitForSecondsRealtime measures regardless of time scale, then sets
 * Time.timeScale, configures the joint through SetupJoint and acts once per fixed step until
 * scaled game time passes its duration, finally restoring the time scale to 1. Tests 2 to 4 first
 * move both bodies and turn off the physics simulator's automatic stepping for the countdown, then
 * turn it back on.
 */
using System.Collections;
using MIVAREX.Utility;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Test harness for the spring joint between the player and a block.
/// Each test is started with a function key.
/// </summary>
public class Test_SpringJoint : MonoBehaviour
{
    [Header("Shared params. (F5 to reset scene after each test).")]
    [SerializeField] private GameObject Player;
    [SerializeField] private GameObject Block;
    [SerializeField] private PhysicsSimulator _physicsSimulator;
    
    /// <summary>
    /// Applied only while a test loop runs; durations use scaled Time.time, so 0.5 with a 2 s
    /// duration takes about 4 s of real time.
    /// </summary>
    [Range(0, 1)]
    [SerializeField] private float TimeScaleDuringTests = 1;

    [SerializeField] public float NewSpringForce = 6000;
    [SerializeField] public float SpringDamper = 100;
    /// <summary>
    /// Stays 0 unless set in the inspector; passed straight to the joint's minDistance.
    /// </summary>
    [SerializeField] public float SpringMinDistance;

    [Header("Test1 - F6 - Linear player movement")]
    public float PlayerLinearMovementSpeed = 1.5f;
    public float TestDurationS = 2;

    [Header("Test2 - F7 - Move player via Force - Far")]
    public float ForceScale2 = 1000;
    public float Test2DurationS = 2;

    [Header("Test3 - F8 - Move player via Force - Close")]
    public float ForceScale3 = 1000;
    public float Test3DurationS = 2;
    
    [Header("Test4 - F9 - Move player via Force, Close, intermittently")]
    public float ForceScale4 = 1000;
    public float Test4DurationS = 2;

    /// <summary>
    /// All three references are required, since the tests use them without further checks.
    /// </summary>
    void Start()
    {
        GDbg.assert(Player != null);
        GDbg.assert(Block != null);
        GDbg.assert(_physicsSimulator != null);
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.F5))
        {
            // Reloading is the reset path, since the tests move the bodies and reconfigure the
            // joint without undoing it.
            SceneManager.LoadScene(SceneManager.GetActiveScene().name);
        }
        if (Input.GetKeyDown(KeyCode.F6))
        {
            StartCoroutine(TestKinematicStylePlayer());
        }
        if (Input.GetKeyDown(KeyCode.F7))
        {
            StartCoroutine(TestForcesWhenStartingApart());
        }
        if (Input.GetKeyDown(KeyCode.F8))
        {
            StartCoroutine(TestForcesWhenStartingCloseTogether());
        }
        if (Input.GetKeyDown(KeyCode.F9))
        {
            StartCoroutine(TestIntermittentPhysics());
        }
    }

    /// <summary>
    /// Player is moved kinematically to the left at a constant speed.
    /// There are no values returned stating how the block behaved, collisions / etc.. Assessment requires a video.
    /// </summary>
    private IEnumerator TestKinematicStylePlayer()
    {
        Debug.Log("3");
        yield return new WaitForSecondsRealtime(1);
        Debug.Log("2");
        yield return new WaitForSecondsRealtime(1);
        Debug.Log("1");
        yield return new WaitForSecondsRealtime(1);
        Debug.Log("Running Test 1.");

        Time.timeScale = TimeScaleDuringTests;

        SetupJoint(NewSpringForce);

        float TestEnd = Time.time + TestDurationS;
        
        while (Time.time < TestEnd)
        {
            yield return new WaitForFixedUpdate();

            // Distance per step is speed times the fixed step, so 1.5 with a 0.02 s step moves the
            // player 0.03 units left through MovePosition.
            Vector3 Delta = Vector3.left * PlayerLinearMovementSpeed * Time.fixedDeltaTime;
            Vector3 newPosition = Player.gameObject.transform.position + Delta;
            Player.GetComponent<Rigidbody>().MovePosition(newPosition);
        }

        Debug.Log($"Test 1 complete");

        Time.timeScale = 1;
    }
    
    /// <summary>
    /// Player starts a bit further, we add a constant force in direction left.
    /// </summary>
    private IEnumerator TestForcesWhenStartingApart()
    {
        // Places the bodies 2 units apart on x, at -1 and 1, against 1.2 units in tests 3 and 4.
        Player.GetComponent<Rigidbody>().MovePosition(new Vector3(-1.00f, 1 ,  0));
        Block.GetComponent<Rigidbody>().MovePosition(new Vector3(1.0f,  (0.5f + 0.00001f) ,  0));

        // Automatic stepping is off during the countdown and switched back on together with the
        // test time scale, just before the joint is configured.
        _physicsSimulator.RunAutomatically = false;

        Debug.Log("3");
        yield return new WaitForSecondsRealtime(1);
        Debug.Log("2");
        yield return new WaitForSecondsRealtime(1);
        Debug.Log("1");
        yield return new WaitForSecondsRealtime(1);
        Debug.Log("Running Test 2.");

        Time.timeScale = TimeScaleDuringTests;
        _physicsSimulator.RunAutomatically = true;

        SetupJoint(NewSpringForce);

        float TestEnd = Time.time + Test2DurationS;
        
        while (Time.time < TestEnd)
        {
            yield return new WaitForFixedUpdate();
            // The force is added after each fixed-step wait, so it acts in the following
            // simulation step; ForceMode.Force makes the change depend on mass and step time.
            Player.GetComponent<Rigidbody>().AddForce(Vector3.left * ForceScale2, ForceMode.Force);
        }

        Debug.Log($"Test 2 complete");

        Time.timeScale = 1;
    }
    
    /// <summary>
    /// Player starts closer. Also add a constant force in direction left.
    /// </summary>
    private IEnumerator TestForcesWhenStartingCloseTogether()
    {
        Player.GetComponent<Rigidbody>().MovePosition(new Vector3(-0.6f, 1 ,  0));
        Block.GetComponent<Rigidbody>().MovePosition(new Vector3(0.6f,  (0.5f + 0.00001f) ,  0));

        _physicsSimulator.RunAutomatically = false;

        Debug.Log("3");
        yield return new WaitForSecondsRealtime(1);
        Debug.Log("2");
        yield return new WaitForSecondsRealtime(1);
        Debug.Log("1");
        yield return new WaitForSecondsRealtime(1);
        Debug.Log("Running Test 3.");

        Time.timeScale = TimeScaleDuringTests;
        _physicsSimulator.RunAutomatically = true;

        SetupJoint(NewSpringForce);

        float TestEnd = Time.time + Test3DurationS;
        
        while (Time.time < TestEnd)
        {
            yield return new WaitForFixedUpdate();
            Player.GetComponent<Rigidbody>().AddForce(Vector3.left * ForceScale3, ForceMode.Force);
        }

        Debug.Log($"Test 3 complete");

        Time.timeScale = 1;
    }
    
    /// <summary>
    /// Player starts closer. Also add a constant force in direction left.
    /// The spring force alternates between 0 and twice the configured force every 3 physics steps.
    /// </summary>
    private IEnumerator TestIntermittentPhysics()
    {
        Player.GetComponent<Rigidbody>().MovePosition(new Vector3(-0.6f, 1 ,  0));
        Block.GetComponent<Rigidbody>().MovePosition(new Vector3(0.6f,  (0.5f + 0.00001f) ,  0));

        _physicsSimulator.RunAutomatically = false;

        Debug.Log("3");
        yield return new WaitForSecondsRealtime(1);
        Debug.Log("2");
        yield return new WaitForSecondsRealtime(1);
        Debug.Log("1");
        yield return new WaitForSecondsRealtime(1);
        Debug.Log("Running Test 4.");

        Time.timeScale = TimeScaleDuringTests;
        _physicsSimulator.RunAutomatically = true;
        
        SpringJoint SpringJoint = SetupJoint(NewSpringForce);

        float TestEnd = Time.time + Test4DurationS;
        
        int iterationCounter = 0;

        while (Time.time < TestEnd)
        {
            yield return new WaitForFixedUpdate();

            ++iterationCounter;

            // Counters 1 and 2 give spring 0, 3 to 5 give twice NewSpringForce (12000 with the
            // default 6000), 6 to 8 give 0 again, and so on, so after the first two steps the
            // spring switches every three steps.
            if (iterationCounter % 6 < 3)
            {
                SpringJoint.spring = 0;
            }
            else
            {
                SpringJoint.spring = NewSpringForce * 2;
            }
            
            Player.GetComponent<Rigidbody>().AddForce(Vector3.left * ForceScale4, ForceMode.Force);
        }

        Debug.Log($"Test 4 complete");

        Time.timeScale = 1;
    }
    /// <summary>
    /// Configures the player's existing SpringJoint, which must already be on the player; nothing
    /// is added here. Every caller passes NewSpringForce in.
    /// </summary>
    private SpringJoint SetupJoint(float springForce)
    {
        SpringJoint SpringJoint = Player.GetComponent<SpringJoint>();

        SpringJoint.spring = springForce;
        SpringJoint.enableCollision = true;
        // Max distance and tolerance are fixed here, while spring, damper and min distance come
        // from the argument and inspector fields.
        SpringJoint.maxDistance = 0.9f;
        SpringJoint.damper = SpringDamper;
        SpringJoint.minDistance = SpringMinDistance;
        SpringJoint.tolerance = 0.025f;

        return SpringJoint;
    }
}
