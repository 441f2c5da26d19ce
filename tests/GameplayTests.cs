/*
 * Exercises gameplay components one at a time inside Scene.Run, each test building its own
 * GameObjects on a fresh device instead of launching the main scene. The tests drive components by
 * activating objects, calling their methods and advancing simulated frames with Scene.Frames or
 * Scene.Until. They then assert on engine state such as active flags, animator integers, text,
 * positions and camera targets. NewTarget and NewTimeline build shared fixtures. The camera test
 * restores PlayerController's static camera fields in a finally block so later tests on the same
 * engine thread start clean.
 */
using AlreNor.Services.DevTools.SceneNavigation.Unity;
using Com.LuisPedroFonseca.ProCamera2D;
using TMPro;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.SceneManagement;
using UnityEngine.Timeline;
using UnityEngine.UI;
using Xunit;
using Application = UnityEngine.Application;

public class GameplayTests
{
    /// <summary>
    /// Animator State values are 0 for normal, 1 for closest and 2 for hooked, as the three steps
    /// assert; of these three states, only closest turns the halo on.
    /// </summary>
    [Fact]
    public void TargetStartsNormalThenTurnsClosestThenHooked() => Scene.Run(() =>
    {
        (Target target, GameObject halo, Animator animator) = NewTarget();
        Assert.False(halo.activeSelf);
        Assert.Equal(0, animator.GetInteger("State"));
        target.MarkAsClosest();
        Assert.True(halo.activeSelf);
        Assert.Equal(1, animator.GetInteger("State"));
        target.MarkAsHooked();
        Assert.False(halo.activeSelf);
        Assert.Equal(2, animator.GetInteger("State"));
    });

    /// <summary>
    /// Hooked outranks closest in the animator, so State stays 2, yet the halo follows closeness
    /// alone, so a hooked target that becomes closest still shows it.
    /// </summary>
    [Fact]
    public void HookedTargetBecomingClosestGetsTheHaloAndStaysHookedUntilMarkedNormal() => Scene.Run(() =>
    {
        (Target target, GameObject halo, Animator animator) = NewTarget();
        target.MarkAsHooked();
        target.MarkAsClosest();
        Assert.True(halo.activeSelf);
        Assert.Equal(2, animator.GetInteger("State"));
        // Still Hooked: marking it hooked again changes nothing, the halo stays on.
        target.MarkAsHooked();
        Assert.True(halo.activeSelf);
        target.MarkNormal();
        Assert.False(halo.activeSelf);
        Assert.Equal(0, animator.GetInteger("State"));
        // Already Normal: an unforced MarkNormal leaves everything as it is.
        halo.SetActive(true);
        target.MarkNormal();
        Assert.True(halo.activeSelf);
    });

    /// <summary>
    /// The level text is refreshed when its object is enabled, so the object is inactive while the
    /// component is added and is re-enabled before each check: level 4 plus offset 1 gives "5",
    /// then 6 plus 1 gives "7".
    /// </summary>
    [Fact]
    public void LevelTextShowsLevelPlusOffsetOnEachEnableAndLoadingTextCyclesDots() => Scene.Run(() =>
    {
        GameObject gm = new GameObject("GM");
        gm.AddComponent<GameManager>().levelManager = gm.AddComponent<LevelManager>();
        gm.GetComponent<LevelManager>().currentLevel = 4;
        GameObject level = new GameObject("LevelText");
        level.SetActive(false);
        TextMeshProUGUI levelText = level.AddComponent<TextMeshProUGUI>();
        level.AddComponent<TextLevelSetter>().offset = 1;
        level.SetActive(true);
        Assert.Equal("5", levelText.text);
        gm.GetComponent<LevelManager>().currentLevel = 6;
        level.SetActive(false);
        level.SetActive(true);
        Assert.Equal("7", levelText.text);

        GameObject loading = new GameObject("Loading");
        TextMeshProUGUI loadingText = loading.AddComponent<TextMeshProUGUI>();
        loadingText.text = "Loading";
        loading.AddComponent<TextLoadingAnimation>();
        List<string> shown = new List<string>();
        // One sample per simulated second: after a single short frame the text is still bare, then
        // each second adds a dot, and after three dots it wraps back to the plain word.
        for (int second = 0; second < 5; second++)
        {
            // Frames(0.01f) runs exactly one 1/30 s frame, because its loop stops once t reaches
            // 1/30; Frames(1f) runs about 30 frames.
            Scene.Frames(second == 0 ? 0.01f : 1f);
            shown.Add(loadingText.text);
        }
        Assert.Equal(new[] { "Loading", "Loading.", "Loading..", "Loading...", "Loading" }, shown);
    });

