/*
 * Pulses the attached Image endlessly with a relative DOTween scale yoyo of one second per leg;
 * Pause halts it.
 */
using DG.Tweening;
using UnityEngine;

public class GuiDoScale : MonoBehaviour 
{
    RectTransform rectTransform;

    public Vector3 scale;

    void Start () 
    {
        rectTransform = GetComponent<UnityEngine.UI.Image>().rectTransform;

        rectTransform.DOScale(scale, 1).SetRelative(true).SetLoops(-1, LoopType.Yoyo);
    }

    public void Pause()
    {
        rectTransform.DOPause();
    }
}
