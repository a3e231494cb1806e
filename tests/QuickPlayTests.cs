/*
 * These tests drive the quick test play scene. They cover its menu for level, player count,
 * costume and toggles, and the Go button that spawns players at the starting positions. They also
 * cover the pause menu, the free camera, respawning, costume cycling and saving a camera pose.
 * Further tests run the automatic level tour that writes CSV performance rows, and the automated
 * players. The helpers list players sorted by z and then x, so indexes match between calls. They
 * also read a costume from its bottom piece's id and read text labels from named scene objects.
 */
using System.IO;
using System.Linq;
using FG.Common;
using FG.Common.CharacterMovement;
using UnityEngine;
using Xunit;

public class QuickPlayTests
{
    private static PlatformQuickPlay QuickPlay => Harness.Find<PlatformQuickPlay>();

    /// <summary>
    /// Sorting by position gives a stable order that can be compared with the sorted spawn points,
    /// because FindObjectsOfType promises no order.
    /// </summary>
    private static FallGuysCharacterController[] Players =>
        Object.FindObjectsOfType<FallGuysCharacterController>().OrderBy(p => p.transform.position.z).ThenBy(p => p.transform.position.x).ToArray();

    /// <summary>
    /// The bottom piece's id names the costume, for example Pirate_Bottom.
    /// </summary>
    private static string Costume(GameObject fallGuy) => fallGuy.GetComponentInChildren<FallguyCustomisationHandler>().Bottom.Id;

    private static string Text(string objectName) => GameObject.Find(objectName).GetComponent<TMPro.TMP_Text>().text;

    [Fact]
    public void CsvManagerWritesHeaderTimeStampedRowsAndResets()
    {
        Harness.Start("QuickTestPlay");
        CSVManager csv = Harness.Get<CSVManager>(QuickPlay, "_csvManager");
        string path = Path.Combine(Application.dataPath, "CSV_Exports", "Performance Data.csv");
        // The header ends with a comma, as every row does.
        const string header = "Unix Time Stamp,Scene Name,Current FPS,Num of players,Costume Index,Cam Index,";

        csv.AppendToFile(new[] { "Level_Hills", "60", "1", "0", "0" });
        string[] lines = File.ReadAllLines(path);
        Assert.Equal(header, lines[0]);
        // Each row starts with a Unix time stamp, followed by the passed values in order.
        Assert.Matches("^[0-9]+,Level_Hills,60,1,0,0,$", lines[1]);

        csv.ResetData();
        // Resetting leaves only the header.
        Assert.Equal(new[] { header }, File.ReadAllLines(path));
    }

    [Fact]
    public void MenuWrapsLevelsPlayersAndCostumesAndShowsToggles()
    {
        Harness.Start("QuickTestPlay");
        // Each step down from the first value wraps to the last: level 3 Blocks, 60 players,
        // costume 4 Pirate. The one second hold of LeftArrow turns the menu plinth.
        Harness.Type("click OnPrevLevel", "click OnIncrementNumPlayers -1", "click OnIncrementCostume -1",
            "click ToggleSpectatorCam", "click ToggleRandomCostumes", "click ToggleAutomateFallGuys", "hold LeftArrow 1");

        Assert.Equal("3. Blocks", Text("LevelName"));
        Assert.Equal("60", Text("NumPlayers"));
        Assert.Equal("4", Text("Costume"));
        Assert.Equal("Pirate_Bottom", Costume(GameObject.Find("MenuFallGuy")));
        Assert.All(new[] { "FreeCamToggle", "RandomCostumesToggle", "AutomateToggle" },
            name => Assert.Equal("X", GameObject.Find(name).GetComponent<UnityEngine.UI.Text>().text));
        // After the one second hold, the plinth sits at about 90 degrees of yaw.
        Assert.InRange(GameObject.Find("MenuPlinth").transform.eulerAngles.y, 89f, 91f);

        // Stepping up from each last value wraps back to the first: level 1 Hills, one player, and
        // the default costume.
        Harness.Type("click OnNextLevel", "click OnIncrementNumPlayers 1", "click OnIncrementCostume 1");
        Assert.Equal("1. Hills", Text("LevelName"));
        Assert.Equal("1", Text("NumPlayers"));
        Assert.Equal("Default_Bottom", Costume(GameObject.Find("MenuFallGuy")));
    }

