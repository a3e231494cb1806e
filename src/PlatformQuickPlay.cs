/*
 * Runs a standalone quick-play test harness: menu callbacks pick a level, player count and
 * costume, `StartLevel` loads the level scene, and the `sceneLoaded` handler spawns characters and
 * sets up either the scene's `CameraDirector` or a fly camera. The component and its stats UI
 * survive scene loads through `DontDestroyOnLoad`, so its fields carry menu choices and test
 * progress from scene to scene. The scene-load and director-awake handlers are registered by
 * `OnPressedGo` or `OnPressedAutoLoadLevels` before the first `StartLevel`, and spawning depends
 * on them. In auto-test mode, set by the `-autotesting` argument or a button, `Update` walks
 * `Levels` in order. For each level it moves the fly camera through the saved camera transforms
 * and records performance samples into session data and CSV rows, then saves the session after the
 * last level. Costume changes go through `ApplyCostumes`, which builds a `CustomisationSelections`
 * from the shared config lists by index.
 */
using Catapult.Modules.Store.Protocol;
using Events;
using FG.Common;
using FG.Common.CharacterMovement;
using Rewired;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using static CameraTransforms;

public class PlatformQuickPlay : MonoBehaviour
{
    /// <summary>
    /// Serializable so `Levels` can be edited in the inspector; `_name` is shown in the UI and
    /// logs, and `_sceneName` is passed to `SceneManager.LoadScene` and used as the key into the
    /// camera test data.
    /// </summary>
    [System.Serializable]
    public struct LevelData
    {
        public string _name;

        public string _sceneName;
    }

    /// <summary>
    /// Built once per spawned character in `SpawnPlayers`, where `InitialPosition` is the spawn
    /// point used again by `Respawn`.
    /// </summary>
    public struct PlayerData
    {
        public FallGuysCharacterController CharacterController;

        public GameObject FallGuy;

        public Vector3 InitialPosition;

        /// <summary>
        /// Calling this on a copy taken from the list indexer still works, because it changes only
        /// the objects the fields refer to and none of the struct's own fields.
        /// </summary>
        public void Respawn()
        {
            FallGuy.transform.position = InitialPosition;
            CharacterController.RagdollController.Reset();
        }
    }

    /// <summary>
    /// Wraps the FPS and level/camera texts; `StartLevel` sets the totals, and `UpdateUI` then
    /// formats, for example, level 3 of 10 and camera 2 of 4 as "Level 3/10" and "Cam 2/4" on two
    /// lines.
    /// </summary>
    public class StatsUI
    {
        private GameObject _UIObj;

        private TextMeshProUGUI _FPSTextObj;

        private TextMeshProUGUI _LevelTextObj;

        public int _totalLevels { get; private set; }

        public int _totalCams { get; private set; }

        public void SetLevelTextActive(bool active)
        {
            _LevelTextObj.gameObject.SetActive(active);
        }

        public void UpdateFPSText(int fps)
        {
            if (_FPSTextObj != null)
            {
                _FPSTextObj.text = "FPS: " + fps;
            }
        }

        /// <summary>
        /// `levels` is the 1-based number of levels loaded so far and `cams` the 1-based camera
        /// position, as the auto test in `Update` passes them.
        /// </summary>
        public void UpdateUI(int fps, int levels, int cams)
        {
            if (_FPSTextObj != null)
            {
                _FPSTextObj.text = "FPS: " + fps;
            }
            if (_LevelTextObj != null)
            {
                _LevelTextObj.text = "Level " + levels + "/" + _totalLevels + "\nCam " + cams + "/" + _totalCams;
            }
        }

        public void SetTotalLevelsAndCams(int levels, int cams)
        {
            _totalLevels = levels;
            _totalCams = cams;
        }

        /// <summary>
        /// `levelText` is dereferenced unconditionally, so it must not be null. The level text
        /// starts hidden and is shown only when auto-loading starts, through
        /// `SetLevelTextActive(true)`.
        /// </summary>
        public StatsUI(TextMeshProUGUI fpsText, TextMeshProUGUI levelText)
        {
            _FPSTextObj= fpsText;
            _LevelTextObj = levelText;
            _LevelTextObj.gameObject.SetActive(false);
        }
    }

    [SerializeField]
    private CommonConfig _commonConfig;

    [SerializeField]
    private Transform _fallGuyPrefab;

    [SerializeField]
    private GameObject _menuFallGuy;

    [SerializeField]
    private GameObject _menuPlinth;

    /// <summary>
    /// The array order defines both the menu cycling order and the auto-test order; `_sceneIndex`
    /// and `_autoLoadLevelIndex` index into it.
    /// </summary>
    public LevelData[] Levels;

    [SerializeField]
    private TMP_Text _levelNameText;

    [SerializeField]
    private TMP_Text _numPlayersText;

    [SerializeField]
    private TMP_Text _costumeText;