    [Fact]
    public void CameraHelpersSetBoundsFollowTheHookAndBounce() => Scene.Run(() =>
    {
        // The finally resets PlayerController's static camera and zoom, which this test sets and
        // which would otherwise leak into other tests on the same engine thread.
        try
        {
            // Boundaries: x of the named objects, y from the fields.
            new GameObject("StartCamera").transform.position = new Vector3(-3, 1, 0);
            new GameObject("EndCamera").transform.position = new Vector3(12, 2, 0);
            GameObject bounds = new GameObject("Bounds");
            CameraBoundariesSetter setter = bounds.AddComponent<CameraBoundariesSetter>();
            setter.bounds = bounds.AddComponent<ProCamera2DNumericBoundaries>();
            // Left and right come from the x of StartCamera (-3) and EndCamera (12), found by
            // name, while bottom and top come from these fields, so the result is (-3, 12, -2, 7).
            setter.topBoundary = 7;
            setter.botBoundary = -2;
            setter.SetCameraBoundaries();
            Assert.Equal((-3f, 12f, -2f, 7f), (setter.bounds.LeftBoundary, setter.bounds.RightBoundary, setter.bounds.BottomBoundary, setter.bounds.TopBoundary));

            // Balancing player: zoom and camera reset at Awake, one spawn kept under the hook.
            GameObject cameraObject = new GameObject("Camera");
            Camera camera = cameraObject.AddComponent<Camera>();
            cameraObject.AddComponent<ProCamera2D>();
            cameraObject.transform.position = new Vector3(3, 4, -10);
            camera.orthographicSize = 8;
            // PlayerController holds the camera and initial zoom as statics; activating the
            // manager is expected to set orthographic size 8 back to 5 and move the camera from
            // (3, 4) to (0, 0) while keeping z at -10.
            PlayerController.camera = camera;
            PlayerController.initialCameraZoom = 5;
            GameObject hook = new GameObject("Hook");
            hook.transform.position = new Vector3(1080, 1920, 0);
            GameObject manager = new GameObject("Balancing");
            // Kept inactive while hookPoint and the prefab are assigned, so its start-up code sees
            // both once SetActive(true) runs below.
            manager.SetActive(false);
            BalancingPlayerManager balancing = manager.AddComponent<BalancingPlayerManager>();
            balancing.hookPoint = hook.transform;
            balancing.balancingPrefab = new GameObject("Balance");
            manager.SetActive(true);
            Assert.Equal(5, camera.orthographicSize);
            Assert.Equal((0f, 0f, -10f), (cameraObject.transform.position.x, cameraObject.transform.position.y, cameraObject.transform.position.z));
            // One frame lets the manager spawn its single Balance clone; Unity's "(Clone)" name
            // suffix is what the Find relies on.
            Scene.Frames(0.01f);
            AssertAt(GameObject.Find("Balance(Clone)"), 2.8125f, 5);
            // Moving the camera 1 unit right moves the clone from x 2.8125 to 3.8125 while y stays
            // 5, so the clone's position tracks the camera.
            cameraObject.transform.position = new Vector3(1, 0, -10);
            Scene.Frames(0.01f);
            AssertAt(GameObject.Find("Balance(Clone)"), 3.8125f, 5);
            // Disabling the manager removes the clone within a frame; re-enabling spawns it again
            // at once, already at the camera-relative spot with no frame in between.
            manager.SetActive(false);
            Scene.Frames(0.01f);
            Assert.Null(GameObject.Find("Balance(Clone)"));
            manager.SetActive(true);
            AssertAt(GameObject.Find("Balance(Clone)"), 3.8125f, 5);

            // Bumper: its own material copy, and a forced bounce on collision.
            PhysicsMaterial2D shared = new PhysicsMaterial2D { bounciness = 0.5f };
            GameObject bumper = new GameObject("Bumper");
            bumper.SetActive(false);
            Animator animator = bumper.AddComponent<Animator>();
            CapsuleCollider2D capsule = bumper.AddComponent<CapsuleCollider2D>();
            capsule.sharedMaterial = shared;
            // The bounciness checked below comes from the override; the shared material keeping
            // 0.5 while the collider holds a different instance shows that the controller copied
            // the material instead of editing one other colliders may use.
            BumperAnimationController controller = bumper.AddComponent<BumperAnimationController>();
            controller.overrideBounciness = true;
            controller.forceBounce = true;
            controller.forceImpulse = new Vector2(0, 4);
            bumper.SetActive(true);
            Assert.NotSame(shared, capsule.sharedMaterial);
            Assert.Equal((0.5f, 1.3f), (shared.bounciness, capsule.sharedMaterial.bounciness));
            GameObject ball = new GameObject("Ball");
            Rigidbody2D body = ball.AddComponent<Rigidbody2D>();
            body.velocity = new Vector2(5, -5);
            // The collision is delivered by message with the ball as the other body; with
            // forceBounce, velocity (5, -5) becomes exactly forceImpulse (0, 4), so it is replaced
            // rather than added to, which would give (5, -1).
            bumper.SendMessage("OnCollisionEnter2D", new Collision2D(ball));
            Assert.Equal(new[] { "Bounce" }, animator.triggers);
            Assert.Equal((0f, 4f), (body.velocity.x, body.velocity.y));
        }
        finally
        {
            PlayerController.camera = null;
            PlayerController.initialCameraZoom = 0;
        }
    });

