/*
 * Builds in memory the objects and settings that scene files and prefabs would supply, and
 * registers one builder per scene with EngineLoop under its name and asset path. RegisterAll has
 * to run before any scene loads: it first creates the shared assets and prefabs in MakeAssets,
 * which the builders later wire into their components. Builders add plain GameObjects and
 * components and fill private serialized fields through Set. Set throws when a named field does
 * not exist, so a renamed field surfaces as soon as its scene is built.
 */
using System;
using System.Reflection;
using FG.Common;
using FG.Common.CharacterMovement;
using FGClient;
using MIVAREX.Utility;
using TMPro;
using UnityEngine;

/// <summary>
/// What the scene files and prefabs would hold: objects, components and their serialized values, set by reflection
/// as the engine's deserializer sets them. Art is left out (blank placeholders).
/// </summary>
public static class Scenes
{
    /// <summary>
    /// These are the names listed in the usage message; the level scenes are registered as well but
    /// are not listed here.
    /// </summary>
    public static readonly string[] Names = { "QuickTestPlay", "SpringJoint", "Vibration", "MainMenu" };

    /// <summary>
    /// Assigned to the quick-play component. Each level's scene name is also the name its builder
    /// is registered under.
    /// </summary>
    public static readonly PlatformQuickPlay.LevelData[] Levels =
    {
        new PlatformQuickPlay.LevelData { _name = "Hills", _sceneName = "Level_Hills" },
        new PlatformQuickPlay.LevelData { _name = "Lake", _sceneName = "Level_Lake" },
        new PlatformQuickPlay.LevelData { _name = "Blocks", _sceneName = "Level_Blocks" }
    };

    /// <summary>
    /// Shared between MakeAssets and the builders that run later, so every build of a scene wires
    /// in the same instances.
    /// </summary>
    private static CommonConfig _commonConfig;
    private static CameraTransforms _levelCams;
    private static PerformanceData _performance;
    private static GameObject _fallGuyPrefab;

    public static CameraTransforms LevelCams => _levelCams;
    public static PerformanceData Performance => _performance;

    public static void RegisterAll()
    {
        MakeAssets();
        EngineLoop.RegisterScene("QuickTestPlay", "Assets/_Scenes/QuickTestPlay.unity", BuildQuickTestPlay);
        for (int i = 0; i < Levels.Length; i++)
        {
            // Per-iteration locals are captured instead of i, which is one variable for the whole
            // loop, so a lambda reading it would see 3 when the scene is built later. Level 0 gets
            // 8 starting positions, level 1 gets 5 plus water, and level 2 gets 2.
            int starts = 8 - 3 * i;
            bool water = i == 1;
            EngineLoop.RegisterScene(Levels[i]._sceneName, "Assets/_Scenes/Levels/" + Levels[i]._sceneName + ".unity", () => BuildLevel(starts, water));
        }
        EngineLoop.RegisterScene("SpringJoint", "Assets/_Scenes/Tests/SpringJoint.unity", BuildSpringJoint);
        EngineLoop.RegisterScene("Vibration", "Assets/_Scenes/Tests/Vibration.unity", BuildVibration);
        EngineLoop.RegisterScene("MainMenu", "Assets/_Scenes/MainMenu.unity", BuildMainMenu);
    }

    private static void MakeAssets()
    {
        _commonConfig = ScriptableObject.CreateInstance<CommonConfig>();
        foreach (string costume in new[] { "Default", "Knight", "Astronaut", "Pirate" })
        {
            // Each name adds a top and a bottom at the same index, giving four of each; there is
            // one colour.
            _commonConfig.topCostumes.Add(new CostumeOption(costume + "_Top", CostumeOption.CostumeType.Top));
            _commonConfig.bottomCostumes.Add(new CostumeOption(costume + "_Bottom", CostumeOption.CostumeType.Bottom));
        }
        _commonConfig.colourOptions.Add(new ColourOption("Pink"));

        _levelCams = ScriptableObject.CreateInstance<CameraTransforms>();
        // Camera data is recorded for the first level only.
        _levelCams.AddOpenSceneToTestData(Levels[0]._sceneName);
        _levelCams.SaveCurrentCamData(new Vector3(0, 12, -20), Quaternion.Euler(30, 0, 0), Levels[0]._sceneName);
        _performance = ScriptableObject.CreateInstance<PerformanceData>();

        // Prefab templates are created inactive, so the click and screen commands, which walk only
        // active objects, skip them.
        _fallGuyPrefab = Inactive("FallGuy");
        _fallGuyPrefab.AddComponent<FallGuysCharacterController>();
        _fallGuyPrefab.AddComponent<FallGuysCharacterControllerInput>();
        GameObject body = Child(_fallGuyPrefab, "Body", Vector3.zero);
        body.AddComponent<Animator>();
        body.AddComponent<FallguyCustomisationHandler>();
        EngineLoop.RegisterPrefab("FallGuy", _fallGuyPrefab);

        GameObject popup = Inactive("Prefab_UI_Party_Code_Popup");
        PartyCodesPopupViewModel viewModel = popup.AddComponent<PartyCodesPopupViewModel>();
        UnityEngine.UI.InputField input = Child(popup, "PartyCodeInput", Vector3.zero).AddComponent<UnityEngine.UI.InputField>();
        // Binds the field's value-changed event to the view model method by name, as a serialized
        // event binding would be stored.
        input.onValueChanged.AddPersistentListener(viewModel, nameof(PartyCodesPopupViewModel.OnInputFieldChanged));
        Set(viewModel, "_partyCodeInputField", input);
        Set(viewModel, "_localisedStrings", popup.AddComponent<LocalisedStrings>());
        EngineLoop.RegisterPrefab("Prefab_UI_Party_Code_Popup", popup);
    }