    /*Pause Menu Texts*/
    [SerializeField]
    private TMP_Text _pauseLevelNameText;

    [SerializeField]
    private TMP_Text _pauseNumPlayersText;

    [SerializeField]
    private TMP_Text _pauseCostumeText;

    [SerializeField]
    private TextMeshProUGUI _fpsTextGO;

    [SerializeField]
    private TextMeshProUGUI _levelTextGO;

    [SerializeField]
    private GameObject _statsUIGO;

    private StatsUI _statsUI;

    [SerializeField]
    private UnityEngine.UI.Text _automateFallGuysText;

    [SerializeField]
    private UnityEngine.UI.Text _randCostumesText;

    [SerializeField]
    private UnityEngine.UI.Text _freeCamText;

    /// <summary>
    /// Upper bound for the player-count wrap in `OnIncrementNumPlayers`; `SpawnPlayers` further
    /// clamps the count to the number of spawn points found.
    /// </summary>
    [SerializeField]
    private int _maxPlayers = 60;

    [SerializeField]
    private Vector3 _flyCamStartOffset;

    [SerializeField]
    private float _freeCamSpeed = 10f;

    [SerializeField]
    private float _freeCamSense = 1f;

    [SerializeField]
    private Camera _flyCam;

    [SerializeField]
    private float _characterRotateSpeed;

    /// <summary>
    /// Seconds each camera position is held during the auto test; `OnPressedAutoLoadLevels`
    /// replaces it with the input's minutes times 60 when that input is positive.
    /// </summary>
    [SerializeField]
    private float _autoTestCamTime = 5f;

    /// <summary>
    /// Seconds between costume advances in the auto costume test, parsed from an input given in
    /// minutes.
    /// </summary>
    [SerializeField]
    private float _autoLoadCostumeTime;

    [SerializeField]
    private GameObject levelTimeInput;

    [SerializeField]
    private GameObject costumeTimeInput;

    /// <summary>
    /// When set, `ApplyCostumes` restores the animator's full transform hierarchy while the costume
    /// is changed and optimizes it again afterwards.
    /// </summary>
    [SerializeField]
    private bool _optimiseCharacterHierarchy;

    /// <summary>
    /// Next saved camera transform to visit in the level under auto test; it is reset to 0 when the
    /// next level loads.
    /// </summary>
    private int _currentCamIndex = 0;
    private int _numPlayers = 1;

    /// <summary>
    /// Counts only after the grace period has elapsed, so the first seconds after a load do not
    /// shorten the first camera's hold time.
    /// </summary>
    private float _deltaAutoCamTime = 0f;
    private float _deltaAutoLoadLevelTime = 0f;

    // For testing all levels
    private int _autoLoadLevelIndex = 0;

    // Loading Costumes per character
    private float _deltaAutoLoadCostumeTime = 0f;

    /// <summary>
    /// Yaw and pitch of the fly camera in degrees, accumulated from stick and mouse input; the
    /// pitch is clamped to ±90.
    /// </summary>
    private float _camRotationX = 0f;
    private float _camRotationY = 0f;

    // Saved data for persistence
    private int _sceneIndex = 0;
    private int _costumeIndex;
    private bool _randCostumes;
    private bool _freeCam;
    /// <summary>
    /// Set by `OnSceneLoaded`; it selects which text set `UpdateUI` writes, and whether `Update`
    /// runs free camera, respawn and costume cycling or rotates the menu plinth.
    /// </summary>
    private bool _isInGame;
    private bool _isAutoTesting;
    private bool _automateFallGuys;
    private bool _isAutoCostumeTesting;
    /// <summary>
    /// True while the pause UI is open; free-camera input is ignored then.
    /// </summary>
    private bool _isQPUIActive = false;

    private const string _menuPath = "Studio Tools/Quick Test Play";
    private const string _sceneIndexKey = "QuickPlay_SceneIndex";
    private const string _costumeKey = "QuickPlay_Costume";
    private const string _numPlayersKey = "QuickPlay_NumPlayers";
    private const string _randCostumesKey = "QuickPlay_RandCostumes";
    private const string _freeCamKey = "QuickPlay_FreeCam";

    /// <summary>
    /// Compared with `Scene.path` in `OnSceneLoaded`; loading this scene puts the harness back into
    /// menu state instead of spawning players.
    /// </summary>
    private const string _initStartScene = "Assets/_Scenes/QuickTestPlay.unity";

    /// <summary>
    /// Set from the `OnAwake&lt;CameraDirector&gt;` broadcast in the loaded level; `SpawnPlayers`
    /// configures it only when it is non-null.
    /// </summary>
    private CameraDirector _lastSeenCameraDirector;

    private SwitchInputFallback _SwitchInput;

    /// <summary>
    /// Rebuilt by every `SpawnPlayers`; `Update` walks it for respawn and costume cycling while in
    /// game.
    /// </summary>
    private List<PlayerData> _players;

