using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class ComponentTests : EngineTest
{
    /// <summary>
    /// Adds a RectTransform only when rect is set, as the raycast test needs rects it can size and
    /// hit. Parents without keeping world position. An inactive object lets a test fill a
    /// component's fields before it is activated.
    /// </summary>
    static GameObject Go(string name, Transform parent = null, bool active = true, bool rect = false)
    {
        var g = rect ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        g.transform.SetParent(parent, false);
        g.SetActive(active);
        return g;
    }
    static T Add<T>(string name) where T : Component => Go(name).AddComponent<T>();
    static void Frame() => Engine.Step(1f / 60f);
    /// <summary>
    /// Steps 1/60 s frames for the span and reads the value after each, returning the lowest and
    /// highest. A 1.2 s span gives about 72 samples; a zero span returns float.MaxValue and
    /// float.MinValue untouched.
    /// </summary>
    static (float lo, float hi) Range(Func<float> value, float seconds)
    {
        float lo = float.MaxValue, hi = float.MinValue;
        for (float t = 0; t < seconds; t += 1f / 60f) { Frame(); lo = Math.Min(lo, value()); hi = Math.Max(hi, value()); }
        return (lo, hi);
    }

    [Fact]
    public void TabGroupShowsTheSelectedTabAndColoursItsButton()
    {
        // Built inactive so both arrays and selectedIndex are set before the TabGroup is first
        // activated below.
        var root = Go("tabs", active: false);
        var tabs = root.AddComponent<TabGroup>();
        tabs.buttons = new Button[2]; tabs.contents = new GameObject[2];
        for (int i = 0; i < 2; i++)
        {
            tabs.buttons[i] = Go("tab" + i, root.transform).AddComponent<Button>();
            tabs.buttons[i].targetGraphic = tabs.buttons[i].gameObject.AddComponent<Image>();
            tabs.contents[i] = Go("content" + i, root.transform);
        }
        tabs.selectedIndex = 1;
        root.SetActive(true);
        // The expected colours come from the button's ColorBlock, the stub default: the selected
        // tab is white (normalColor) and the other is 0.78 grey at half alpha (disabledColor).
        var colors = tabs.buttons[0].colors;
        void Selected(int i)
        {
            for (int k = 0; k < 2; k++)
                Assert.Equal((k == i, k == i ? colors.normalColor : colors.disabledColor), (tabs.contents[k].activeSelf, tabs.buttons[k].targetGraphic.color));
        }
        Selected(1);
        DeviceConsole.Execute("click tab0");
        Selected(0);
    }

    [Fact]
    public void ToggleButtonClickFlipsSwapsSpritesAndRaises()
    {
        var toggle = Add<ToggleButton>("toggleSound");
        var icon = Go("icon", toggle.transform).AddComponent<Image>();
        Sprite onSprite = new Sprite(), offSprite = new Sprite();
        toggle.toggleSpriteData = new[] { new ToggleSpriteData { target = icon, onSprite = onSprite, offSprite = offSprite } };
        var raised = new List<bool>();
        toggle.onToggleValueChanged.AddListener(raised.Add);
        Frame();
        DeviceConsole.Execute("click toggleSound");
        Assert.True(toggle.isOn);
        Assert.Same(onSprite, icon.sprite);
        DeviceConsole.Execute("click toggleSound");
        Assert.False(toggle.isOn);
        Assert.Same(offSprite, icon.sprite);
        Assert.Equal(new[] { true, false }, raised);
    }

    [Fact]
    public void ScaleOnHoverScalesUpOnEnterAndBackOnExit()
    {
        var hover = Add<ScaleOnHover>("btn");
        Frame();
        // No EventTrigger is added here, so it comes from ScaleOnHover after a frame; the test
        // invokes the enter and exit callbacks directly instead of raycasting a pointer.
        var triggers = hover.GetComponent<EventTrigger>().triggers;
        void Pointer(EventTriggerType id) => triggers.Single(e => e.eventID == id).callback.Invoke(new PointerEventData());
        Pointer(EventTriggerType.PointerEnter);
        RunFor(0.05f);
        // Midway through the tween the scale lies between 1.01 and 1.2. By 0.15 s after entering
        // it has settled at 1.1, and 0.15 s after exit it is back at 1.
        Assert.InRange(hover.transform.localScale.x, 1.01f, 1.2f);
        RunFor(0.1f);
        Assert.True(hover.transform.localScale == Vector3.one * 1.1f);
        Pointer(EventTriggerType.PointerExit);
        RunFor(0.15f);
        Assert.True(hover.transform.localScale == Vector3.one);
    }

    [Fact]
    public void FrameAnimatorPlaysLoopsOrStopsOnTheLastFrame()
    {
        var img = Add<Image>("anim");
        var anim = img.gameObject.AddComponent<FrameAnimator>();
        var sprites = anim.sprites = new[] { new Sprite(), new Sprite(), new Sprite() };
        // Before Play the first sprite stays even after 0.3 s. After Play, 0.25 s reaches the
        // third sprite and 0.35 s has wrapped to the first, so by default it loops.
        RunFor(0.3f);
        Assert.Same(sprites[0], img.sprite);
        anim.Play();
        RunFor(0.25f);
        Assert.Same(sprites[2], img.sprite);
        RunFor(0.1f);
        Assert.Same(sprites[0], img.sprite);
        anim.loop = false;
        anim.Play(restart: true);
        RunFor(0.45f);
        Assert.Same(sprites[2], img.sprite);
        Assert.False(anim.isPlaying);
    }

    [Fact]
    public void CutoutMaskUIPassesClicksThroughHolesAndMutesTheMaskGraphic()
    {
        // The mask is centred at (540, 960) and the 1080 by 1920 overlay sits on it, so with a
        // null camera the overlay covers 0..1080 by 0..1920. It stays inactive until the private
        // hole list is set by reflection.
        var mask = Go("mask", active: false, rect: true);
        mask.transform.position = new Vector3(540, 960);
        var maskImage = mask.AddComponent<Image>();
        mask.AddComponent<Mask>();
        var cutoutGo = Go("overlay", mask.transform, rect: true);
        ((RectTransform)cutoutGo.transform).sizeDelta = new Vector2(1080, 1920);
        var cutout = cutoutGo.AddComponent<CutoutMaskUI>();
        var hole = Go("hole", rect: true).transform;
        hole.position = new Vector3(100, 100);
        typeof(CutoutMaskUI).GetField("raycastPassThroughRects", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(cutout, new[] { (RectTransform)hole });
        mask.SetActive(true);
        // Enabling the cutout switches raycasts off on the mask's own Image, and disabling it at
        // the end switches them back on.
        Assert.False(maskImage.raycastTarget);
        // (560, 980) and (900, 1500) lie on the overlay away from the hole and are hit. (110, 90)
        // is 10 units from the hole's centre at (100, 100), so the click passes through.
        Assert.True(cutout.Raycast(new Vector2(560, 980), null));
        Assert.False(cutout.Raycast(new Vector2(110, 90), null));
        Assert.True(cutout.Raycast(new Vector2(900, 1500), null));
        Assert.Same(cutout.materialForRendering, cutout.materialForRendering);
        cutout.enabled = false;
        Assert.True(maskImage.raycastTarget);
    }

    [Fact]
    public void BlinkersRunAlphaBetweenFromAndTo()
    {
        var text = Add<TextMeshProUGUI>("text");
        var tb = text.gameObject.AddComponent<TextBlinker>();
        (tb.from, tb.to) = (0.2f, 0.8f);
        // No Image is added here, so ImageBlinker brings the one read below. Its range is given
        // downwards, 0.9 to 0.3, with a 0.25 s duration.
        var ib = Add<ImageBlinker>("image");
        (ib.from, ib.to, ib.duration) = (0.9f, 0.3f, 0.25f);
        var image = ib.GetComponent<Image>();
        var (lo, hi) = Range(() => text.color.a, 1.2f);
        // In each span the alpha must come within 0.01 of both ends without passing either, for
        // the upward and the reversed range alike.
        Assert.True(lo is >= 0.2f and < 0.21f && hi is <= 0.8f and > 0.79f);
        (lo, hi) = Range(() => image.color.a, 0.6f);
        Assert.True(lo is >= 0.3f and < 0.31f && hi is <= 0.9f and > 0.89f);
    }

    [Fact]
    public void TextColorFlashCyclesBetweenItsColours()
    {
        var text = Add<TextMeshProUGUI>("countdown");
        text.gameObject.AddComponent<TextColorFlash>().duration = 4;
        Frame();
        // After one frame the colour is (1, 0.5, 0.5). Over the next 1.6 s green sweeps from under
        // 0.01 to over 0.99 while red stays 1.
        Assert.Equal(new Color(1, 0.5f, 0.5f), text.color);
        var (lo, hi) = Range(() => text.color.g, 1.6f);
        Assert.True(lo < 0.01f && hi > 0.99f && text.color.r == 1);
    }

    [Fact]
    public void LoadingTextGrowsDotsWithTimeThenStartsAgain()
    {
        var text = Add<TextMeshProUGUI>("loading");
        text.gameObject.AddComponent<LoadingTextTMP>().interval = 0.5f;
        // Select is lazy, so the RunFor calls run in turn only when ToArray enumerates it in the
        // assert. That gives reads at 0.25, 0.75, 1.25 and 1.75 s: a dot is added each 0.5 s
        // interval, and the text drops back after two.
        var seen = new[] { 0.25f, 0.5f, 0.5f, 0.5f }.Select(t => { RunFor(t); return text.text; });
        Assert.Equal(new[] { "Loading", "Loading.", "Loading..", "Loading" }, seen.ToArray());
    }

    [Fact]
    public void CopyTextFollowsItsOrigin()
    {
        var origin = Add<TextMeshProUGUI>("origin");
        origin.text = "12.5 RC";
        var copy = Add<TextMeshProUGUI>("copy");
        copy.gameObject.AddComponent<CopyTextTMP>().origin = origin;
        Frame();
        Assert.Equal("12.5 RC", copy.text);
        origin.text = "3.0 RC";
        Frame();
        Assert.Equal("3.0 RC", copy.text);
    }

    [Fact]
    public void CanvasGroupUtilsOverridesColoursOnlyWhenAsked()
    {
        var utils = Add<CanvasGroupUtils>("group");
        Graphic image = Add<Image>("image"), text = Add<TextMeshProUGUI>("text");
        utils.graphics = new[] { image, text };
        utils.overrideColor = new Color(0.2f, 0.4f, 0.6f, 0.5f);
        Frame();
        Assert.Equal(Color.white, image.color);
        utils.useOverrideColor = true;
        Frame();
        Assert.True(image.color == utils.overrideColor && text.color == utils.overrideColor);
    }

    [Fact]
    public void SetActiveOnEditorSwitchesItsTargetsInThePlayer()
    {
        // Each pass starts the targets in the state activeOnEditor names and expects the opposite
        // after a frame, since the tests run as the player.
        foreach (bool onEditor in new[] { true, false })
        {
            var set = Add<SetActiveOnEditor>("set");
            var target = Go("target", active: onEditor);
            var component = Go("holder", active: onEditor).AddComponent<Image>();
            (set.activeOnEditor, set.gameObjects, set.components) = (onEditor, new[] { target }, new Component[] { component });
            Frame();
            Assert.Equal((!onEditor, !onEditor), (target.activeSelf, component.gameObject.activeSelf));
        }
    }

    [Fact]
    public void RotateAroundTurnsAboutItsCentreAtItsSpeed()
    {
        var rot = Add<RotateAround>("spinner");
        (rot.axis, rot.speed, rot.center) = (new Vector3(0, 0, 1), 90, new Vector3(1, 0, 0));
        // The spinner starts at the origin, offset (-1, 0) from the centre (1, 0, 0). At 90
        // degrees a second about z, that offset turns to (0, -1) after 1 s, giving (1, -1, 0),
        // then to (1, 0), giving (2, 0, 0).
        Engine.Step(1f);
        Assert.True(rot.transform.position == new Vector3(1, -1, 0));
        Assert.Equal(90, rot.transform.eulerAngles.z, 2);
        Engine.Step(1f);
        Assert.True(rot.transform.position == new Vector3(2, 0, 0));
    }

    [Fact]
    public void StatCanvasShowsTheVersionOnce()
    {
        // Only the first StatCanvas has a version text. After a frame the first is still the
        // singleton, and the second has been destroyed, which the null comparison reports.
        var first = Add<StatCanvas>("StatCanvas");
        first.txtVersion = Go("txtVersion", first.transform).AddComponent<TextMeshProUGUI>();
        var second = Add<StatCanvas>("StatCanvas2");
        Frame();
        Assert.Equal("v 1.0", first.txtVersion.text);
        Assert.Same(first, StatCanvas.instance);
        Assert.True(second == null);
    }

    /// <summary>
    /// Set once the scenes are registered, so later tests in the same process skip registering them
    /// again.
    /// </summary>
    static bool registered;

    [Fact]
    public void SceneManagerUIHelperLoadsARegisteredScene()
    {
        if (!registered)
        {
            Program.RegisterScenes(false);   // build index 0 stays Intro whichever test registers first
            SceneManager.RegisterScene("ComponentTestsScene", () => new GameObject("builtByScene"));
        }
        registered = true;
        var helper = Add<SceneManagerUIHelper>("helper");
        helper.LoadScene("ComponentTestsScene");
        Assert.Equal("ComponentTestsScene", SceneManager.GetActiveScene().name);
        Assert.Contains(Engine.GameObjects, g => g.name == "builtByScene");
        Assert.True(helper == null);
    }

    [Fact]
    public void TeamEffectsTurnTheCameraAndStretchZoomsOutThenBouncesBack()
    {
        var camGo = new GameObject("Main Camera") { tag = "MainCamera" };
        camGo.transform.position = new Vector3(0, -2, -10);
        var fx = camGo.AddComponent<CameraEffects>();
        var cam = camGo.GetComponent<Camera>();
        var field = Go("FieldMarkings").transform;
        field.localScale = new Vector3(2, 3, 1);
        Add<TeamSpecificEffects>("TeamSpecificEffects").flipY = new[] { field };
        // Blue turns the camera 180 degrees about z, mirrors its y from -2 to 2 and negates the
        // field's y scale (3 to -3); Red restores all three.
        TeamSpecificEffects.instance.SetTeamSpecificEffects(Team.Blue);
        Assert.Equal(180, camGo.transform.eulerAngles.z, 2);
        Assert.True(camGo.transform.position == new Vector3(0, 2, -10) && field.localScale == new Vector3(2, -3, 1));
        TeamSpecificEffects.instance.SetTeamSpecificEffects(Team.Red);
        Assert.Equal(0, camGo.transform.eulerAngles.z, 2);
        Assert.True(camGo.transform.position == new Vector3(0, -2, -10) && field.localScale == new Vector3(2, 3, 1));
        // A 0.5 stretch held for 1 s settles orthographicSize at 7.5. After release, within 0.5 s
        // it dips below 4.95 but not under 3, then ends at 5.
        fx.SetStretchFactor(0.5f);
        RunFor(1f);
        Assert.Equal(7.5f, cam.orthographicSize, 2);
        fx.ReleaseStretchFactor();
        var (lo, _) = Range(() => cam.orthographicSize, 0.5f);
        Assert.InRange(lo, 3f, 4.95f);
        Assert.Equal(5f, cam.orthographicSize, 4);
    }

    [Fact]
    public void DevOptionItemTypedValuesMoveTheSliderAndRaiseOnChanged()
    {
        var go = Go("DevOptionItem", active: false);
        var item = go.AddComponent<DevOptionItem>();
        Scenes.Fill(item, go.transform);
        go.SetActive(true);
        item.Setup("Power", 0, 10, 5);
        var changes = new List<float>();
        item.OnChanged += changes.Add;
        DeviceConsole.Execute("type inputValue 8");
        // The typed 8 moves the slider and raises OnChanged. The non-numeric text is ignored: the
        // value stays 8 and no event is raised.
        DeviceConsole.Execute("type inputValue abc");
        Assert.Equal(8f, item.slider.value);
        // Lowering the maximum to 6 clamps the value from 8 to 6, rewrites the input text to match
        // and raises OnChanged with 6.
        DeviceConsole.Execute("type inputMax 6");
        Assert.Equal((6f, "6"), (item.slider.value, item.inputValue.text));
        Assert.Equal(new[] { 8f, 6f }, changes);
    }
}