    private static void BuildQuickTestPlay()
    {
        GameObject root = new GameObject("QuickTestPlay");
        root.AddComponent<SwitchInputFallback>();
        PlatformQuickPlay quickPlay = root.AddComponent<PlatformQuickPlay>();
        GameObject menu = Child(root, "Menu", Vector3.zero);
        GameObject pause = Child(root, "PauseMenu", Vector3.zero);
        // The pause menu and the fly camera start inactive; the menu, the stats UI and the menu
        // camera start active.
        pause.SetActive(false);
        GameObject stats = Child(root, "StatsUI", Vector3.zero);
        GameObject flyCam = Child(root, "FlyCam", new Vector3(0, 5, -10));
        flyCam.SetActive(false);

        GameObject plinth = new GameObject("MenuPlinth");
        GameObject menuFallGuy = Child(plinth, "MenuFallGuy", new Vector3(0, 0.5f, 0));
        menuFallGuy.AddComponent<Animator>();
        menuFallGuy.AddComponent<FallguyCustomisationHandler>();
        GameObject menuCam = new GameObject("MenuCamera");
        // Tagged so that lookups of the main camera by tag find this one.
        menuCam.tag = "MainCamera";
        menuCam.transform.position = new Vector3(0, 1.5f, -4);
        menuCam.AddComponent<Camera>();

        Set(quickPlay, "_commonConfig", _commonConfig);
        // This field takes the prefab's Transform, not its GameObject.
        Set(quickPlay, "_fallGuyPrefab", _fallGuyPrefab.transform);
        Set(quickPlay, "_menuFallGuy", menuFallGuy);
        Set(quickPlay, "_menuPlinth", plinth);
        quickPlay.Levels = Levels;
        Set(quickPlay, "_levelNameText", Text<TMP_Text>(menu, "LevelName"));
        Set(quickPlay, "_numPlayersText", Text<TMP_Text>(menu, "NumPlayers"));
        Set(quickPlay, "_costumeText", Text<TMP_Text>(menu, "Costume"));
        Set(quickPlay, "_pauseLevelNameText", Text<TMP_Text>(pause, "PauseLevelName"));
        Set(quickPlay, "_pauseNumPlayersText", Text<TMP_Text>(pause, "PauseNumPlayers"));
        Set(quickPlay, "_pauseCostumeText", Text<TMP_Text>(pause, "PauseCostume"));
        Set(quickPlay, "_fpsTextGO", Text<TextMeshProUGUI>(stats, "FPS"));
        Set(quickPlay, "_levelTextGO", Text<TextMeshProUGUI>(stats, "LevelProgress"));
        Set(quickPlay, "_statsUIGO", stats);
        Set(quickPlay, "_automateFallGuysText", Text<UnityEngine.UI.Text>(menu, "AutomateToggle"));
        Set(quickPlay, "_randCostumesText", Text<UnityEngine.UI.Text>(menu, "RandomCostumesToggle"));
        Set(quickPlay, "_freeCamText", Text<UnityEngine.UI.Text>(menu, "FreeCamToggle"));
        Set(quickPlay, "_flyCamStartOffset", new Vector3(0, 4, -8));
        Set(quickPlay, "_flyCam", flyCam.AddComponent<Camera>());
        Set(quickPlay, "_characterRotateSpeed", 90f);
        // These two fields hold the input fields' GameObjects, so the component returned by Text
        // is unwrapped.
        Set(quickPlay, "levelTimeInput", Text<TMP_InputField>(menu, "LevelTimeInput").gameObject);
        Set(quickPlay, "costumeTimeInput", Text<TMP_InputField>(menu, "CostumeTimeInput").gameObject);
        Set(quickPlay, "_optimiseCharacterHierarchy", true);
        Set(quickPlay, "_cams", _levelCams);
        Set(quickPlay, "_perfDataObj", _performance);
        Set(quickPlay, "_QuickPlayUI", pause);
    }

