/*
 * Passes trigger enter, stay and exit on to the base TriggerInvoker only for a collider whose
 * QuestTrigger points at a quest with this invoker's questId. A collider without a QuestTrigger is
 * ignored, as is any case where either quest reference is unset.
 */
using UnityEngine;

public class QuestTriggerInvoker : TriggerInvoker
{
    [Header("Quest")]
    public Quest quest;

    protected override void OnTriggerEnter(Collider c)
    {
        QuestTrigger qt = c.GetComponent<QuestTrigger>();

        // The match compares ids, not references, so two separate Quest components with equal
        // questId values still match.
        if (qt != null && qt.quest && quest && qt.quest.questId == quest.questId)
        {
            base.OnTriggerEnter(c);
        }
    }

    protected override void OnTriggerExit(Collider c)
    {
        QuestTrigger qt = c.GetComponent<QuestTrigger>();

        if (qt != null && qt.quest && quest && qt.quest.questId == quest.questId)
        {
            base.OnTriggerExit(c);
        }
    }

    protected override void OnTriggerStay(Collider c)
    {
        QuestTrigger qt = c.GetComponent<QuestTrigger>();

        if (qt != null && qt.quest && quest && qt.quest.questId == quest.questId)
        {
            base.OnTriggerStay(c);
        }
    }
}
