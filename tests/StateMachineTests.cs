using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PrinoVio;
using Thea2.Client;
using Thea2.Common;
using Thea2.General;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// Tests that drive the engine stand-in's static state (EngineLoop, PlayerPrefs, PUN) run one at a time.
[CollectionDefinition("Engine", DisableParallelization = true)]
public class EngineCollection
{
}

// Game phases and interface screens are States run by a StateMachine, frame by frame.
[Collection("Engine")]
public class StateMachineTests
{
    // The game's first machine hands over from initialization to the main menu. Then a phase with
    // a child over it is replaced: the child closes inside the parent's closing, the new phase
    // opens only once the old one has finished closing, and a failing step does not stop a state.
    [Fact]
    public void StatesOpenAndCloseInLifecycleOrder()
    {
        EngineLoop.Reset();
        var log = new List<string>();
        var errors = new List<string>();
        Action<LogType, string> sink = Debug.logSink;
        Debug.logSink = (type, text) => { if (type == LogType.Error) errors.Add(text); };
        try
        {
            var gm = new GameObject("GameplayManager").AddComponent<GameplayManager>();
            Assert.True(EngineLoop.RunUntil(() => IsRunning(gm.GetState<GStateMainMenu>()), 10));
            Assert.Same(gm, GameplayManager.Get());
            Assert.True(gm.GetComponent<GStateInitialization>() == null);
            Assert.Single(gm.children);

            var outer = gm.OpenState<Outer>(true);
            var inner = gm.OpenState<Inner>(false, outer);
            outer.log = inner.log = log;
            outer.closingFrames = 2;
            inner.closingFrames = 1;
            inner.failStarting = true;
            Assert.True(EngineLoop.RunUntil(() => IsRunning(inner) && inner.updates > 1, 10));
            Assert.Null(gm.GetState<GStateMainMenu>());
            Assert.Equal(new[] { "Outer:PreStart", "Outer:Starting", "Outer:PostStart", "Outer:Activated" },
                log.Where(s => s.StartsWith("Outer")));
            Assert.Equal(new[] { "Inner:PreStart", "Inner:Starting", "Inner:PostStart", "Inner:Activated" },
                log.Where(s => s.StartsWith("Inner")));
            Assert.Contains(errors, e => e.Contains("Starting") && e.Contains("Inner"));

            log.Clear();
            var next = gm.OpenState<Next>(true);
            next.log = log;
            Assert.True(EngineLoop.RunUntil(() => IsRunning(next), 10));
            Assert.Equal(new[]
            {
                "Outer:PreClose", "Inner:PreClose", "Inner:Closing", "Inner:PostClose", "Outer:Closing", "Outer:PostClose",
                "Next:PreStart", "Next:Starting", "Next:PostStart", "Next:Activated",
            }, log);
            Assert.True(outer == null && inner == null);
            Assert.Same(next, Assert.Single(gm.children));
        }
        finally
        {
            Debug.logSink = sink;
            EngineLoop.Reset();
        }
    }

    // A popup is opened through UIManager into its layer, fades in, and is closed by its confirm
    // button: the callback runs once, the screen leaves UIManager's lists and is destroyed.
    [Fact]
    public void PopupOpensAndClosesThroughUIManager()
    {
        EngineLoop.Reset();
        TLog.ClearFirstError();
        var owner = new object();
        var events = new List<string>();
        try
        {
            NewUIManager(PopupGeneralPrefab());
            MHEventSystem.RegisterListener(EventNames.UIScreenOpen, (s, e) => events.Add("open " + s.GetType().Name + " " + e), owner);
            MHEventSystem.RegisterListener(EventNames.UIScreenClose, (s, e) => events.Add("close " + s.GetType().Name + " " + e), owner);

            int confirmed = 0;
            PopupGeneral.OpenPopup(null, "UI_ISSUE_ENCOUNTERED", "UI_ISSUE_ENCOUNTERED_DES", "UI_CLOSE", o => confirmed++,
                thirdMessage: "Remind me later");
            var popup = UIManager.GetScreenByClass<PopupGeneral>();
            Assert.NotNull(popup);
            Assert.Same(UIManager.GetLayer(UIManager.Layer.Popup).transform, popup.transform.parent);
            Assert.Equal("Remind me later", Find(popup, "Button2").GetComponentInChildren<TextMeshProUGUI>().text);
            Assert.False(Find(popup, "Button1").activeSelf);
            Assert.Equal(0f, popup.cGroup.alpha);

            Assert.True(EngineLoop.RunUntil(() => IsRunning(popup), 10));
            Assert.Equal(1f, popup.cGroup.alpha);
            Assert.True(UIManager.IsOpen(popup));

            var confirm = Find(popup, "Button3").GetComponent<Button>();
            UIManager.ClickFromScript(confirm);
            Assert.Equal(1, confirmed);
            Assert.False(UIManager.IsOpen(popup));
            UIManager.ClickFromScript(confirm); // a second click while it fades out
            Assert.Equal(1, confirmed);

            Assert.True(EngineLoop.RunUntil(() => popup == null, 10));
            Assert.Null(UIManager.GetScreenByClass<PopupGeneral>());
            Assert.False(UIManager.IsOpen<PopupGeneral>(UIManager.Layer.Popup));
            Assert.Equal(new[] { "open PopupGeneral Popup", "close PopupGeneral Popup" }, events);
        }
        finally
        {
            MHEventSystem.UnRegisterListenersLinkedToObject(owner);
            EngineLoop.Reset();
        }
    }

