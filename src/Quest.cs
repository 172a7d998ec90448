/*
 * Tracks whether one quest is complete, stores that flag in PlayerPrefs under a key built from
 * questId, and reports changes through UnityEvents. OnEnable restores the stored state: a
 * completed quest fires onQuestComplete and jumps its stage counter to completePartId, unless
 * showImmediately is set. Otherwise onInitialize fires and the stages start over. Stages must then
 * be completed strictly in order through OnQuestStageComplete. Each CompleteQuest overload sends
 * an analytics event and then stores completion, which fires onQuestComplete and then
 * onQuestCompleteFirstly.
 */
using Analytics;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class Quest : MonoBehaviour
{
    const int QUEST_NOT_COMPLETE = 0;
    const int QUEST_COMPLETE = 1;

    const int STAGE_NONE = -1;

    public int questId;
    public int completePartId;

    /// <summary>
    /// Show events immediately even if quest was complete
    /// </summary>
    public bool showImmediately = false;

    [Space]
    public UnityEvent onInitialize;
    public UnityEvent onQuestCompleteFirstly;
    public UnityEvent onQuestComplete;

    [Header("Stages")]
    public UnityEvent[] onStageComplete;
    public UnityEvent[] onStageCompleteFail;

    [Space]
    public FlurryEvent analyticEvent = FlurryEvent.CAR_QUEST_COMPLETED;

    /// <summary>
    /// Highest stage id completed in order. STAGE_NONE (-1) means no stage is done yet, so stage 0
    /// is the next one accepted.
    /// </summary>
    int completedStage = STAGE_NONE;

    string PrefsTag
    {
        get
        {
            // For example, questId 7 gives the key "quest:7_complete", so Quest components that
            // share an id also share one stored flag.
            return string.Format("quest:{0}_complete", questId);
        }
    }

    protected virtual void OnEnable()
    {
        // With showImmediately set, the stored flag is ignored and the quest starts from
        // onInitialize as if it had never been completed.
        if (PlayerPrefs.GetInt(PrefsTag, QUEST_NOT_COMPLETE) == QUEST_COMPLETE && !showImmediately)
        {
            // A restored quest counts as having passed completePartId, so OnQuestStageComplete
            // will then accept only completePartId + 1.
            completedStage = completePartId;

            onQuestComplete.Invoke();
        }
        else
        {
            completedStage = STAGE_NONE;

            onInitialize.Invoke();
        }
        // A listener is added on every enable, after the Invoke above. Each enable therefore adds
        // one more log line per completion, and the restore call itself does not log.
        onQuestComplete.AddListener(() => 
        {
            Debug.Log(string.Format("Quest {0} Completed!",questId));
        });
    }

    public virtual void OnQuestStageComplete(int id)
    {
        // Ids outside onStageComplete are dropped without any log or fail event.
        if (id >= 0 && id < onStageComplete.Length)
        {
            // Only the next stage is accepted. With completedStage 1, id 2 succeeds, while ids 1
            // and 3 log and fire their fail event.
            if (id != (completedStage + 1))
            {
                Debug.Log(string.Format("Quest {0} part:{1} cannot complete! Current stage {2}",questId, id,completedStage));
                // onStageCompleteFail may be shorter than onStageComplete; a rejected id past its
                // end is only logged.
                if (id >= 0 && id < onStageCompleteFail.Length)
                    onStageCompleteFail[id].Invoke();
                return;
            }
            else
            {
                completedStage = id;

                onStageComplete[id].Invoke();
            }
        }
    }

    public virtual void CompleteQuest(string arg)
    {
        AnalyticsEventTracker.Track(analyticEvent, new KeyValuePair<string, string>("name", arg));

        CompleteQuestFirstly();
    }

    public virtual void CompleteQuest(CarDataHolder cdh)
    {
        // A null or destroyed holder skips analytics, but the quest is still completed.
        if (cdh)
        {
            AnalyticsEventTracker.Track(analyticEvent, new KeyValuePair<string, string>("name", cdh.carName));
        }

        CompleteQuestFirstly();
    }

    public virtual void CompleteQuest()
    {
        AnalyticsEventTracker.Track(analyticEvent);

        CompleteQuestFirstly();
    }

    protected virtual void CompleteQuestFirstly()
    {
        // This runs on every CompleteQuest call, whether or not the quest was already stored as
        // complete. onQuestComplete fires inside SetQuestComplete, before onQuestCompleteFirstly.
        SetQuestComplete(true);

        onQuestCompleteFirstly.Invoke();
    }

    public virtual void SetQuestComplete(bool value)
    {
        // Passing false clears the stored flag and fires onInitialize, but completedStage keeps
        // its current value.
        PlayerPrefs.SetInt(PrefsTag, value ? QUEST_COMPLETE : QUEST_NOT_COMPLETE);

        if (value)
            onQuestComplete.Invoke();
        else
            onInitialize.Invoke();
    }
}
