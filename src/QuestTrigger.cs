/*
 * Tags a collider's object with a Quest, so that trigger invokers can match it by questId.
 */
using UnityEngine;

public class QuestTrigger : MonoBehaviour
{
    public Quest quest;
}