    /// <summary>
    /// Seconds a character may go without being grounded before `Update` respawns it; `StartLevel`
    /// sets it per level.
    /// </summary>
    private float _fallTimeTrigger;

    private float _deathFloorHeight;

    private GameObject Water;

    [SerializeField]
    private CameraTransforms _cams = null;

    private int[][] savedPositionsThisSession;

    /// <summary>
    /// Camera transforms for the level under auto test; null until the first auto-test
    /// `StartLevel`, and the whole camera/level stepping in `Update` waits while it is null.
    /// </summary>
    private CameraTransforms.LevelTransformsData _currentLevelCams = null;

    /// <summary>
    /// `_graceTime` seconds after each `StartLevel` during which neither the camera timer nor CSV
    /// rows advance.
    /// </summary>
    private float _deltaGraceTime = 0.0f;
    private float _graceTime = 5f;

    // Performance data
    [SerializeField]
    private PerformanceData _perfDataObj;

    /// <summary>
    /// Created in `OnPressedAutoLoadLevels`; it gets one `DataPerLevel` per loaded level in load
    /// order, so entry `_autoLoadLevelIndex - 1` is the current level.
    /// </summary>
    private PerformanceData.SessionData _currPerfData = null;

    [SerializeField]
    private GameObject _QuickPlayUI;

    [SerializeField]
    private CSVManager _csvManager;

    private void Awake()
    {
        DontDestroyOnLoad(gameObject);
        // The stats UI root is a separate object, so it is kept alive as well, or its texts would
        // be destroyed on the first level load.
        DontDestroyOnLoad(_statsUIGO.gameObject);
        _statsUI = new StatsUI(_fpsTextGO, _levelTextGO);

        _SwitchInput = GetComponent<SwitchInputFallback>();

        // Setting up CSV
        string[] columns = { "Scene Name", "Current FPS", "Num of players", "Costume Index", "Cam Index" };
        // The `CSVManager` created here replaces whatever was assigned to the field in the
        // inspector.
        _csvManager = new CSVManager("Performance Data", columns);

        // With this flag `Start` calls `OnPressedAutoLoadLevels` directly, so a build can run the
        // full level sweep without menu input.
        _isAutoTesting = System.Array.Exists(System.Environment.GetCommandLineArgs(), arg => arg == "-autotesting");
    }

    /// <summary>
    /// Wraps backwards: from index 0 it goes to `Levels.Length - 1`.
    /// </summary>
    public void OnPrevLevel()
    {
        _sceneIndex--;

        if(_sceneIndex < 0)
        {
            _sceneIndex = Levels.Length - 1;
        }
       
        UpdateUI();
    }

    public void OnNextLevel()
    {
        _sceneIndex++;

        if (_sceneIndex >= Levels.Length)
        {
            _sceneIndex = 0;
        }
       
        UpdateUI();
    }

    public void ToggleSpectatorCam()
    {
        _freeCam = !_freeCam;
        UpdateUI();
    }

    public void ToggleAutomateFallGuys()
    {
        _automateFallGuys = !_automateFallGuys;
        UpdateUI();
    }

    public void ToggleRandomCostumes()
    {
        _randCostumes = !_randCostumes;
        UpdateUI();
    }

    /// <summary>
    /// Wraps to the opposite bound rather than by modulo; with 60 as the maximum, 60 + 1 gives 1
    /// and 1 - 1 gives 60, and 58 + 5 = 63 also gives 1.
    /// </summary>
    public void OnIncrementNumPlayers(int increment)
    {
        _numPlayers += increment;

        if (_numPlayers < 1)
        {
            _numPlayers = _maxPlayers;
        }
        else if (_numPlayers > _maxPlayers)
        {
            _numPlayers = 1;
        }
       

        UpdateUI();
    }

    /// <summary>
    /// The wrap uses the bottom-costume count, but `ApplyCostumes` indexes `topCostumes` with the
    /// same index, so that list needs at least as many entries.
    /// </summary>
    public void OnIncrementCostume(int increment)
    {
        int numCostumes = _commonConfig.bottomCostumes.Count;

        _costumeIndex += increment;

        if (_costumeIndex < 0)
        {
            _costumeIndex = numCostumes - 1;
        }
        else if (_costumeIndex >= numCostumes)
        {
            _costumeIndex = 0;
        }

        // In game, the spawned characters keep their costumes until the next spawn; only the menu
        // character is updated at once.
        if (!_isInGame)
        {
            ApplyCostumes(_menuFallGuy, _costumeIndex);
        }
           
        UpdateUI();
    }