    /// <summary>
    /// NewTimeline places an Add clip at 1 s and a Remove clip at 2 s, and each check sits just
    /// before or just after a clip start.
    /// </summary>
    [Fact]
    public void TimelineAddsThenRemovesTheCameraTargetAsItPlays() => Scene.Run(() =>
    {
        (PlayableDirector director, ProCamera2D pc2d, Transform target) = NewTimeline();
        director.Play();
        Assert.Equal(new[] { "Add Camera Target", "Remove Camera Target" }, director.track.GetClips().Select(c => c.displayName));
        // The mixer reads the timeline clock as a float.
        Scene.Until(() => (float)director.time > 0.9f);
        Assert.Empty(pc2d.CameraTargets);
        Scene.Until(() => (float)director.time > 1f);
        Assert.Equal(new[] { target }, pc2d.CameraTargets);
        Scene.Until(() => (float)director.time > 1.9f);
        Assert.Equal(new[] { target }, pc2d.CameraTargets);
        Scene.Until(() => (float)director.time > 2f);
        Assert.Empty(pc2d.CameraTargets);
    });

    [Fact]
    public void TimelineFiresOnlyWhenTimeCrossesTheClipStartAndAgainAfterSeekingBack() => Scene.Run(() =>
    {
        (PlayableDirector director, ProCamera2D pc2d, Transform target) = NewTimeline();
        // Sets the clock and evaluates once, so each call is a single jump from the previous time
        // rather than continuous playback.
        Action<double> at = t => { director.time = t; director.Evaluate(); };
        at(0.98);
        // Landing exactly on the clip start at 1.0 does not add the target; only a time past it,
        // 1.01, does.
        at(1.0);
        Assert.Empty(pc2d.CameraTargets);
        at(1.01);
        Assert.Equal(new[] { target }, pc2d.CameraTargets);
        // The target is removed by hand, so the empty result at 1.03 shows the Add clip fires once
        // per crossing and not on every evaluation inside the clip.
        pc2d.RemoveCameraTarget(target);
        at(1.03);
        Assert.Empty(pc2d.CameraTargets);
        // Seeking back before the clip start re-arms it, so the next crossing adds the target
        // again.
        at(0.5);
        at(1.01);
        Assert.Equal(new[] { target }, pc2d.CameraTargets);
    });

