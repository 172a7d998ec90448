using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// A button that goes on only when the player's balance covers its cost. It takes no money.
/// </summary>
[RequireComponent(typeof(Button))]
public class PaymentButton : MonoBehaviour
{
    public int cost;
    public PlayerMoney money;

    public UnityEvent onPaymentAccepted;

    void Awake()
    {
        GetComponent<Button>().onClick.AddListener(OnClick);
    }

    public void OnClick()
    {
        if (money.Money >= cost)
        {
            onPaymentAccepted.Invoke();
        }
    }
}