    public void OnPressedGo()
    {
        // The input is in minutes; a failed parse sets the time to 0, and 0 minutes does not
        // switch costume cycling on here.
        string t = costumeTimeInput.GetComponent<TMPro.TMP_InputField>().text;
        t.Trim();
        float.TryParse(t, out _autoLoadCostumeTime);

        // Minutes to seconds
        _autoLoadCostumeTime *= 60;

        if (_autoLoadCostumeTime > 0)
        {
            Debug.Log("Completed. " + _autoLoadCostumeTime);
            _isAutoCostumeTesting = true;
        }

        // Both handlers must be registered before `StartLevel`, so the new scene's director
        // awakening and its load are caught; `OnSceneLoaded` is what spawns the players.
        Broadcaster.Instance.Register<OnAwake<CameraDirector>>(OnAwakeCameraDirector);
        SceneManager.sceneLoaded += OnSceneLoaded;
        StartLevel(_sceneIndex, _numPlayers);
    }

    /// <summary>
    /// Reloads the current selection and relies on the handlers registered by an earlier
    /// `OnPressedGo` or auto-load start. It then closes the pause UI and locks the cursor for play.
    /// </summary>
    public void OnPressedPauseGo()
    {
        StartLevel(_sceneIndex, _numPlayers);
        _isQPUIActive = false;
        _QuickPlayUI.SetActive(_isQPUIActive);
        Cursor.visible = _isQPUIActive;
        Cursor.lockState = CursorLockMode.Locked;
    }


    public void OnPressedAutoLoadLevels()
    {
        string str = levelTimeInput.GetComponent<TMPro.TMP_InputField>().text;
        str.Trim();
        // For example "2.5" gives 150 seconds per camera; an empty or zero input keeps the
        // existing `_autoTestCamTime`.
        float.TryParse(str, out float levelTime);
        if (levelTime > 0)
        {
            _autoTestCamTime = levelTime * 60;  // Minutes to seconds
        }

        string t = costumeTimeInput.GetComponent<TMPro.TMP_InputField>().text;
        t.Trim();
        float.TryParse(t, out _autoLoadCostumeTime);

        // Minutes to seconds
        _autoLoadCostumeTime *= 60;

        if(_autoLoadCostumeTime > 0)
        {
            _isAutoCostumeTesting = true;
        }

        // The stats level text stays hidden outside auto testing; this is where it is first shown.
        _statsUI.SetLevelTextActive(true);
        _isAutoTesting = true;
        // In auto testing `SpawnPlayers` turns the fly camera on anyway, and `Update` positions it
        // from the saved transforms.
        _freeCam = false;
        Debug.Log("Loading level: " + Levels[_autoLoadLevelIndex]._name);

        Broadcaster.Instance.Register<OnAwake<CameraDirector>>(OnAwakeCameraDirector);
        SceneManager.sceneLoaded += OnSceneLoaded;
        // `_isAutoTesting` is already true here, so `StartLevel` takes the branch that selects
        // saved camera transforms for the scene.
        StartLevel(_autoLoadLevelIndex, _numPlayers);

        _currPerfData = new PerformanceData.SessionData(_numPlayers, _randCostumes);

        if (_cams.IsSceneInTestData(Levels[_autoLoadLevelIndex]._sceneName) == false)
        {
            _cams.AddOpenSceneToTestData(Levels[_autoLoadLevelIndex]._sceneName);
        }
        // This first entry lands at index 0, matching `_autoLoadLevelIndex - 1` after the
        // increment below.
        _currPerfData.data.Add(
            new PerformanceData.DataPerLevel(Levels[_autoLoadLevelIndex]._sceneName));

        // From here on `_autoLoadLevelIndex` names the next level to load, and the loaded level is
        // at `_autoLoadLevelIndex - 1`.
        _autoLoadLevelIndex++;
    }

    void Start()
    {
        // Dresses the menu character in the current costume index before the menu texts are filled
        // in.
        ApplyCostumes(_menuFallGuy, _costumeIndex); 
        UpdateUI();

        if(_isAutoTesting)
        {
            OnPressedAutoLoadLevels();
        }
    }


