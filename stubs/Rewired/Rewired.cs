// Stand-in for the Rewired input plugin and its devices: players, the joysticks the host connects to them,
// 2D axes from values the host sets, and vibration motors.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace Rewired
{
    public static class ReInput
    {
        public static readonly PlayerHelper players = new PlayerHelper();

        public static Joystick ConnectJoystick(int playerId, string name, bool supportsVibration)
        {
            var joystick = new Joystick(name, supportsVibration);
            players.GetPlayer(playerId).controllers.Add(joystick);
            return joystick;
        }

        public static void Reset() => players.Clear();

        public sealed class PlayerHelper
        {
            private readonly Dictionary<int, Player> _players = new Dictionary<int, Player>();

            internal PlayerHelper()
            {
            }

            public Player GetPlayer(int playerId)
            {
                if (!_players.TryGetValue(playerId, out Player player))
                {
                    player = new Player();
                    _players.Add(playerId, player);
                }
                return player;
            }

            internal void Clear() => _players.Clear();
        }
    }

    public sealed class Player
    {
        private readonly Dictionary<int, float> _axes = new Dictionary<int, float>();

        internal Player()
        {
        }

        public ControllerHelper controllers { get; } = new ControllerHelper();

        public void SetAxis(int actionId, float value) => _axes[actionId] = value;

        /// <summary>
        /// Only values stored through SetAxis are read here, and an action that was never set reads
        /// 0. Rewired instead reads the action from the controller input mapped to the player.
        /// </summary>
        public Vector2 GetAxis2D(int xActionId, int yActionId) => new Vector2(GetAxis(xActionId), GetAxis(yActionId));

        public void SetVibration(int motorIndex, float motorLevel)
        {
            foreach (Joystick joystick in controllers.Joysticks)
            {
                if (joystick.supportsVibration)
                {
                    joystick.SetVibration(motorIndex, motorLevel);
                }
            }
        }

        private float GetAxis(int actionId) => _axes.TryGetValue(actionId, out float value) ? value : 0f;

        public sealed class ControllerHelper
        {
            private readonly List<Joystick> _joysticks = new List<Joystick>();

            internal ControllerHelper()
            {
                Joysticks = new ReadOnlyCollection<Joystick>(_joysticks);
            }

            public IList<Joystick> Joysticks { get; }

            internal void Add(Joystick joystick) => _joysticks.Add(joystick);
        }
    }

    public sealed class Joystick
    {
        private readonly string _name;
        private readonly Dictionary<int, float> _motors = new Dictionary<int, float>();

        internal Joystick(string name, bool supportsVibration)
        {
            _name = name;
            this.supportsVibration = supportsVibration;
        }

        public bool supportsVibration { get; }

        public float GetVibration(int motorIndex) => _motors.TryGetValue(motorIndex, out float level) ? level : 0f;

        internal void SetVibration(int motorIndex, float level)
        {
            if (motorIndex < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(motorIndex));
            }
            level = Math.Clamp(level, 0f, 1f);
            if (GetVibration(motorIndex) != level)
            {
                _motors[motorIndex] = level;
                Debug.Log($"[Rewired] {_name} motor {motorIndex} vibration {level}");
            }
        }

        public override string ToString() => _name;
    }
}
