/*
 * Reports that one part of a quest is done: it logs the event and then raises onQuestPartComplete
 * with its questId and partId, if any handler is subscribed.
 */
using UnityEngine;

public class QuestPart : MonoBehaviour
{
    public int questId;
    public int partId;

    public event QuestPartDelegate onQuestPartComplete;

    public void OnQuestPartComplete()
    {
        Debug.Log(string.Format("Quest part {0} of quest:{1} Completed!", partId, questId));

        if (onQuestPartComplete != null)
            onQuestPartComplete(questId, partId);
    }
}