    void Update()
    {
        // FPS is the truncated inverse of unscaled frame time, so 0.016 s gives 62 and time
        // scaling does not distort it.
        _statsUI.UpdateFPSText((int)(1f / Time.unscaledDeltaTime));

        if (_isInGame)
        {
            // L stores the active camera's pose for the current scene, which later auto tests
            // visit.
            if (UnityEngine.Input.GetKeyDown(KeyCode.L))
            {
                OnSaveCamData();
            }

            if(UnityEngine.Input.GetKeyDown(KeyCode.Escape))
            {
                TogglePauseMenuAndCursor();
            }

            if (_freeCam && !_isQPUIActive)
            {
                float speed = _freeCamSpeed * Time.deltaTime;
                // Look sensitivity is scaled by frame time, like movement, so turning speed per
                // second does not depend on frame rate.
                float sense = _freeCamSense * Time.deltaTime;

                Transform camTrans = _flyCam.transform;

                Vector2 rightStickInput = ReInput.players.GetPlayer(0).GetAxis2D(5, 6);
                _camRotationX += rightStickInput.x * sense;
                _camRotationY += rightStickInput.y * sense;
                _camRotationX += UnityEngine.Input.GetAxis("Mouse X") * sense;
                _camRotationY += UnityEngine.Input.GetAxis("Mouse Y") * sense;
                // Keeps pitch within straight up and straight down so the view cannot flip over.
                _camRotationY = Mathf.Clamp(_camRotationY, -90, 90);

                // Yaw is applied about world up, then pitch about the left axis, so positive
                // vertical input tilts the view upwards.
                camTrans.localRotation = Quaternion.AngleAxis(_camRotationX, Vector3.up);
                camTrans.localRotation *= Quaternion.AngleAxis(_camRotationY, Vector3.left);

                float forwardsInput = 0f;
                float rightInput = 0f;

                if(UnityEngine.Input.GetKey(KeyCode.UpArrow))
                {
                    forwardsInput = speed;
                }

                // A later key check overwrites an earlier one, so holding Up and Down together
                // moves backwards, and Left and Right together moves right.
                if (UnityEngine.Input.GetKey(KeyCode.DownArrow))
                {
                    forwardsInput = -speed;
                }

                if (UnityEngine.Input.GetKey(KeyCode.LeftArrow))
                {
                    rightInput = -speed;
                }

                if (UnityEngine.Input.GetKey(KeyCode.RightArrow))
                {
                    rightInput = speed;
                }

                // Movement follows the camera's facing, including pitch, so forward travel also
                // climbs or descends.
                camTrans.position += camTrans.forward * forwardsInput;
                camTrans.position += camTrans.right * rightInput;
            }

            // Respawn fall guys if they fall off the map, stay on the ground too long etc.
            for (int i = 0; i < _players.Count; i++)
            {
                // A character is respawned when it has gone too long without being grounded or has
                // dropped below the death floor height.
                if ((_players[i].CharacterController.TimeSinceGrounded > _fallTimeTrigger) || (_players[i].FallGuy.transform.position.y < _deathFloorHeight))
                {
                    _players[i].Respawn();
                }
            }
        
            // Cycles every spawned character to the same next costume, even when random costumes
            // were used at spawn.
            if(_isAutoCostumeTesting)
            {
                _deltaAutoLoadCostumeTime += Time.deltaTime;

                if(_deltaAutoLoadCostumeTime > _autoLoadCostumeTime)
                {
                    Debug.Log(_commonConfig.bottomCostumes.Count);
                    _deltaAutoLoadCostumeTime = 0;

                    // After the last costume the index wraps to zero.
                    if (_costumeIndex < _commonConfig.bottomCostumes.Count - 1)
                    {
                        _costumeIndex++;
                    }

                    else
                    {
                        _costumeIndex = 0;
                    }

                    for (int i = 0; i < _players.Count; i++)
                    {
                        ApplyCostumes(_players[i].FallGuy, _costumeIndex);
                    }

                    
                }
            }
        }
        else
        {
            // In the menu the arrow keys turn the plinth, and with it the preview character, at
            // `_characterRotateSpeed` degrees per second.
            if(UnityEngine.Input.GetKey(KeyCode.LeftArrow))
            {
                _menuPlinth.transform.Rotate(new Vector3(0, _characterRotateSpeed * Time.deltaTime, 0));
            }
            
            if(UnityEngine.Input.GetKey(KeyCode.RightArrow))
            {
                _menuPlinth.transform.Rotate(new Vector3(0, -_characterRotateSpeed * Time.deltaTime, 0));
            }
        }

        // Time for the testing the Level
        if (_isAutoTesting)
        {
            // For the first `_graceTime` seconds after a load only the grace timer runs, and the
            // camera timer starts after that.
            if (_deltaGraceTime > _graceTime)
            {
                _deltaAutoCamTime += Time.deltaTime;
            }
            else
            {
                _deltaGraceTime += Time.deltaTime;
            }

            // Three states: camera positions left to visit, then the next level to load, and
            // otherwise all levels done and the session saved.
            if (_currentLevelCams != null)
            {
                if (_currentCamIndex < _currentLevelCams._transforms.Count)
                {
                    // Time to load next cam
                    if (_deltaAutoCamTime > _autoTestCamTime)
                    {
                        // When a camera's hold time ends, the fly camera jumps to the next saved
                        // pose and a sample closes for the period just spent.
                        Debug.Log("Moving camera to " + _currentLevelCams._transforms[_currentCamIndex].GetPos());
                        _flyCam.transform.position = _currentLevelCams._transforms[_currentCamIndex].GetPos();
                        _flyCam.transform.rotation = _currentLevelCams._transforms[_currentCamIndex].GetRot();


                        // The sample goes to the current level's entry; after the first level
                        // loads, `_autoLoadLevelIndex` is 1, so this is entry 0.
                        if (_currPerfData.data[_autoLoadLevelIndex - 1] != null)
                        {
                            _currPerfData.data[_autoLoadLevelIndex - 1].data.Add(
                                new PerformanceData.DataInstance(_perfDataObj._stats));
                        }
                        // Resetting here makes each stored sample cover only the time spent at one
                        // camera position.
                        _perfDataObj.ResetPerformanceVars();

                        _statsUI.UpdateUI((int)_perfDataObj._stats._currentFPS, _autoLoadLevelIndex, _currentCamIndex + 1);
                        _deltaAutoCamTime = 0f;

                        _currentCamIndex++;
                        // Returning skips the sampling below, so the frame of the camera jump is
                        // not counted in the fresh window.
                        return;
                    }

                    // Performance Data
                    _perfDataObj.UpdatePerformanceVars();

                    // After the grace period every frame appends a CSV row with the current scene,
                    // FPS, player count, costume and camera index.
                    if (_deltaGraceTime > _graceTime)
                    {
                        string[] rows = {
                            Levels[_autoLoadLevelIndex - 1]._sceneName,
                            _perfDataObj._stats._currentFPS.ToString(),
                            _numPlayers.ToString(),
                            _costumeIndex.ToString(),
                            _currentCamIndex.ToString()
                        };

                        if (_csvManager != null)
                        {
                            _csvManager.AppendToFile(rows);
                        }
                    }
                }
                else if(_autoLoadLevelIndex < Levels.Length)
                {
                    // Reached once every saved camera is visited; a level with none waits one hold
                    // period and then moves on.
                    if (_deltaAutoCamTime > _autoTestCamTime)
                    {
                        // The entry is added before the index increments, keeping
                        // `data[_autoLoadLevelIndex - 1]` aligned with the newly loaded level.
                        _currPerfData.data.Add(
                            new PerformanceData.DataPerLevel(Levels[_autoLoadLevelIndex]._sceneName));

                        _currentCamIndex = 0;
                        LevelData currentLevel = Levels[_autoLoadLevelIndex];
                        Debug.Log("Frame: Loading level " + _autoLoadLevelIndex + ". " + currentLevel._name + ", Scene " + currentLevel._sceneName);
                        StartLevel(_autoLoadLevelIndex, _numPlayers);
                        _deltaAutoCamTime = 0f;
                        _autoLoadLevelIndex++;
                        _statsUI.UpdateUI((int)_perfDataObj._stats._currentFPS, _autoLoadLevelIndex, 0);

                        if (_cams.IsSceneInTestData(currentLevel._sceneName) == false)
                        {
                            _cams.AddOpenSceneToTestData(currentLevel._sceneName);
                        }
                    }
                }
                else
                {
                    // With 3 levels, after index 2 loads the index becomes 3 and 3 < 3 fails, so
                    // this runs once the last level's cameras are done.
                    _perfDataObj.SavePerformanceData(_currPerfData);
                    _isAutoTesting = false;
                    Debug.Log("PLS Every level tested.");
                }
            }
        }
    }
    
