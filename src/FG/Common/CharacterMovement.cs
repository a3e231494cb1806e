/*
 * Moves a character once per frame from a stored move direction, jump and dive requests, and a
 * downward ground ray. The input component on the same object reads Rewired player 0's stick, or
 * the values automation has set. While it accepts input, it passes them to the controller each
 * frame. The automation controller reaches the character only through that input component, so
 * Init must run before its other methods. Its requests take effect on the input component's next
 * accepted update.
 */
using Rewired;
using UnityEngine;

namespace FG.Common.CharacterMovement
{
    /// <summary>
    /// Moves the character by its input while it is controlled locally; it stands where a ray down finds ground and
    /// falls where it finds none.
    /// </summary>
    public class FallGuysCharacterController : MonoBehaviour
    {
        public class Ragdoll
        {
            private readonly FallGuysCharacterController _controller;

            public Ragdoll(FallGuysCharacterController controller)
            {
                _controller = controller;
            }

            public void Reset()
            {
                // Zeroing TimeSinceGrounded lets the character jump again straight away.
                _controller._verticalSpeed = 0;
                _controller._diveTimeLeft = 0;
                _controller.TimeSinceGrounded = 0;
            }
        }

        [SerializeField]
        private float _runSpeed = 5f;

        [SerializeField]
        private float _jumpSpeed = 6f;

        [SerializeField]
        private float _diveSpeed = 9f;

        private Vector3 _moveInput;
        private float _verticalSpeed;
        private float _diveTimeLeft;
        private Vector3 _diveDirection;

        public bool IsControlledLocally { get; set; }
        public float TimeSinceGrounded { get; private set; }
        public Ragdoll RagdollController { get; private set; }

        private void Awake()
        {
            RagdollController = new Ragdoll(this);
        }

        public void SetMoveInput(Vector3 direction)
        {
            _moveInput = direction;
        }

        public void Jump()
        {
            // TimeSinceGrounded is zero only after an Update that found ground, so a jump starts
            // only while standing.
            if (TimeSinceGrounded == 0)
            {
                _verticalSpeed = _jumpSpeed;
            }
        }

        public void Dive()
        {
            if (_diveTimeLeft <= 0)
            {
                _diveTimeLeft = 0.5f;
                // With no move input, the dive goes the way the character faces.
                _diveDirection = _moveInput.sqrMagnitude > 0 ? _moveInput.normalized : transform.forward;
            }
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            Vector3 position = transform.position;
            if (IsControlledLocally)
            {
                position += _moveInput * _runSpeed * dt;
            }
            // Dive movement applies even when the character is not controlled locally, and it
            // stops once its 0.5 s have run out.
            if (_diveTimeLeft > 0)
            {
                position += _diveDirection * _diveSpeed * dt;
                _diveTimeLeft -= dt;
            }

            // The ray starts 0.5 above the new position and reaches 0.5 below it plus this frame's
            // fall. Ground up to 0.5 above the feet is stepped onto, and a fast fall cannot pass
            // through: at a vertical speed of -12 and a 1/60 s frame, the length is 0.5 + 0.2 =
            // 0.7.
            bool grounded = Physics.Raycast(position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 0.5f + Mathf.Max(0, -_verticalSpeed * dt));
            // Landing requires not moving up, so on the frame after a jump the character rises
            // even though the ray still hits.
            if (grounded && _verticalSpeed <= 0)
            {
                position.y = hit.point.y;
                _verticalSpeed = 0;
                TimeSinceGrounded = 0;
            }
            else
            {
                _verticalSpeed += Physics.gravity.y * dt;
                position.y += _verticalSpeed * dt;
                TimeSinceGrounded += dt;
            }
            transform.position = position;
        }
    }

    /// <summary>
    /// While enabled and accepting input, hands the controller the input of Rewired player 0, or the automation's
    /// input once automation has driven it.
    /// </summary>
    public class FallGuysCharacterControllerInput : MonoBehaviour
    {
        private const int MoveHorizontalAction = 0;
        private const int MoveVerticalAction = 1;

        private FallGuysCharacterController _controller;
        private Vector3? _automatedDirection;
        private bool _automatedJump;
        private bool _automatedDive;

        public bool AcceptInput { get; set; }

        private void Awake()
        {
            _controller = GetComponent<FallGuysCharacterController>();
        }

        public void SetAutomatedInput(Vector3 direction)
        {
            _automatedDirection = direction;
        }

        public void AutomatedJump()
        {
            _automatedJump = true;
        }

        public void AutomatedDive()
        {
            _automatedDive = true;
        }

        private void Update()
        {
            if (!AcceptInput)
            {
                return;
            }
            Vector2 stick = ReInput.players.GetPlayer(0).GetAxis2D(MoveHorizontalAction, MoveVerticalAction);
            // Stick y becomes z, so pushing forward moves along world z.
            _controller.SetMoveInput(_automatedDirection ?? new Vector3(stick.x, 0, stick.y));
            if (_automatedJump)
            {
                _controller.Jump();
            }
            if (_automatedDive)
            {
                _controller.Dive();
            }
            // Requests are cleared after each accepted update, so each one fires once; while input
            // is not accepted, they wait.
            _automatedJump = false;
            _automatedDive = false;
        }
    }
}

namespace Mediatonic.Automation.FG.Utility
{
    using global::FG.Common.CharacterMovement;

    /// <summary>
    /// Drives the character it sits on through that character's input component, as a player's device would.
    /// </summary>
    public class AutomationCharacterController : MonoBehaviour
    {
        private FallGuysCharacterControllerInput _input;

        public void Init(int playerIndex)
        {
            _input = GetComponent<FallGuysCharacterControllerInput>();
        }

        public void SetInputDirection(Vector3 direction)
        {
            _input.SetAutomatedInput(direction);
        }

        public void Jump()
        {
            _input.AutomatedJump();
        }

        public void Dive()
        {
            _input.AutomatedDive();
        }
    }

    /// <summary>
    /// The stress-test driver's type; nothing in this slice creates one.
    /// </summary>
    public class StressTestCharacterController : MonoBehaviour
    {
    }
}
