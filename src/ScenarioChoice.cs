using UnityEngine;

/// <summary>
/// One scenario row of a battle's scenario list; the list wires the row's button and switches the
/// outline and burst of the selected row.
/// </summary>
public class ScenarioChoice : MonoBehaviour
{
	public string scenarioName;
	public string scenarioFilename;
	public string scenarioDescription;
	public GameObject outlineObj;
	public GameObject newBurst;

	/// <summary>
	/// Stores the scenario and shows its name on the row's labels.
	/// </summary>
	public void SetScenarioData(string name, string file, string description)
	{
		scenarioName = name;
		scenarioFilename = file;
		scenarioDescription = description;
		foreach (UILabel label in GetComponentsInChildren<UILabel>(true))
			label.text = name;
	}
}
