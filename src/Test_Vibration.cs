using UnityEngine;

/// <summary>
/// Drives motor 0 of player 0 at the inspector intensity every frame, for as long as this component
/// is enabled, and stops it when disabled.
/// </summary>
public class Test_Vibration : MonoBehaviour
{
    [Range(0, 1)]
    public float intensity = 1;
    
    private Rewired.Player _playerInput = null;

    private void Awake()
    {
        // Done in Awake so Start and Update can use the player; this assumes Rewired has finished
        // starting up.
        _playerInput = Rewired.ReInput.players.GetPlayer(0);
    }

    private void Start()
    {
        Debug.Log($"Num controllers: {_playerInput.controllers.Joysticks.Count}");

        foreach (var joystick in _playerInput.controllers.Joysticks)
        {
            Debug.Log($"Controller {joystick} supports vibration: {joystick.supportsVibration}");
        }
    }

    void Update()
    {
        // Set again every frame, so changes to intensity in the inspector take effect straight
        // away.
        _playerInput.SetVibration(0, intensity);
    }

    private void OnDisable()
    {
        _playerInput.SetVibration(0, 0);
    }
}
