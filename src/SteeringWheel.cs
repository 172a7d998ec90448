using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// The on-screen steering wheel. Dragging around its centre turns it up to maxAngle either way;
/// released, it is straight again.
/// </summary>
public class SteeringWheel : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    public float maxAngle = 180f;

    float angle;
    float pointerAngle;

    /// <summary>
    /// -1 is full left and 1 full right.
    /// </summary>
    public float GetInput()
    {
        return angle / maxAngle;
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        pointerAngle = PointerAngle(eventData);
    }

    public void OnDrag(PointerEventData eventData)
    {
        float newAngle = PointerAngle(eventData);
        // Screen angles grow counterclockwise, and a clockwise turn steers right.
        angle = Mathf.Clamp(angle + Mathf.DeltaAngle(newAngle, pointerAngle), -maxAngle, maxAngle);
        pointerAngle = newAngle;
        transform.rotation = Quaternion.Euler(0f, 0f, -angle);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        angle = 0f;
        transform.rotation = Quaternion.identity;
    }

    float PointerAngle(PointerEventData eventData)
    {
        Vector2 offset = eventData.position - (Vector2)transform.position;
        return Mathf.Atan2(offset.y, offset.x) * Mathf.Rad2Deg;
    }
}
