/*
 * Shows combat messages as a stack of text labels inside a panel that slides up or down. Messages
 * arrive either through direct AddLog calls or through bombardmentStrings, which Update empties
 * one entry per frame. Each message becomes a label cloned from logPrefab, parented under the "Log
 * Scroll" child and placed above the previous label, with the list capped at 500 entries.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;

using veltatia;

public class CombatLog: MonoBehaviour {

	private bool activated;
	private FixedSizeList<GameObject> logs;
	private FixedSizeList<GameObject> invLogs;
	private int size;
	public UIScrollView scrollView;
	public GameObject logPrefab;
	public GameObject sprite;

	public UIScrollBar ScrollBar;

	public List<string> bombardmentStrings;

	/// <summary>
	/// Start must run before AddLog, because it creates the list and sets the 500 cap.
	/// </summary>
	void Start () {
		size = 500;
		logs = new FixedSizeList<GameObject>(size);
		scrollView = gameObject.transform.FindChild("Log Scroll").GetComponent<UIScrollView>();
	}
	
	// Update is called once per frame
	void Update () {
		// Only one queued message is logged per frame, so a burst of strings is spread over
		// several frames.
		if (bombardmentStrings.Count > 0) {
			AddLog(bombardmentStrings[0]);
			bombardmentStrings.RemoveAt(0);
		}
	}

	public void PopUpButtonClicked() {
		if(!activated) {
			activated = true;
			TweenPosition.Begin(gameObject, 0.25f, new Vector3(0,-282,0));
		} else {
			activated = false;
			TweenPosition.Begin(gameObject, 0.25f, new Vector3(0,-440,0));
		}
	}

	public void AddLog(string message) {
		GameObject log = Instantiate(logPrefab) as GameObject;
		log.SetActive(true);
		log.GetComponent<UILabel>().height = sprite.GetComponent<UIWidget>().width;
		log.GetComponent<UILabel>().text = "[000000]" + message + "[-]";
		Transform logScroll = gameObject.transform.FindChild("Log Scroll");
		log.transform.SetParent(logScroll);
		log.transform.localScale = new Vector3(1,1,1);
		log.GetComponent<UILabel>().leftAnchor = logPrefab.GetComponent<UILabel>().leftAnchor;
		log.GetComponent<UILabel>().rightAnchor = logPrefab.GetComponent<UILabel>().rightAnchor;

		// At the cap, the GameObject at index 0 is destroyed before the new label is added.
		if (logs.Count >= size){
			GameObject.Destroy(logs[0]);
		}
		logs.Add(log);
		
		int logCount = logs.Count-1;
		if(logCount > 0) {
			Vector3 lastLogPosition = logs[logCount-1].transform.localPosition;
			// Labels are stacked centre to centre: with a previous label of height 40 and a new
			// one of height 20, the new label sits 30 units above it.
			float yTranslation = logs[logCount].GetComponent<UILabel>().height/2 + logs[logCount-1].GetComponent<UILabel>().height/2;
			logs[logCount].transform.localPosition = new Vector3(lastLogPosition.x,lastLogPosition.y + yTranslation,lastLogPosition.z);
			ScrollBar.value = 0f;
			scrollView.UpdatePosition();
		} else {
			float yTranslation = logs[logCount].GetComponent<UILabel>().height/2;
			// The first label's centre goes half its height below y = 70.
			logs[logCount].transform.localPosition = new Vector3(0,70-yTranslation,0);
		}
	}
}