    /// <summary>
    /// Numbers are shown 1-based. The menu or pause texts are chosen by `_isInGame`, so the pause
    /// menu reflects changes made during play.
    /// </summary>
    private void UpdateUI()
    {
        int levelNumber = _sceneIndex + 1;
        if(!_isInGame)
        {
            _levelNameText.text = levelNumber.ToString() + ". " + Levels[_sceneIndex]._name;
            levelNumber = _costumeIndex + 1;
            _costumeText.text = levelNumber.ToString();
            _numPlayersText.text = "" + _numPlayers;
        }
        else
        {
            _pauseLevelNameText.text = levelNumber.ToString() + ". " + Levels[_sceneIndex]._name;
            levelNumber = _costumeIndex + 1;
            _pauseCostumeText.text = levelNumber.ToString();
            _pauseNumPlayersText.text = "" + _numPlayers;
        }
        
        // Each toggle is shown as an "X" mark when on and an empty text when off.
        _freeCamText.text = _freeCam ? "X" : "";
        _randCostumesText.text = _randCostumes ? "X" : "";
        _automateFallGuysText.text = _automateFallGuys ? "X" : "";
    }
    private void TogglePauseMenuAndCursor()
    {
        _isQPUIActive = !_isQPUIActive;
        _QuickPlayUI.SetActive(_isQPUIActive);
        Cursor.visible = _isQPUIActive;
        // The cursor is confined while the pause UI is open and locked during play.
        Cursor.lockState = _isQPUIActive ? CursorLockMode.Confined : CursorLockMode.Locked;
    }
    /// <summary>
    /// The pose is stored under the scene of the level actually loaded, which in auto testing
    /// differs from `_sceneIndex`.
    /// </summary>
    public void OnSaveCamData()
    {
        // During the auto test the level loaded is the one before _autoLoadLevelIndex.
        LevelData currLd = _isAutoTesting ? Levels[_autoLoadLevelIndex - 1] : Levels[_sceneIndex];
        // `Camera.main` is preferred; the fly camera is used when no camera is tagged as main.
        Camera activeCam = Camera.main != null ? Camera.main : _flyCam;
        _cams.SaveCurrentCamData(activeCam.transform.position, activeCam.transform.rotation, currLd._sceneName);
    }

