/*
 * Checks quest progress, quest triggers and localisation. `Quest` runs its stage events only in
 * order, reports completion, saves it under the quest id and replays it when re-enabled.
 * `QuestTriggerInvoker` forwards trigger enter and exit only for colliders tied to its own quest,
 * and `QuestPart` reports its ids to subscribers. `LangManager` detects the system language once,
 * keeps a chosen language across instances, falls back to English for missing texts and can load a
 * default file from Resources.
 */
using RALNEDEX.Locale;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

public class QuestTests : WorldTest
{
    [Fact]
    public void QuestStagesCompleteOnlyInOrderAndCompletionIsSavedAndReplayed()
    {
        var log = new List<string>();
        var quest = Add<Quest>("quest", q =>
        {
            q.questId = 7; q.completePartId = 1;
            q.onStageComplete = new[] { new UnityEvent(), new UnityEvent() };
            q.onStageCompleteFail = new[] { new UnityEvent(), new UnityEvent() };
            for (int i = 0; i < 2; i++)
            {
                string n = i.ToString();
                q.onStageComplete[i].AddListener(() => log.Add("stage" + n));
                q.onStageCompleteFail[i].AddListener(() => log.Add("fail" + n));
            }
            q.onInitialize.AddListener(() => log.Add("init"));
            q.onQuestCompleteFirstly.AddListener(() => log.Add("first"));
            q.onQuestComplete.AddListener(() => log.Add("complete"));
        });

        // Stage 1 before stage 0 fires its fail event; after stage 0, stage 1 succeeds. Stage 5
        // has no event and adds nothing to the log.
        quest.OnQuestStageComplete(1);
        quest.OnQuestStageComplete(0);
        quest.OnQuestStageComplete(1);
        quest.OnQuestStageComplete(5);
        string printed = Printed(() => quest.CompleteQuest("Taxi"));
        // Initialisation ran when the quest was added, and the first-completion event fires after
        // the general one.
        Assert.Equal(new[] { "init", "fail1", "stage0", "stage1", "complete", "first" }, log);
        Assert.Contains("Flurry: CAR_QUEST_COMPLETED name=Taxi", printed);
        Assert.Equal(1, PlayerPrefs.GetInt("quest:7_complete"));

        // Re-enabling a completed quest replays only `onQuestComplete`, not the first-time event
        // or initialisation.
        log.Clear();
        quest.enabled = false;
        quest.enabled = true;
        Assert.Equal(new[] { "complete" }, log);
    }

    [Fact]
    public void QuestTriggerInvokerPassesOnlyTheQuestsOwnTriggers()
    {
        var quest = Add<Quest>("quest", q => q.questId = 3);
        var other = Add<Quest>("other", q => q.questId = 4);
        int entered = 0, left = 0;
        var invoker = Add<QuestTriggerInvoker>("invoker", i =>
        {
            i.quest = quest;
            i.onEnter.AddListener(() => entered++);
            i.onExit.AddListener(() => left++);
        });
        // Makes a collider that carries a `QuestTrigger` only when a quest is given.
        Collider Trigger(Quest q)
        {
            var c = Obj("collider").AddComponent<Collider>();
            if (q) c.gameObject.AddComponent<QuestTrigger>().quest = q;
            return c;
        }

        // Triggers for another quest or with no `QuestTrigger` are ignored; only the quest's own
        // trigger counts, for enter and exit alike.
        invoker.SendMessage("OnTriggerEnter", Trigger(other));
        invoker.SendMessage("OnTriggerEnter", Trigger(null));
        Assert.Equal(0, entered);
        var own = Trigger(quest);
        invoker.SendMessage("OnTriggerEnter", own);
        invoker.SendMessage("OnTriggerExit", own);
        Assert.Equal(1, entered);
        Assert.Equal(1, left);
    }

    [Fact]
    public void QuestPartTellsItsSubscribersItsIds()
    {
        var part = Add<QuestPart>("part", p => { p.questId = 2; p.partId = 5; });
        int quest = 0, id = 0;
        part.onQuestPartComplete += (q, p) => { quest = q; id = p; };
        part.OnQuestPartComplete();
        Assert.Equal(2, quest);
        Assert.Equal(5, id);
    }

    [Fact]
    public void LangManagerDetectsTheLanguageOnceKeepsTheChoiceAndFallsBack()
    {
        var settings = ScriptableObject.CreateInstance<LocalizationSettings>();
        // The settings list both languages, so the Russian system language can be used.
        settings.languages = new List<SystemLanguage> { SystemLanguage.English, SystemLanguage.Russian };
        Resources.Register(LocalizationSettings.SETTINGS_PATH, settings);
        Application.systemLanguage = SystemLanguage.Russian;
        var file = new TextAsset("<lang><text id='play'><English>Play</English><Russian>Igrat</Russian></text>"
            + "<text id='quit'><English>Quit</English></text></lang>");
        var changes = new List<SystemLanguage>();
        OnLanguageChanged handler = l => changes.Add(l);
        LangManager.onLanguageChanged += handler;
        try
        {
            var lang = Add<LangManager>("lang", l => l.langFile = file);
            // Adding the manager detects Russian and raises one language change. "quit" has no
            // Russian text and falls back to English.
            Assert.Equal(new[] { SystemLanguage.Russian }, changes);
            Assert.Equal("Igrat", lang.Get("play"));
            Assert.Equal("Quit", lang.Get("quit"));

            lang.ChangeLanguage(SystemLanguage.English);
            Assert.Equal("Play", lang.Get("play"));
            // A second manager destroys itself within a frame, so the first stays the instance.
            var second = Add<LangManager>("second", l => l.langFile = file);
            FrameLoop.Step();
            Assert.False(second);
            Assert.Same(lang, LangManager.Instance);

            Object.Destroy(lang.gameObject);
            FrameLoop.Step();
            // A new manager after the first is gone keeps the chosen English and raises no change,
            // so the count stays at 2.
            Add<LangManager>("third", l => l.langFile = file);
            Assert.Equal(SystemLanguage.English, LangManager.CurrentLanguage);
            Assert.Equal(2, changes.Count);

            // `Reset` returns to the detected system language.
            LangManager.Reset();
            Assert.Equal(SystemLanguage.Russian, LangManager.CurrentLanguage);
        }
        finally
        {
            LangManager.onLanguageChanged -= handler;
        }
    }

    [Fact]
    public void LangManagerFallsBackToTheDefaultLangFileInResources()
    {
        var lang = Add<LangManager>("lang");
        // With no file set and none in Resources, lookups give null.
        Assert.Null(lang.Get("play"));

        Resources.Register(LangManager.DEFAULT_LANG_FILE_NAME, new TextAsset("<lang><text id='play'><English>Play</English></text></lang>"));
        Assert.True(lang.LoadLangFile());
        Assert.Equal("Play", lang.Get("play"));
    }
}
