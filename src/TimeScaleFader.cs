using UnityEngine;
using System.Collections;

public class TimeScaleFader : MonoBehaviour {

	private float targetValue;
	private float startValue = 1;

	public void Fade( float target ) {

		// Reset restores the speed captured by the most recent Fade call.
		startValue = Time.timeScale;
		targetValue = target;
		StartCoroutine( UpdateFade() );
	}

	public void Reset() {

		Time.timeScale = startValue;
	}

	IEnumerator UpdateFade() {

		// Each step moves by the full gap times deltaTime, so the change rate stays constant, and
		// never past the target.
		Time.timeScale = Mathf.MoveTowards( Time.timeScale, targetValue, Mathf.Abs( targetValue - startValue ) * Time.deltaTime );

		yield return new WaitForSeconds( Time.deltaTime );

		// The fade stops within 0.001 of the target, then snaps exactly onto it.
		if ( Mathf.Abs( targetValue - Time.timeScale ) > 0.001f ) {
			StartCoroutine( UpdateFade() );

		} else {
			Time.timeScale = targetValue;
		}
	}
}