    private void OnAwakeCameraDirector(OnAwake<CameraDirector> obj)
    {
        _lastSeenCameraDirector = obj.obj;
    }

    /// <summary>
    /// Fires for every scene load once registered; any scene other than the start scene counts as a
    /// level and triggers a spawn.
    /// </summary>
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.path == _initStartScene)
        {
            _isInGame = false;
        }
        else
        {
            _isInGame = true;
            // Performance counters restart with each level, so nothing from the loading period
            // carries over.
            _perfDataObj.ResetPerformanceVars();

            SpawnPlayers(_numPlayers);

            // Setting up
            Water = GameObject.Find("Water");
        }
    }

    /// <summary>
    /// Restarts the grace timer and sets the respawn threshold before loading, so `Update` applies
    /// the new level's values from the first frame.
    /// </summary>
    private void StartLevel(int index, int numPlayers)
    {
        _deltaGraceTime = 0;

        // The level at index 9 allows 5 seconds without ground before respawn, and every other
        // level allows 2.
        _fallTimeTrigger = index == 9 ? 5 : 2; //Hacky
        string levelName = Levels[index]._sceneName;

        // Auto tests look for saved camera data whose level name equals the scene name, and only
        // use entries with at least one transform.
        if (_isAutoTesting)
        {
            bool found = false;
            foreach(var camTrans in _cams._levelCamData)
            {
                Debug.Log(camTrans.GetLevelName());
                if(camTrans.GetLevelName() == levelName)
                {
                    if(camTrans._transforms.Count > 0)
                    {
                        _currentLevelCams = camTrans;
                        SceneManager.LoadScene(levelName);
                        Debug.Log("[PlatformQuickPlay][StartLevel] Loading scene " + levelName);
                        _statsUI.SetTotalLevelsAndCams(Levels.Length, camTrans._transforms.Count);
                        found = true;
                        break;
                    }
                }
            }

            // With no usable saved cameras, an empty `LevelTransformsData` is used, so `Update`
            // skips straight to waiting for the next level.
            if(!found)
            {
                SceneManager.LoadScene(levelName);
                _currentLevelCams = new CameraTransforms.LevelTransformsData(levelName);
                _statsUI.SetTotalLevelsAndCams(Levels.Length, 0);
            }
        }

        else
        {
            Debug.Log("[PlatformQuickPlay][StartLevel] Loading scene " + levelName);
            SceneManager.LoadScene(levelName);

            // Makes sure every played scene has an entry in the camera test data, so poses saved
            // with L have a place to go.
            if (_cams.IsSceneInTestData(levelName) == false)
            {
                _cams.AddOpenSceneToTestData(levelName);
            }
        }
    }

    /// <summary>
    /// Spawns at most one character per `MultiplayerStartingPosition`; player i uses the i-th
    /// position in the order `FindObjectsOfType` returns.
    /// </summary>
    private void SpawnPlayers(int numPlayers)
    {
        MultiplayerStartingPosition[] spawnPositions = FindObjectsOfType<MultiplayerStartingPosition>();
        MIVAREX.Utility.GDbg.assert((spawnPositions != null) && (spawnPositions.Length > 0), "[PlatformQuickPlay] Failed to find any MultiplayerStartingPositions");

        // For example 60 requested with 8 spawn points gives 8, and 0 requested gives 1.
        numPlayers = Mathf.Max(1, numPlayers);
        numPlayers = Mathf.Min(spawnPositions.Length, numPlayers);

        Debug.Log("[PlatformQuickPlay][SpawnPlayers] Spawning " + numPlayers + " Guys");
        _players = new List<PlayerData>();
        GameObject[] playerObjects = new GameObject[numPlayers];

        for (int i = 0; i < numPlayers; i++)
        {
            Transform fallGuy = Instantiate(_fallGuyPrefab);
            playerObjects[i] = fallGuy.gameObject;
            fallGuy.transform.position = spawnPositions[i].transform.position;

            // Automation
            FallGuysCharacterController cc = fallGuy.GetComponent<FallGuysCharacterController>();
            // Every character starts not locally controlled; only automated characters and the
            // first player get control below.
            cc.IsControlledLocally = false;

            FallGuysCharacterControllerInput inputController = cc.GetComponent<FallGuysCharacterControllerInput>();
            if (_automateFallGuys)
            {
                // Automated characters get a `LocalAutomatedClient` plus local control and input,
                // so they move on their own.
                playerObjects[i].AddComponent<LocalAutomatedClient>();
                cc.IsControlledLocally = true;
                inputController.enabled = true;
                inputController.AcceptInput = true;

            }
            else
            {
                inputController.enabled = false;
                inputController.AcceptInput = false;
            }

            // Costume
            if (_randCostumes)
            {
                ApplyRandomCostume(fallGuy.gameObject);
            }
            else
            {
                ApplyCostumes(fallGuy.gameObject, _costumeIndex);
            }

            PlayerData data;
            data.FallGuy = playerObjects[i];
            data.InitialPosition = spawnPositions[i].transform.position;
            data.CharacterController = playerObjects[i].GetComponent<FallGuysCharacterController>();
            _players.Add(data);
        }

        // The first character always gets local control and input, even when not automated, so the
        // user can drive it.
        GameObject playerObject = playerObjects[0];

        if(playerObject != null)
        {
            FallGuysCharacterController playerController = playerObject.GetComponent<FallGuysCharacterController>();
            playerController.IsControlledLocally = true;

            FallGuysCharacterControllerInput inputController = playerController.GetComponent<FallGuysCharacterControllerInput>();
            inputController.enabled = true;
            inputController.AcceptInput = true;
        }
            

        // **************************
        // Moved these here because after spawning the Fall Guys, the action map for the player will be changed.
        // So have to re-enable my actions
        // **************************
        MIVAREX.Utility.Singleton<RewiredManager>.Instance.SetActiveMap(0, 0);

        // Camera setup depends on the director having awoken in the new scene; without it both the
        // director and the fly camera are left as they are.
        if(_lastSeenCameraDirector != null)
        {
            _lastSeenCameraDirector.DisableIntroCameras();

            if (!_isAutoTesting)
            {
                // In free-camera mode the director is fully switched off and the fly camera starts
                // at the first player plus `_flyCamStartOffset`.
                if (_freeCam)
                {
                    _lastSeenCameraDirector.SwitchOffAllCameras();
                    _lastSeenCameraDirector.gameObject.SetActive(false);
                    _flyCam.gameObject.SetActive(true);

                    _flyCam.transform.position = playerObjects[0].transform.position + _flyCamStartOffset;

                    Camera.SetupCurrent(_flyCam);
                }
                else
                {
                    _flyCam.gameObject.SetActive(false);
                    _lastSeenCameraDirector.DebugUpdateCamera = true;
                    int freeCamTarget = UnityEngine.Random.Range(0, numPlayers);
                    _lastSeenCameraDirector.AddCloseCameraTarget(playerObject, true);
                    _lastSeenCameraDirector.UseCloseShot();
                }
            }
            else
            {
                // Auto tests always view through the fly camera, whose pose `Update` sets from the
                // saved transforms.
                _flyCam.gameObject.SetActive(true);
                Camera.SetupCurrent(_flyCam);
            }
            
        }
    }

    /// <summary>
    /// `Random.Range` on integers excludes the upper bound, so the result is always a valid
    /// bottom-costume index.
    /// </summary>
    public void ApplyRandomCostume(GameObject fallguy)
    {
        // Range on integers excludes the upper bound, so every costume index can be chosen.
        int randomIndex = UnityEngine.Random.Range(0, _commonConfig.bottomCostumes.Count);
        ApplyCostumes(fallguy, randomIndex);
    }

    /// <summary>
    /// The same index selects both top and bottom costume, and the colour is always the first
    /// colour option.
    /// </summary>
    public void ApplyCostumes(GameObject fallguy, int costumeIndex)
    {
        Animator animator = fallguy.GetComponentInChildren<Animator>();
        if (_optimiseCharacterHierarchy && animator)
        {
            AnimatorUtility.DeoptimizeTransformHierarchy(animator.gameObject);
        }

        CustomisationSelections selection = new CustomisationSelections();
        selection.CostumeBottomOption = _commonConfig.bottomCostumes[costumeIndex];
        selection.CostumeTopOption = _commonConfig.topCostumes[costumeIndex];
        selection.ColourOption = _commonConfig.colourOptions[0];

        ApplyCostumeToFallGuy(fallguy, selection);

        if (_optimiseCharacterHierarchy && animator)
        {
            AnimatorUtility.OptimizeTransformHierarchy(animator.gameObject, null);
        }
    }

    /// <summary>
    /// Pattern, full costume and faceplate come from whatever the selection holds; `ApplyCostumes`
    /// sets only colour, top and bottom.
    /// </summary>
    public void ApplyCostumeToFallGuy(GameObject fallGuyObject, CustomisationSelections customisations)
    {
        bool immediately = false;
        FallguyCustomisationHandler component = fallGuyObject.GetComponentInChildren<FallguyCustomisationHandler>();
        component.UpdateColourOption(customisations.ColourOption);
        component.UpdatePatternTexture(customisations.PatternOption);
        component.UpdateCostumeOption(customisations.CostumeTopOption, immediately);
        component.UpdateCostumeOption(customisations.CostumeBottomOption, immediately);
        component.UpdateCostumeOption(customisations.CostumeFullOption, immediately);
        component.UpdateFaceplateColours(customisations.FaceplateOption);
    }
}