    private static void BuildLevel(int starts, bool water)
    {
        Floor(new Vector3(40, 1, 40));
        for (int i = 0; i < starts; i++)
        {
            // Positions fill rows of four, 2 apart. x = 2*(i%4)-3 gives -3, -1, 1 and 3, and z =
            // 2*(i/4) gives 0 for i 0 to 3 and 2 for i 4 to 7.
            Child(null, "StartingPosition" + i, new Vector3(2 * (i % 4) - 3, 0, 2 * (i / 4))).AddComponent<MultiplayerStartingPosition>();
        }
        if (water)
        {
            new GameObject("Water").transform.position = new Vector3(0, -5, 0);
        }
        GameObject director = new GameObject("CameraDirector");
        CameraDirector cameraDirector = director.AddComponent<CameraDirector>();
        GameObject closeShot = Child(director, "CloseShotCamera", Vector3.zero);
        closeShot.tag = "MainCamera";
        // Starts inactive; CameraDirector.UseCloseShot activates it and SwitchOffAllCameras
        // deactivates it again.
        closeShot.SetActive(false);
        Set(cameraDirector, "_closeShotCamera", closeShot.AddComponent<Camera>());
        Set(cameraDirector, "_introCameras", new System.Collections.Generic.List<Camera> { Child(director, "IntroCamera", new Vector3(0, 20, -30)).AddComponent<Camera>() });
    }

    private static void BuildSpringJoint()
    {
        Floor(new Vector3(20, 1, 20));
        // Block and player stand 1.2 apart on x, and the player's spring joint is attached to the
        // block's body.
        GameObject block = Child(null, "Block", new Vector3(0.6f, 0.5f, 0));
        Rigidbody blockBody = block.AddComponent<Rigidbody>();
        block.AddComponent<BoxCollider>();
        GameObject player = Child(null, "Player", new Vector3(-0.6f, 1, 0));
        player.AddComponent<Rigidbody>();
        player.AddComponent<SpringJoint>().connectedBody = blockBody;
        PhysicsSimulator simulator = new GameObject("PhysicsSimulator").AddComponent<PhysicsSimulator>();
        Test_SpringJoint test = new GameObject("Test_SpringJoint").AddComponent<Test_SpringJoint>();
        Set(test, "Player", player);
        Set(test, "Block", block);
        Set(test, "_physicsSimulator", simulator);
    }

    private static void BuildVibration()
    {
        // The gamepad is connected while the scene is built, before the test object exists, so one
        // is present from the scene's first frame.
        Rewired.ReInput.ConnectJoystick(0, "Gamepad 1", true);
        new GameObject("Test_Vibration").AddComponent<Test_Vibration>().intensity = 0.5f;
    }

    private static void BuildMainMenu()
    {
        new GameObject("GlobalGameStateClient").AddComponent<GlobalGameStateClient>();
        new GameObject("SteamManager").AddComponent<SteamManager>();
        LocalisedStrings strings = new GameObject("LocalisedStrings").AddComponent<LocalisedStrings>();
        // The button's view model shares the scene's single LocalisedStrings component.
        Set(new GameObject("PartyCodeButton").AddComponent<PartyCodeMainMenuButtonViewModel>(), "_localisedStrings", strings);
    }

    private static void Floor(Vector3 size)
    {
        BoxCollider floor = new GameObject("Floor").AddComponent<BoxCollider>();
        floor.size = size;
        // Centring the box half its height below the origin puts its top face at y 0. A 40 by 1 by
        // 40 floor has a centre y of -0.5 and spans -1 to 0.
        floor.center = new Vector3(0, -size.y / 2, 0);
    }

    private static GameObject Inactive(string name)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 position)
    {
        GameObject go = new GameObject(name);
        // A null parent leaves the object at the root. Position is set after parenting and is a
        // world position, so a child given (0, 0.5, 0) sits there whatever its parent's place.
        go.transform.SetParent(parent?.transform);
        go.transform.position = position;
        return go;
    }

    private static T Text<T>(GameObject parent, string name) where T : Component
    {
        // Every text component gets its own child object at the origin, named for the field it
        // fills.
        return Child(parent, name, Vector3.zero).AddComponent<T>();
    }

    private static void Set(object target, string field, object value)
    {
        // The walk up the base types is needed because looking a field up on a derived type does
        // not return a private field declared on a base class.
        for (Type type = target.GetType(); type != null; type = type.BaseType)
        {
            FieldInfo info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (info != null)
            {
                info.SetValue(target, value);
                return;
            }
        }
        // No type in the chain declares the field.
        throw new MissingFieldException(target.GetType().Name, field);
    }
}
