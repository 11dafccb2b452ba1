/*
 * Raises Selected whenever the UI event system selects this object.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace OdinsTrials;

internal sealed class RewardFocus : MonoBehaviour, ISelectHandler {
	internal System.Action Selected;
	public void OnSelect(BaseEventData data) => Selected?.Invoke();
}
