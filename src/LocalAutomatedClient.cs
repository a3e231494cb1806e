/*
 * Drives a character autonomously. Awake picks a behaviour, adds and initialises an
 * AutomationCharacterController, hands the client to the behaviour and starts AutomatedClientLoop.
 * Each pass of the loop yields the behaviour's MatchBehaviour, which Unity runs as a nested
 * coroutine. Since MatchBehaviour yields null once, each pass lasts about one frame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using FGClient;
using Mediatonic.Automation.FG.Utility;

public interface ILocalAutomatedClientBehaviour
{
	void Init(LocalAutomatedClient client);
	IEnumerator MatchBehaviour();
	IEnumerator SpectatorBehaviour();
}

public class LocalAutomatedClientRandomBehaviour : ILocalAutomatedClientBehaviour
{
	LocalAutomatedClient _client;
	Vector3 _targetDirection;

	private enum RandomActions
	{
		JUMP,
		DIVE,
		NONE
	}

	/// <summary>
	/// Both cooldowns count down by Time.deltaTime. The direction one starts full, so for roughly
	/// the first four seconds the zero vector is sent as the input direction.
	/// </summary>
	float _randomActionCooldown = _randomActionSeconds;
	float _randomDirectionCooldown = _randomDirectionSeconds;

	private const int _randomActionSeconds = 2;
	private const int _randomDirectionSeconds = 4;
	private bool _isGrabbing = false;

	public void Init(LocalAutomatedClient client)
	{
		_client = client;
	}

	public IEnumerator MatchBehaviour()
	{
		if(_randomDirectionCooldown < 0)
		{
			_targetDirection = AssignRandomDirection();
			_randomDirectionCooldown = _randomDirectionSeconds;
		}
		else
		{
			_randomDirectionCooldown -= Time.deltaTime;
		}		
		_client.CharacterController.SetInputDirection(_targetDirection);

		DoRandomAction();
		yield return null;
	}

	private Vector3 AssignRandomDirection()
	{
		// X and Z are each in [-1, 1] and are not normalised, so input strength varies, for
		// example (0.2, 0, -0.9).
		return new Vector3(Random.Range(-1.0f, 1.0f), 0, Random.Range(-1.0f, 1.0f));
	}

	private void DoRandomAction()
	{
		_randomActionCooldown -= Time.deltaTime;
		if (_randomActionCooldown < 0)
		{
			// Integer Random.Range excludes its upper bound, so with three names this picks 0 to
			// 2, giving JUMP, DIVE or NONE with equal chance once the two-second cooldown runs
			// out.
			RandomActions action = (RandomActions)(Random.Range(0, System.Enum.GetNames(typeof(RandomActions)).Length));
			switch (action)
			{
				case RandomActions.JUMP:
					{
						_client.CharacterController.Jump();
						break;
					}
				case RandomActions.DIVE:
					{
						_client.CharacterController.Dive();
						break;
					}
				case RandomActions.NONE:
					{

						break;
					}
			}
			_randomActionCooldown = _randomActionSeconds;
		}
	}

    public IEnumerator SpectatorBehaviour()
    {
		yield return null;
    }
}


/// <summary>
/// Drives the local player with an optional 'bot behaviour' to play a match autonomously.
/// </summary>
public class LocalAutomatedClient : MonoBehaviour
{

    public enum BehaviourSetting
    {
        None,
        Random,
        Grab,
        GrabIdle,
        Jump,
        Dive,
        Emote,
        Qualify,
        Eliminate,
        Soak,
        Bundle,
        ViewStore
    }

    public BehaviourSetting SelectedBehaviour;

    public AutomationCharacterController CharacterController;
    public StressTestCharacterController StresstestCharacterController;

    private ILocalAutomatedClientBehaviour _behaviour;
    private bool _isAlive = true;


    private void Awake()
    {
		SelectedBehaviour = BehaviourSetting.Random;
		_behaviour = LoadBehaviour(SelectedBehaviour);
        CharacterController = this.gameObject.AddComponent<AutomationCharacterController>();
        CharacterController.Init(0);
        _behaviour.Init(this);
        StartCoroutine(AutomatedClientLoop());
    }

    public void Begin()
    {
        _isAlive = true;
        // Stop only clears the flag, so the running loop ends at its next check; Begin then starts
        // a fresh loop.
        StartCoroutine(AutomatedClientLoop());
    }

    public void Stop()
    {
        _isAlive = false;
    }

    /// <summary>
    /// Any setting other than Random returns null; Awake forces Random before calling Init on the
    /// result.
    /// </summary>
    ILocalAutomatedClientBehaviour LoadBehaviour(BehaviourSetting setting)
    {
        ILocalAutomatedClientBehaviour behaviour = null;
        if (setting == BehaviourSetting.Random)
        {
            behaviour = new LocalAutomatedClientRandomBehaviour();
        }
        return behaviour;
    }

	public IEnumerator AutomatedClientLoop()
	{
        while (_isAlive)
        {
			yield return _behaviour.MatchBehaviour();
        }
	}
}