    // A toggle that a screen's own OnStart sets (TaskScreen restoring ToggleShowBusy before Gathering
    // has filled what its ButtonClick reads) is no click; the player's change after it is.
    [Fact]
    public void ToggleSetByTheScreensOwnStartIsNoClick()
    {
        EngineLoop.Reset();
        try
        {
            var assets = new GameObject("Assets");
            assets.SetActive(false);
            var prefab = Child(assets, "Gathering");
            prefab.AddComponent<ShowBusyScreen>();
            Child(prefab, "ToggleShowBusy").AddComponent<Toggle>();
            NewUIManager(prefab);

            var screen = UIManager.Open<ShowBusyScreen>(UIManager.Screen.Gathering, UIManager.Layer.Standard);
            Assert.True(EngineLoop.RunUntil(() => IsRunning(screen), 10));
            var toggle = screen.GetSelectable<Toggle>("ToggleShowBusy");
            Assert.True(toggle.isOn);
            Assert.Empty(screen.clicks);

            toggle.isOn = false;
            Assert.Equal(new[] { false }, screen.clicks);
        }
        finally
        {
            EngineLoop.Reset();
        }
    }

    private class ShowBusyScreen : ScreenBase
    {
        public readonly List<bool> clicks = new List<bool>();

        public override void OnStart()
        {
            base.OnStart();
            GetSelectable<Toggle>("ToggleShowBusy").isOn = true;
        }

        protected override bool ButtonClick(Selectable s)
        {
            clicks.Add(((Toggle)s).isOn);
            return true;
        }
    }

    // The scene's UIRoot: an EventSystem and a UIManager with its layers and these screen prefabs.
    private static void NewUIManager(params GameObject[] prefabs)
    {
        new GameObject("EventSystem").AddComponent<EventSystem>();
        var root = new GameObject("UIRoot", typeof(RectTransform));
        root.SetActive(false);
        var ui = root.AddComponent<UIManager>();
        ui.layerSource = new GameObject("Layer", typeof(RectTransform));
        ui.layerSource.transform.SetParent(root.transform, false);
        ui.screens.AddRange(prefabs);
        root.SetActive(true);
    }

    private static bool IsRunning(State s)
    {
        return s != null && s.stateStatus == State.StateStatus.Running;
    }

    private static GameObject Find(Component c, string name)
    {
        return GameObjectUtils.FindByName(c.gameObject, name);
    }

    // The prefab as the scene holds it: inactive (an asset), named as its UIManager.Screen entry,
    // with the labels and buttons PopupGeneral looks up by name.
    private static GameObject PopupGeneralPrefab()
    {
        var assets = new GameObject("Assets");
        assets.SetActive(false);
        var go = Child(assets, "PopupGeneral");
        go.AddComponent<PopupGeneral>();
        Child(go, "HeadingLabel").AddComponent<TextMeshProUGUI>();
        Child(go, "PopupText").AddComponent<TextMeshProUGUI>();
        foreach (string name in new[] { "Button1", "Button2", "Button3" })
        {
            var button = Child(go, name);
            button.AddComponent<Button>();
            Child(button, "Label").AddComponent<TextMeshProUGUI>();
        }
        return go;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    // Records its steps, as a game phase or screen overrides them (base first).
    private class Probe : State
    {
        public List<string> log;
        public int closingFrames;
        public bool failStarting;
        public int updates;

        private void Log(string step)
        {
            if (log != null) log.Add(GetType().Name + ":" + step);
        }

        public override IEnumerator PreStart() { yield return base.PreStart(); Log("PreStart"); }

        public override IEnumerator Starting()
        {
            yield return base.Starting();
            Log("Starting");
            if (failStarting) throw new InvalidOperationException("broken step");
        }

        public override IEnumerator PostStart() { yield return base.PostStart(); Log("PostStart"); }

        public override void Activated() { base.Activated(); Log("Activated"); }

        public override void UpdateState()
        {
            base.UpdateState();
            updates++;
            if (stateStatus != StateStatus.Running) Log("UpdateState while " + stateStatus);
        }

        public override IEnumerator PreClose() { yield return base.PreClose(); Log("PreClose"); }

        public override IEnumerator Closing()
        {
            yield return base.Closing();
            Log("Closing");
            for (int i = 0; i < closingFrames; i++) yield return null;
        }

        public override IEnumerator PostClose() { yield return base.PostClose(); Log("PostClose"); }
    }

    private class Outer : Probe { }
    private class Inner : Probe { }
    private class Next : Probe { }
}
