using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// The race point's dialog. The start button's click, once its PaymentButton accepts it, raises
/// onStartButtonClick.
/// </summary>
public class RaceInfoHolder : MonoBehaviour
{
    public Text raceNameText;
    public Image previewImage;
    public Text costText;

    [Space]
    public GameObject lapsObject;
    public Text lapsText;

    [Space]
    public Text rateCostText;
    public GameObject rateCostObject;

    [Space]
    public PaymentButton paymentButton;
    public GameObject startButton;

    [Space]
    public GameObject lockedObject;
    public Text lockTimerText;

    [Space]
    public UnityEvent onStartButtonClick;

    void Awake()
    {
        paymentButton.onPaymentAccepted.AddListener(onStartButtonClick.Invoke);
    }
}