    [Fact]
    public void GoSpawnsClampedPlayersWithCloseShotAndPauseMenu()
    {
        Harness.Start("QuickTestPlay");
        // The count wraps to 60, but only as many players spawn as there are starting positions,
        // which is eight here.
        Harness.Type("click OnIncrementNumPlayers -1", "click OnIncrementCostume 2", "click OnPressedGo", "wait 0.1");

        FallGuysCharacterController[] players = Players;
        Assert.Equal(8, players.Length);
        Assert.Equal(Object.FindObjectsOfType<MultiplayerStartingPosition>().Select(s => s.transform.position).OrderBy(p => p.z).ThenBy(p => p.x),
            players.Select(p => p.transform.position));
        Assert.All(players, p => Assert.Equal("Astronaut_Bottom", Costume(p.gameObject)));
        // Exactly one player is controlled locally, and the main camera becomes the close shot
        // camera.
        Transform player0 = Assert.Single(players, p => p.IsControlledLocally).transform;
        Assert.Equal("CloseShotCamera", Camera.main.name);
        Vector3 spawn = player0.position;
        // Holding axis 1 at -1 for one second moves the local player about 5.1 units toward
        // negative z.
        Harness.Type("axis 1 -1", "wait 1", "axis 1 0");
        Assert.True(Vector3.Distance(spawn + new Vector3(0, 0, -5.1f), player0.position) < 0.1f);

        // Escape opens the pause menu with the cursor visible. Next there changes the shown level,
        // and the pause Go loads Level_Lake and closes the menu.
        Harness.Type("key Escape");
        Assert.True(GameObject.Find("PauseMenu") != null && Cursor.visible);
        Harness.Type("click OnNextLevel");
        Assert.Equal("2. Lake", Text("PauseLevelName"));
        Harness.Type("click OnPressedPauseGo", "wait 0.1");
        Assert.Equal("Level_Lake", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Assert.Null(GameObject.Find("PauseMenu"));
        // Opening and closing the pause menu again hides the cursor and locks it.
        Harness.Type("key Escape", "key Escape");
        Assert.False(Cursor.visible);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    [Fact]
    public void FreeCamFliesWithTheArrows()
    {
        Harness.Start("QuickTestPlay");
        Harness.Type("click ToggleSpectatorCam", "click OnPressedGo", "wait 0.1");
        Camera flyCam = Harness.Get<Camera>(QuickPlay, "_flyCam");
        // With the spectator toggle on, Go renders through the fly camera.
        Assert.Same(flyCam, Camera.current);
        Vector3 start = flyCam.transform.position;

        Harness.Type("hold UpArrow 1");
        // Holding UpArrow for one second flies about ten units along z.
        Assert.InRange(flyCam.transform.position.z - start.z, 9.5f, 10.5f);

        // Mouse X at 90 and axis 6 at -30, each held for one second, leave the camera at Euler
        // angles (30.5, 91.5, 0).
        Harness.Type("axis Mouse X 90", "wait 1", "axis Mouse X 0", "axis 6 -30", "wait 1", "axis 6 0");
        Assert.Equal(new Vector3(30.5f, 91.5f, 0), flyCam.transform.eulerAngles);
        // After Escape, input on axis 5 no longer turns the camera, so the angles stay the same.
        Harness.Type("key Escape", "axis 5 90", "wait 1");
        Assert.Equal(new Vector3(30.5f, 91.5f, 0), flyCam.transform.eulerAngles);
    }

    [Fact]
    public void PlayersThatFallOrStayAirborneRespawn()
    {
        Harness.Start("QuickTestPlay");
        Harness.Type("click OnPressedGo", "wait 0.1");
        Transform player = Players[0].transform;
        Vector3 spawn = player.position;

        // A player moved out to x 100, y 0 is back at their spawn within 2.5 seconds.
        player.position = new Vector3(100, 0, 0);
        Harness.Type("wait 2.5");
        Assert.Equal(spawn, player.position);

        // Forty units up, the player is still above 30 after one second but back at spawn by 2.5
        // seconds, so staying airborne also triggers a respawn.
        player.position = spawn + new Vector3(0, 40, 0);
        Harness.Type("wait 1");
        Assert.True(player.position.y > 30);
        Harness.Type("wait 1.5");
        Assert.Equal(spawn, player.position);
    }

    [Fact]
    public void CostumesCycleInGameAndWrapToTheFirst()
    {
        Harness.Start("QuickTestPlay");
        // With a 0.01 costume time, the two players' costumes change while the game runs.
        Harness.Type("type CostumeTimeInput 0.01", "click OnIncrementNumPlayers 1", "click OnIncrementCostume 2", "click OnPressedGo", "wait 0.1");

        // The screen command prints the scene state with one "costume:" line per player. The first
        // print shows both in Pirate, the second both in Default after the wrap.
        string[] costumes = Harness.Type("wait 0.6", "screen", "wait 0.6", "screen").Split('\n').Where(line => line.Contains("costume:")).ToArray();
        Assert.Equal(new[] { "Pirate", "Pirate", "Default", "Default" }.Select(c => $"  costume: top {c}_Top, bottom {c}_Bottom, colour Pink"), costumes);
    }

    [Fact]
    public void RandomCostumesReachTheLastCostume()
    {
        Harness.Start("QuickTestPlay");
        GameObject menuFallGuy = GameObject.Find("MenuFallGuy");
        // Forty random picks should include both Pirate and Default.
        string[] worn = Enumerable.Range(0, 40).Select(_ =>
        {
            QuickPlay.ApplyRandomCostume(menuFallGuy);
            return Costume(menuFallGuy);
        }).Distinct().ToArray();

        Assert.Contains("Pirate_Bottom", worn);
        Assert.Contains("Default_Bottom", worn);
    }

    [Fact]
    public void LSavesTheCameraPoseForTheLevel()
    {
        Harness.Start("QuickTestPlay");
        // Stepping back from the first level reaches Blocks, and L stores the main camera position
        // as Blocks' only saved spot.
        Harness.Type("click OnPrevLevel", "click OnPressedGo", "wait 0.1", "key L");

        CameraTransforms.LevelTransformsData level = Scenes.LevelCams._levelCamData.Single(l => l.GetLevelName() == "Level_Blocks");
        Assert.Equal(Camera.main.transform.position, Assert.Single(level._transforms).GetPos());
    }

    [Fact]
    public void AutoTestVisitsEverySavedSpotWritesRowsAndSavesTheSession()
    {
        Harness.Start("QuickTestPlay");
        // The tour starts at 30 frames per second and then runs at 60, so the recorded lowest and
        // highest FPS come out near 30 and 60.
        EngineLoop.FrameTime = 1f / 30;
        Harness.Type("click OnIncrementNumPlayers 1", "click OnPressedAutoLoadLevels", "wait 0.1");
        EngineLoop.FrameTime = 1f / 60;
        Harness.Type("wait 32");

        // Each entry is the start of a log line expected in this order; only log lines starting
        // with one of them are compared.
        string[] order = { "Loading level: Hills", "Moving camera to (0.00, 12.00, -20.00)", "Frame: Loading level 1. Lake", "Frame: Loading level 2. Blocks", "PLS Every level tested." };
        Assert.Equal(order, Harness.Logs.Where(line => order.Any(line.StartsWith)).Select(line => order.First(line.StartsWith)));
        Assert.Equal(new Vector3(0, 12, -20), Harness.Get<Camera>(QuickPlay, "_flyCam").transform.position);

        string[] rows = File.ReadAllLines(Path.Combine(Application.dataPath, "CSV_Exports", "Performance Data.csv")).Skip(1).ToArray();
        // Only Hills is sampled, at about 250 to 310 rows, each with two players and index zero
        // for costume and camera.
        Assert.InRange(rows.Length, 250, 310);
        Assert.All(rows, row => Assert.Matches("^[0-9]+,Level_Hills,[0-9.]+,2,0,0,$", row));

        PerformanceData.SessionData session = Assert.Single(Scenes.Performance._infoDump);
        Assert.Equal(new[] { "Level_Hills", "Level_Lake", "Level_Blocks" }, session.data.Select(l => l.GetLevelName()));
        // Hills holds one record; Lake and Blocks hold none.
        Assert.Equal(new[] { 1, 0, 0 }, session.data.Select(l => l.data.Count));
        Assert.InRange(session.data[0].data[0]._lowestFPS, 29.9f, 30.1f);
        Assert.InRange(session.data[0].data[0]._highestFPS, 59.9f, 60.1f);
    }

    [Fact]
    public void AutomatedPlayersWalkJumpAndDive()
    {
        Harness.Start("QuickTestPlay");
        Harness.Type("click ToggleAutomateFallGuys", "click OnIncrementNumPlayers 2", "click OnPressedGo", "wait 0.1");
        FallGuysCharacterController[] players = Players;
        Vector3[] starts = players.Select(p => p.transform.position).ToArray();

        // Until the first direction, at 4 s, only a jump lifts a player and only a dive moves one.
        float highest = 0;
        for (int frame = 0; frame < 230; frame++)
        {
            Harness.Type("wait 0");
            highest = Mathf.Max(highest, players.Max(p => p.transform.position.y));
        }
        Vector3[] still = players.Select(p => p.transform.position).ToArray();
        // A jump peaks between 1.5 and 2 units, and at least one player has dived about 4.5 units.
        Assert.InRange(highest, 1.5f, 2f);
        Assert.Contains(players.Select((p, i) => Vector3.Distance(still[i], starts[i])), moved => moved > 4.4f && moved < 4.6f);

        Harness.Type("wait 1");
        // Once directions start, every player is controlled locally, carries the automation
        // component, and has moved more than 0.1 units.
        Assert.All(players, p => Assert.True(p.IsControlledLocally && p.GetComponent<LocalAutomatedClient>() != null));
        Assert.All(players.Select((p, i) => Vector3.Distance(p.transform.position, still[i])), moved => Assert.True(moved > 0.1f));
    }
}
