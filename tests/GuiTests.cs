/*
 * Drives the GUI behaviours on the stubbed Unity classes and checks button colors, active flags,
 * scale, Time.timeScale, texts and event listeners. Each test builds objects with the base class's
 * helpers, usually steps one frame, then advances simulated time with FrameLoop.Run or RunUntil;
 * times add up across calls.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class GuiTests : WorldTest
{
    /// <summary>
    /// Off is a gray unlike both lit colors, so each color check tells the three states apart.
    /// </summary>
    static readonly Color Off = new Color(0.5f, 0.5f, 0.5f), Turn = Color.yellow, Emergency = Color.red;

    [Fact]
    public void GuiController3StartsWithLightsOffShowsTheSelectorLaterAndPauses()
    {
        var selector = Obj("selector");
        selector.SetActive(false);
        var help = Obj("help").AddComponent<HelpMaterial>();
        var gui = Add<GuiController3>("gui", g =>
        {
            g.mainCanvas = Obj(); g.btnPause = Obj(); g.pauseGui = Obj(); g.sirenBtn = Obj();
            g.enterCarGUI = Obj(); g.exitCarGUI = Obj(); g.enterServiceButton = Obj().AddComponent<Button>();
            g.emergencyBtn = Image(); g.leftLightBtn = Image(); g.rightLightBtn = Image(); g.frontLightBtn = Image();
            g.inactiveBtnColor = Off; g.turnLightBtnColor = Turn; g.emergencyBtnColor = Emergency;
            g.helpMat = help; g.selectControlGui = selector; g.delayTime = 1f;
        });

        FrameLoop.Step();
        Assert.Equal(Off, gui.leftLightBtn.color);
        Assert.False(help.enabled);
        Assert.False(gui.sirenBtn.activeSelf);
        // Hidden at 0.5 s, shown by 1.1 s (0.5 + 0.6): the checks bracket the 1 s delayTime.
        FrameLoop.Run(0.5f);
        Assert.False(selector.activeSelf);
        FrameLoop.Run(0.6f);
        Assert.True(selector.activeSelf);

        gui.Pause(true);
        Assert.False(gui.btnPause.activeSelf);
        Assert.True(gui.pauseGui.activeSelf);
        gui.Pause(false);
        Assert.True(gui.btnPause.activeSelf);
        Assert.False(gui.pauseGui.activeSelf);
    }

    [Fact]
    public void GuiController3LightTogglesExcludeEachOther()
    {
        var gui = Obj().AddComponent<GuiController3>();
        gui.emergencyBtn = Image(); gui.leftLightBtn = Image(); gui.rightLightBtn = Image();
        // No frame is stepped here, so the buttons start gray only through this chained
        // assignment.
        gui.inactiveBtnColor = gui.emergencyBtn.color = gui.leftLightBtn.color = gui.rightLightBtn.color = Off;
        gui.turnLightBtnColor = Turn; gui.emergencyBtnColor = Emergency;

        gui.LeftLightPressed();
        Assert.Equal(Turn, gui.leftLightBtn.color);
        // Only the last pressed light is expected to stay lit; a second emergency press turns it
        // off.
        gui.RightLightPressed();
        Assert.Equal(Turn, gui.rightLightBtn.color);
        Assert.Equal(Off, gui.leftLightBtn.color);
        gui.EmergencyPressed();
        Assert.Equal(Emergency, gui.emergencyBtn.color);
        Assert.Equal(Off, gui.rightLightBtn.color);
        gui.EmergencyPressed();
        Assert.Equal(Off, gui.emergencyBtn.color);
    }

    [Fact]
    public void GuiDoScalePulsesThereAndBackUntilPaused()
    {
        var pulse = Add<GuiDoScale>("pulse", p => { p.gameObject.AddComponent<Image>(); p.scale = new Vector3(1, 1, 1); });
        FrameLoop.Step();

        // One leg takes about 1 s: near twice the base at 1 s, about 1.5 at 1.5 s, near 1 at 2 s.
        FrameLoop.Run(1f);
        Assert.InRange(pulse.transform.localScale.x, 1.9f, 2f);
        FrameLoop.Run(0.5f);
        Assert.InRange(pulse.transform.localScale.x, 1.4f, 1.6f);
        FrameLoop.Run(0.5f);
        Assert.InRange(pulse.transform.localScale.x, 1f, 1.1f);

        // Pausing mid-leg means any further movement would show in the check a second later.
        FrameLoop.Run(0.5f);
        pulse.Pause();
        float held = pulse.transform.localScale.x;
        FrameLoop.Run(1f);
        Assert.Equal(held, pulse.transform.localScale.x);
    }

    [Fact]
    public void TimeScaleFaderFadesToTheTargetAndResetRestores()
    {
        var fader = Add<TimeScaleFader>("fader");
        FrameLoop.Step();
        fader.Fade(0.3f);
        // Exact equality: the fader must land on the target itself.
        Assert.True(FrameLoop.RunUntil(() => Time.timeScale == 0.3f, 10f, 1 / 60f));
        fader.Fade(1f);
        Assert.True(FrameLoop.RunUntil(() => Time.timeScale == 1f, 10f, 1 / 60f));

        // Reset restores 0.3, the first target, not the latest 1.
        fader.Reset();
        Assert.Equal(0.3f, Time.timeScale);
    }

    [Fact]
    public void RaceGuiResetClearsTextsAndTheExitClickReachesTheCurrentListener()
    {
        int resets = 0, oldClicks = 0, clicks = 0;
        var gui = Add<RaceGUI>("race gui", g =>
        {
            g.timerText = Text(); g.detailText = Text();
            g.timerText.text = "01:00"; g.detailText.text = "1 / 3";
            g.onReset.AddListener(() => resets++);
        });
        // Add returns with the callback's texts blanked and onReset fired once, so the reset runs
        // after that callback.
        Assert.Equal("", gui.timerText.text);
        Assert.Equal("", gui.detailText.text);
        Assert.Equal(1, resets);

        gui.onExitButtonClick.AddListener(() => oldClicks++);
        // The first listener is dropped, so the click reaches only the later one.
        gui.onExitButtonClick.RemoveAllListeners();
        gui.onExitButtonClick.AddListener(() => clicks++);
        gui.OnExitButtonClick();
        Assert.Equal(0, oldClicks);
        Assert.Equal(1, clicks);
    }
}
