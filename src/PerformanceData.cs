using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Asset that tracks frame-rate and draw statistics for the current level, plus a list of results
/// per session.
/// </summary>
[CreateAssetMenu(menuName = "QuickPlay Profiling/Performance Data")]
public class PerformanceData : ScriptableObject
{
    public Stats _stats; //Stats from the current level

    private float _delayTimer; //Internal timer for retrieving stats

    //The list of data for the whole session
    public List<SessionData> _infoDump = new List<SessionData>();
    //How long between updating the fps and overall stats
    public float _delayTime = 0.5f;

    #region PROPERTIES
    /// <summary>
    /// This struct has no [Serializable], so Unity does not save _stats with the asset; it exists
    /// only in memory.
    /// </summary>
    public struct Stats
    {
        public float _currentFPS;
        public float _avgFPS;
        public float _highestFPS;
        public float _lowestFPS;
        public int _totalFrames;

        public int _avgBatches;
        public int _totalBatches;

        public int _avgDrawCalls;
        public int _totalDrawCalls;
    }

    //Contains all the data for a session
    [Serializable]
    public class SessionData
    {
        public int _numPlayers;
        public bool _randCostumesOn;
        public SessionData(int players, bool costumes)
        {
            _numPlayers = players;
            _randCostumesOn = costumes;
        }

        public List<DataPerLevel> data = new List<DataPerLevel>();
    }
    //Contains all the data for a specific level
    [Serializable]
    public class DataPerLevel
    {
        [SerializeField] private string _levelName;
        public string GetLevelName()
        {
            return _levelName;
        }

        public List<DataInstance> data = new List<DataInstance>();

        public DataPerLevel(string name)
        {
            _levelName = name;
        }
    }
    //Contains specific instantaneous data for a custom interval of time
    [Serializable]
    public struct DataInstance
    {
        [SerializeField] private float _avgFPS;
        [SerializeField] public float _lowestFPS;
        [SerializeField] public float _highestFPS;
        [SerializeField] private int _batches;
        [SerializeField] public int _drawCalls;

        public DataInstance(float avg, float lowest, float highest, int batches, int draws)
        {
            _avgFPS = avg;
            _lowestFPS = lowest;
            _highestFPS = highest;
            _batches = batches;
            _drawCalls = draws;
        }
        /// <summary>
        /// Batches and draw calls are taken from the averages, not the totals.
        /// </summary>
        public DataInstance(Stats stats)
        {
            _avgFPS = stats._avgFPS;
            _lowestFPS = stats._lowestFPS;
            _highestFPS = stats._highestFPS;
            _batches = stats._avgBatches;
            _drawCalls = stats._avgDrawCalls;
        }
    }
    #endregion

    #region STATS-RELATED
    //Calculates the average fps over the current session
    private void CalculateAverageFPS()
    {
        _stats._totalFrames++;
        // This is an incremental mean: avg += (x - avg) / n. For example, avg 60, n = 2 and x = 30
        // give 45. After a reset n becomes 1, so the first sample replaces the seeded value.
        _stats._avgFPS = _stats._avgFPS + ((_stats._currentFPS - _stats._avgFPS) / _stats._totalFrames);
    }

    //Initial values when set to play; used right after the scene loads so the stats aren't inheriting the old stats
    public void ResetPerformanceVars()
    {
        // The timer starts at the delay, so the first UpdatePerformanceVars call takes a sample
        // straight away.
        _delayTimer = _delayTime;

        _stats._totalFrames = 0;

        _stats._currentFPS = 1.0f / Time.unscaledDeltaTime;
        _stats._avgFPS = _stats._currentFPS;
        _stats._highestFPS = 0;
        // The extremes start at 0 and float.MaxValue so that real samples can replace them.
        _stats._lowestFPS = float.MaxValue;

        _stats._totalBatches = 0;
        _stats._totalDrawCalls = 0;
        _stats._avgBatches = 0;
        _stats._avgDrawCalls = 0;
    }

    //Update each frame, determines if its time to update fps stats
    public void UpdatePerformanceVars()
    {
        _delayTimer += Time.unscaledDeltaTime;
        if (_delayTimer > _delayTime)
        {
            // Only the frame that ends each interval is sampled, not an average across the
            // interval. With 0.5 s this gives about two samples per second.
            _stats._currentFPS = 1.0f / Time.unscaledDeltaTime;

            CalculateAverageFPS();

            if (_stats._highestFPS < _stats._currentFPS)
                _stats._highestFPS = _stats._currentFPS;
            if (_stats._lowestFPS > _stats._currentFPS)
                _stats._lowestFPS = _stats._currentFPS;

            // Any overshoot past _delayTime is discarded, so each interval lasts slightly longer
            // than the delay.
            _delayTimer = 0;
        }
    }

    //Adds the data of a session to the session list
    public void SavePerformanceData(SessionData data)
    {
        _infoDump.Add(data);
    }
    #endregion
}
