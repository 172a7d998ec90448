/*
 * Adds a remaining-time text field and a color state, hidden from the inspector, to a
 * DialogHolder.
 */
using UnityEngine;
using UnityEngine.UI;

public class TimeDialogHolder : DialogHolder {

	public Text timeRemainingText;
	[HideInInspector]
	public AvailableColors.ColorState colorState;

	
	
}
