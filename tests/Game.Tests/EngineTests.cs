/*
 * Checks that the Engine runs the UnityEngine API the way game code relies on it. This covers
 * lifecycle callbacks, deferred destruction, cloning, activation, coroutines under time scale,
 * persisted PlayerPrefs, Resources loaded from JSON, UI clicks with placeholder wiring, and
 * UnityWebRequest against a local HTTP listener. Frames only advance when a test calls
 * Engine.Step, RunFrames or RunRealtime, so each assertion sits at a known frame. xUnit creates a
 * new instance per test, so the constructor gives every test a fresh folder and engine. Dispose
 * restores the statics that outlive the instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
  public class EngineTests : IDisposable
  {
    /// <summary>
    /// A unique temp folder per instance, so tests never share PlayerPrefs or resource files.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "engine-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string _resourcesRoot;

    public EngineTests()
    {
      Directory.CreateDirectory(_folder);
      // Resources.Root is static and one test repoints it, so its value is saved here and put back
      // in Dispose.
      _resourcesRoot = Resources.Root;
      Engine.Initialize(_folder);
    }

    public void Dispose()
    {
      // Engine state, Resources.Root and Time.timeScale are all process-wide, so they are restored
      // before the folder is deleted.
      Engine.Reset();
      Resources.Root = _resourcesRoot;
      Time.timeScale = 1f;
      Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Records lifecycle callbacks in the order the engine calls them, so tests can compare whole
    /// sequences.
    /// </summary>
    private class Recorder : MonoBehaviour
    {
      public readonly List<string> Calls = new List<string>();
      public Recorder Other;
      public Transform Child;

      private void Awake() { Calls.Add("Awake"); }
      private void OnEnable() { Calls.Add("OnEnable"); }
      private void Start() { Calls.Add("Start"); }
      /// <summary>
      /// Appends "Update" only when the last entry is not already "Update", so a run of frames
      /// collapses into one entry. The list is never empty here because Awake always runs first.
      /// </summary>
      private void Update() { if (Calls[Calls.Count - 1] != "Update") Calls.Add("Update"); }
      private void OnDisable() { Calls.Add("OnDisable"); }
      private void OnDestroy() { Calls.Add("OnDestroy"); }
    }

    [Fact]
    public void DestroyTakesEffectAtEndOfFrameAndThenComparesEqualToNull()
    {
      var go = new GameObject("Doomed");
      var recorder = go.AddComponent<Recorder>();
      // Destroy is deferred. The object still compares non-null and OnDestroy has not run until
      // the frame ends.
      UnityEngine.Object.Destroy(go);
      Assert.True(go != null);
      Assert.DoesNotContain("OnDestroy", recorder.Calls);

      Engine.Step(0.1f);

      // The reference is still held, but Unity's overloaded equality now reports it as null. The
      // implicit bool conversion on the component reports false.
      Assert.True(go == null);
      Assert.False(recorder);
      // Destruction disables the component before destroying it, so the last two callbacks come in
      // that order.
      Assert.Equal(new[] { "OnDisable", "OnDestroy" }, recorder.Calls.GetRange(recorder.Calls.Count - 2, 2));
    }

    [Fact]
    public void InstantiateClonesChildrenAndPointsInternalReferencesAtTheCopies()
    {
      var outside = new GameObject("Outside").AddComponent<Recorder>();
      var root = new GameObject("Root");
      var child = new GameObject("Child");
      child.transform.SetParent(root.transform, false);
      child.transform.localPosition = new Vector3(1f, 2f, 3f);
      var recorder = root.AddComponent<Recorder>();
      recorder.Child = child.transform;
      recorder.Other = outside;

      // The clone's root is placed at (10,0,0). The child keeps its local (1,2,3), so its world
      // position becomes (11,2,3).
      Recorder clone = UnityEngine.Object.Instantiate(recorder, new Vector3(10f, 0f, 0f), Quaternion.identity);

      Assert.Equal("Root(Clone)", clone.gameObject.name);
      Transform clonedChild = clone.transform.Find("Child");
      Assert.NotNull(clonedChild);
      Assert.NotSame(child.transform, clonedChild);
      // References inside the cloned hierarchy are pointed at the copies. A reference to an object
      // outside it, like Other, stays on the original.
      Assert.Same(clonedChild, clone.Child);
      Assert.Same(outside, clone.Other);
      Assert.Equal(new Vector3(11f, 2f, 3f), clonedChild.position);
      Assert.Contains("Awake", clone.Calls);
    }

    [Fact]
    public void SetActiveCallsOnEnableAndOnDisableAndStartPrecedesUpdate()
    {
      var parent = new GameObject("Parent");
      var go = new GameObject("Child");
      go.transform.SetParent(parent.transform);
      var recorder = go.AddComponent<Recorder>();

      // Deactivating the parent deactivates the child in the hierarchy and calls its OnDisable.
      parent.SetActive(false);
      Assert.False(go.activeInHierarchy);
      // A step taken while inactive runs neither Start nor Update.
      Engine.Step(0.1f);
      parent.SetActive(true);
      Engine.Step(0.1f);

      // Awake and OnEnable run at AddComponent because the parent was still active then. Start
      // runs only in the first active frame, before the first Update.
      Assert.Equal(new[] { "Awake", "OnEnable", "OnDisable", "OnEnable", "Start", "Update" }, recorder.Calls);
    }

    private class Runner : MonoBehaviour
    {
      public readonly List<string> Log = new List<string>();
      public bool Release;

      public IEnumerator Wait(float seconds)
      {
        yield return new WaitForSeconds(seconds);
        Log.Add("waited " + Time.time);
      }

      public IEnumerator Outer()
      {
        // Yielding an IEnumerator runs it as a nested routine to its end before the outer one
        // continues.
        yield return Inner();
        Log.Add("after inner");
        yield return new WaitUntilReleased(this);
        Log.Add("released");
      }

      private IEnumerator Inner()
      {
        yield return null;
        Log.Add("inner done");
      }

      public void Tick() { Log.Add("tick"); }
    }

    private class WaitUntilReleased : CustomYieldInstruction
    {
      private readonly Runner _runner;
      public WaitUntilReleased(Runner runner) { _runner = runner; }
      /// <summary>
      /// Polled every frame. The routine stays suspended until Release is set.
      /// </summary>
      public override bool keepWaiting { get { return !_runner.Release; } }
    }

    [Fact]
    public void WaitForSecondsFollowsTimeScaleAndInvokeRepeatingRepeats()
    {
      var runner = new GameObject("Runner").AddComponent<Runner>();
      // With timeScale at 0.5, a 0.1-second frame advances scaled time by 0.05. WaitForSeconds(1)
      // has not resumed after 19 frames (0.95) and has after 21 (1.05). Over the same time,
      // InvokeRepeating starting at 0.5 with a 0.5 repeat fires at 0.5 and 1.0, which is two
      // ticks.
      Time.timeScale = 0.5f;
      runner.StartCoroutine(runner.Wait(1f));
      runner.InvokeRepeating("Tick", 0.5f, 0.5f);

      Engine.RunFrames(19, 0.1f);
      Assert.DoesNotContain(runner.Log, l => l.StartsWith("waited"));
      Engine.RunFrames(2, 0.1f);

      Assert.Contains(runner.Log, l => l.StartsWith("waited"));
      Assert.Equal(2, runner.Log.FindAll(l => l == "tick").Count);
    }

    [Fact]
    public void NestedEnumeratorRunsToItsEndAndCustomYieldWaitsForKeepWaiting()
    {
      var runner = new GameObject("Runner").AddComponent<Runner>();
      runner.StartCoroutine(runner.Outer());

      // Five frames let the inner routine finish and the outer one reach the custom yield, where
      // it waits.
      Engine.RunFrames(5);
      Assert.Equal(new[] { "inner done", "after inner" }, runner.Log);

      runner.Release = true;
      // One frame after Release is enough for keepWaiting to return false and the routine to
      // finish.
      Engine.Step(0.1f);
      Assert.Equal("released", runner.Log[runner.Log.Count - 1]);
    }

    [Fact]
    public void PlayerPrefsPersistInTheDataFolderAcrossInitialize()
    {
      PlayerPrefs.SetInt("level", 7);
      PlayerPrefs.SetString("name", "Tiger");
      PlayerPrefs.Save();
      // Set after Save, so it never reaches the disk and is gone once prefs are reloaded.
      PlayerPrefs.SetInt("unsaved", 1);

      // Initializing again on the same folder reloads prefs from disk, which shows they persist.
      Engine.Initialize(_folder);

      Assert.Equal(7, PlayerPrefs.GetInt("level"));
      Assert.Equal("Tiger", PlayerPrefs.GetString("name"));
      Assert.False(PlayerPrefs.HasKey("unsaved"));
      Assert.StartsWith(Path.GetFullPath(_folder), Application.persistentDataPath);
    }

    public enum Rarity
    {
      Common,
      Epic
    }

    [Serializable]
    public class Reward
    {
      public int amount;
      [SerializeField] private Rarity _rarity;
      public Rarity Rarity { get { return _rarity; } }
    }

    /// <summary>
    /// Only the private [SerializeField] fields are filled from JSON. The [NonSerialized] public
    /// field and the plain private field keep their initializers, 5 and 3.
    /// </summary>
    public class TankAsset : ScriptableObject
    {
      [SerializeField] private string _title;
      [SerializeField] private Vector3 _offset;
      [SerializeField] private List<Reward> _rewards;
      [SerializeField] private TankAsset _upgrade;
      [NonSerialized] public int NotLoaded = 5;
      private int _hidden = 3;

      public string Title { get { return _title; } }
      public Vector3 Offset { get { return _offset; } }
      public List<Reward> Rewards { get { return _rewards; } }
      public TankAsset Upgrade { get { return _upgrade; } }
      public int Hidden { get { return _hidden; } }
    }

    [Fact]
    public void DataAssetsLoadFromJsonIntoSerializeFieldPrivateFields()
    {
      Resources.Root = Path.Combine(_folder, "Resources");
      Directory.CreateDirectory(Path.Combine(Resources.Root, "Tanks"));
      // JSON keys are field names. An enum accepts its name ("Epic") or its number (0). An asset
      // reference is a Resources path that is loaded as another asset.
      File.WriteAllText(Path.Combine(Resources.Root, "Tanks", "Tiger.json"),
        "{\"_title\":\"Tiger\",\"_offset\":{\"x\":1,\"y\":2,\"z\":3},\"_rewards\":[{\"amount\":5,\"_rarity\":\"Epic\"},{\"amount\":1,\"_rarity\":0}]," +
        "\"_upgrade\":\"Tanks/KingTiger\",\"NotLoaded\":9,\"_hidden\":9}");
      File.WriteAllText(Path.Combine(Resources.Root, "Tanks", "KingTiger.json"), "{\"_title\":\"King Tiger\"}");

      var tank = Resources.Load<TankAsset>("Tanks/Tiger");

      // A second load of the same path returns the same instance.
      Assert.Same(tank, Resources.Load<TankAsset>("Tanks/Tiger"));
      Assert.Equal("Tiger", tank.Title);
      Assert.Equal(new Vector3(1f, 2f, 3f), tank.Offset);
      Assert.Equal(5, tank.Rewards[0].amount);
      Assert.Equal(Rarity.Epic, tank.Rewards[0].Rarity);
      Assert.Equal(Rarity.Common, tank.Rewards[1].Rarity);
      Assert.Equal("King Tiger", tank.Upgrade.Title);
      Assert.Equal(5, tank.NotLoaded);
      Assert.Equal(3, tank.Hidden);
      // A path with no file still yields a non-null Sprite.
      Assert.NotNull(Resources.Load<Sprite>("Art/Missing"));
    }

    private class Hud : MonoBehaviour
    {
      [SerializeField] private Text _label;
      [SerializeField] private GameObject _panel;
      [SerializeField] private Button[] _buttons;
      public Text Label { get { return _label; } }
      public GameObject Panel { get { return _panel; } }
      public Button[] Buttons { get { return _buttons; } }
    }

    [Fact]
    public void ButtonClickInvokesListenersOnlyWhileInteractableAndPlaceholdersFillReferences()
    {
      var hud = new GameObject("Hud").AddComponent<Hud>();
      // Fills the unset serialized references. The Text becomes a child object with a
      // RectTransform, the GameObject is named after its field, and the array is left empty.
      Engine.AssignPlaceholders(hud);
      Assert.Same(hud.transform, hud.Label.transform.parent);
      Assert.IsType<RectTransform>(hud.Label.transform);
      Assert.Equal("_panel", hud.Panel.name);
      Assert.Empty(hud.Buttons);

      var button = new GameObject("Play").AddComponent<Button>();
      int clicks = 0;
      button.onClick.AddListener(() => clicks++);
      var pointer = new PointerEventData(EventSystem.current);

      // The click reaches the button's handler, so Execute returns true and the listener runs
      // once. The click after interactable is turned off is ignored, so the count stays at 1.
      Assert.True(ExecuteEvents.Execute(button.gameObject, pointer, ExecuteEvents.pointerClickHandler));
      button.interactable = false;
      ExecuteEvents.Execute(button.gameObject, pointer, ExecuteEvents.pointerClickHandler);

      Assert.Equal(1, clicks);
    }

    [Fact]
    public void UnityWebRequestGetsFromLocalServerAndCompletesOnTheLoop()
    {
      // Binding port 0 makes the OS pick a free port. The probe is stopped right away so
      // HttpListener can take that port.
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      int port = ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      using (var listener = new HttpListener())
      {
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        // Serves one request asynchronously, answering with "hello " followed by the request path.
        listener.BeginGetContext(ar =>
        {
          HttpListenerContext ctx = listener.EndGetContext(ar);
          byte[] body = Encoding.UTF8.GetBytes("hello " + ctx.Request.Url.AbsolutePath);
          ctx.Response.StatusCode = 200;
          ctx.Response.OutputStream.Write(body, 0, body.Length);
          ctx.Response.Close();
        }, null);

        UnityWebRequest request = UnityWebRequest.Get("http://127.0.0.1:" + port + "/gate");
        AsyncOperation op = request.Send();
        // Send returns before the reply arrives. Completion is only seen as the engine loop runs.
        Assert.False(op.isDone);

        // Paces frames in real time for up to 10 seconds, stopping once the operation reports
        // done.
        Engine.RunRealtime(10f, () => op.isDone);

        Assert.True(request.isDone);
        Assert.False(request.isNetworkError);
        Assert.Equal(200, request.responseCode);
        Assert.Equal("hello /gate", request.downloadHandler.text);
      }
    }
  }
}
