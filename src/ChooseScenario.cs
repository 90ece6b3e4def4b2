/*
 * Fills a scrollable grid with one selectable row per scenario of the battle named in
 * `GameSetup.BattleFile`. The grid is rebuilt whenever the object is enabled. Clicking a row
 * writes that scenario's name and file into `GameSetup`, highlights only that row, and copies its
 * text to three labels found through UI hooks. If no battle file is set, the object disables
 * itself instead of building rows.
 */
using UnityEngine;
using System.Collections.Generic;

using TMPro;

using veltatia;

using zaldatro;

public class ChooseScenario : MonoBehaviour
{
	private veltatia.BattleMeta battleMeta;
    private UIGrid grid;
    private UIScrollView scrollView;

    private TextMeshPro battleNameLabel;
    private TextMeshPro scenarioNameLabel;
    private TextMeshPro scenarioDescriptionLabel;

	/// <summary>
	/// `OnEnable` runs before `Start`, so this is true on the first frame too. `Start` calls
	/// `InitWithBattle` directly, which clears the flag, so `Update` does not rebuild a second
	/// time.
	/// </summary>
	public bool dirty = false;
	public GameObject ScenarioPrefab;

	// Use this for initialization
	void Start ()
	{
		this.grid = GetComponentInChildren<UIGrid>();
        this.scrollView = GetComponentInChildren<UIScrollView>();
		zaldatro.Utilities.JustifyInPanel(this.grid.gameObject, this.grid.gameObject.GetComponentInParent<UIPanel>(), AxisType.X_Only);

        // some labels that need settings to be hooked up
        Dictionary<string, GameObject> uiHooks = UIHook.FindUIHooksAll();
        // The hook names must exist in the dictionary, otherwise the indexer throws before the
        // grid is built.
        battleNameLabel = uiHooks["LB.0.1 BattleName"].GetComponent<TextMeshPro>();
        scenarioNameLabel = uiHooks["LB.0.1 ScenarioName"].GetComponent<TextMeshPro>();
        scenarioDescriptionLabel = uiHooks["LB.0.1 ScenarioDescription"].GetComponent<TextMeshPro>();


		this.InitWithBattle();
	}

    void Update()
    {
        if (dirty) InitWithBattle();
    }

    void OnEnable()
    {
        dirty = true;
    }

    void OnDisable()
    {
    }

    public void InitWithBattle()
    {
        this.dirty = false;

        this.scrollView.ResetPosition();

        while (this.grid.transform.childCount > 0)
        {
            NGUITools.Destroy(this.grid.transform.GetChild(0).gameObject);
        }

		UIPanel container = this.grid.GetComponentInParent<UIPanel>();
        GameSetup gameSetup = GameSetup.Instance();

		// Disabling here triggers `OnDisable`; re-enabling later sets `dirty` again and retries
		// the build.
		if (string.IsNullOrEmpty(gameSetup.BattleFile))
		{
			this.gameObject.SetActive(false);
			return;
		}

		this.battleMeta = new BattleMeta(gameSetup.BattleFile);

        // Only the "LB Title" label is filled, with the battle name; the "LB Description" branch
        // sets nothing.
        foreach (UILabel uiLabel_L in this.GetComponentsInChildren<UILabel>())
        {
            if (uiLabel_L.gameObject.name.Equals ("LB Title"))
            {
                uiLabel_L.text = this.battleMeta.Name;
            }
            else if (uiLabel_L.gameObject.name.Equals ("LB Description"))
            {
            }
        }


          
		foreach (GameMeta scenario in this.battleMeta.Scenarios)
		{

		    GameObject newMarkerObject = Instantiate(this.ScenarioPrefab) as GameObject;
		    newMarkerObject.transform.parent = this.grid.transform;
		    newMarkerObject.transform.localScale = new Vector3(1, 1, 1);
		    newMarkerObject.transform.localPosition = Vector3.zero;

			string desc = scenario.ScenarioDescription;
			ScenarioChoice choice = newMarkerObject.GetComponent<ScenarioChoice>();
			choice.SetScenarioData(scenario.ScenarioName, scenario.ScenarioFile, desc);
			zaldatro.Utilities.ResizeToPanel(newMarkerObject, container, AxisType.X_Only);

			UIButton button = newMarkerObject.GetComponentInChildren<UIButton>();
			// Each row's button reports clicks to `ScenarioSelected` with the button object as the
			// sender.
			UIEventListener.Get(button.gameObject).onClick += ScenarioSelected;
		}

		this.grid.Reposition();
        this.scrollView.ResetPosition();
	}

    public void ScenarioSelected(GameObject sender)
    {
        // The button sits inside the row, so the `ScenarioChoice` is found by searching upward
        // from the sender.
        ScenarioChoice exampleClickedSettingChoice_L = sender.GetComponentInParent<ScenarioChoice>();
        GameSetup Gamesetup_L = GameSetup.Instance();
        Gamesetup_L.ScenarioName = exampleClickedSettingChoice_L.scenarioName;
        Gamesetup_L.ScenarioFile = exampleClickedSettingChoice_L.scenarioFilename;
        // Turns the outline and burst on for the clicked row and off for every other row, so only
        // one row appears selected.
        foreach (ScenarioChoice choice_L in this.grid.GetComponentsInChildren<ScenarioChoice>())
        {
            choice_L.outlineObj.SetActive(choice_L == exampleClickedSettingChoice_L);
            choice_L.newBurst.SetActive(choice_L == exampleClickedSettingChoice_L);
        }
        scenarioNameLabel.text = exampleClickedSettingChoice_L.scenarioName;
        scenarioDescriptionLabel.text = exampleClickedSettingChoice_L.scenarioDescription;
        battleNameLabel.text = battleMeta.Name;
    }
}