    [Fact]
    public void SceneButtonLoadsItsSceneAndStoreButtonOpensTheStoreOutsideTheEditor() => Scene.Run(() =>
    {
        SceneManager.LastLoadedScene = null;
        GameObject go = new GameObject("GoToLevel");
        // The test never adds a Button, so the one fetched after one frame comes from
        // GoToSceneComponent; clicking it loads the named scene, which
        // SceneManager.LastLoadedScene records.
        go.AddComponent<GoToSceneComponent>().TargetSceneName = "Level2";
        Scene.Frames(0.01f);
        go.GetComponent<Button>().onClick.Invoke();
        Assert.Equal("Level2", SceneManager.LastLoadedScene);

        AppstoreTestScene store = new GameObject("Store").AddComponent<AppstoreTestScene>();
        store.m_appID_Android = "com.example.sling";
        // OpenedURLs is cleared and Console redirected so that only this test's URL and log are
        // checked; the finally restores both the real console and isEditor even if a click throws.
        Application.OpenedURLs.Clear();
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        try
        {
            // Of these three clicks, ViewApp outside the editor opens the market URL built from
            // m_appID_Android, an unknown button name opens nothing, and ViewApp in the editor
            // only logs, so exactly one URL is recorded.
            store.OnButtonClick("ViewApp");
            store.OnButtonClick("Other");
            Application.isEditor = true;
            Console.SetOut(log);
            store.OnButtonClick("ViewApp");
        }
        finally
        {
            Console.SetOut(console);
            Application.isEditor = false;
        }
        Assert.Equal(new[] { "market://details?id=com.example.sling" }, Application.OpenedURLs);
        Assert.Contains("Cannot view app in Editor", log.ToString());
    });

    /// <summary>
    /// Builds the target inactive so its halo is assigned before start-up, then runs one frame so
    /// the starting State and halo can be read.
    /// </summary>
    static (Target, GameObject, Animator) NewTarget()
    {
        GameObject go = new GameObject("Target");
        go.SetActive(false);
        go.AddComponent<SpriteRenderer>();
        Animator animator = go.AddComponent<Animator>();
        Target target = go.AddComponent<Target>();
        target.halo = new GameObject("Halo");
        go.SetActive(true);
        Scene.Frames(0.01f);
        return (target, target.halo, animator);
    }

    /// <summary>
    /// Builds a ProCamera2D, a target Transform and a track of two clips, Add at 1 s and Remove at
    /// 2 s; each clip refers to the target by the exposed name "target", which the director
    /// resolves through SetReferenceValue.
    /// </summary>
    static (PlayableDirector, ProCamera2D, Transform) NewTimeline()
    {
        ProCamera2D pc2d = new GameObject("Camera").AddComponent<ProCamera2D>();
        Transform target = new GameObject("CameraTarget").transform;
        PC2DAddOrRemoveCameraTargetTrack track = ScriptableObject.CreateInstance<PC2DAddOrRemoveCameraTargetTrack>();
        foreach (PC2DAddOrRemoveCameraTarget action in new[] { PC2DAddOrRemoveCameraTarget.Add, PC2DAddOrRemoveCameraTarget.Remove })
        {
            TimelineClip clip = track.CreateClip<PC2DAddOrRemoveCameraTargetClip>();
            clip.start = action == PC2DAddOrRemoveCameraTarget.Add ? 1 : 2;
            PC2DAddOrRemoveCameraTargetClip asset = (PC2DAddOrRemoveCameraTargetClip)clip.asset;
            asset.cameraTarget.exposedName = "target";
            asset.template.action = action;
        }
        PlayableDirector director = new GameObject("Director").AddComponent<PlayableDirector>();
        director.track = track;
        director.SetReferenceValue("target", target);
        return (director, pc2d, target);
    }

    /// <summary>
    /// Compares to three decimal places so float rounding in the computed position cannot fail the
    /// check.
    /// </summary>
    static void AssertAt(GameObject go, float x, float y)
    {
        Assert.Equal(x, go.transform.position.x, 3);
        Assert.Equal(y, go.transform.position.y, 3);
    }
}
