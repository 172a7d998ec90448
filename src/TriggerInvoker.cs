/*
 * Relays each trigger enter, exit and stay message from Unity's physics to its matching
 * UnityEvent, without passing the collider on to the listeners.
 */
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Turns the physics trigger messages into events.
/// </summary>
public class TriggerInvoker : MonoBehaviour
{
    public UnityEvent onEnter;
    public UnityEvent onExit;
    public UnityEvent onStay;

    protected virtual void OnTriggerEnter(Collider c)
    {
        onEnter.Invoke();
    }

    protected virtual void OnTriggerExit(Collider c)
    {
        onExit.Invoke();
    }

    protected virtual void OnTriggerStay(Collider c)
    {
        onStay.Invoke();
    }
}
