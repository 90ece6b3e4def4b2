using UnityEngine;
using System.Collections.Generic;
using System;

using veltatia;
using static ExtensionMethods;

// =========================================================
// - MonoBehaviour
// =========================================================

/*

	Responsible for the action flyout's button and faction flag.

	start as csa

	to set to start waving, setflagmode(waving = true); to unwave, setflagmode(waving = false);
	setflagmode(faction = USA/CSA, waving) handles everything

	setFlagWaving - for toggling waving on and off without changing the faction
	setFlagFaction - for changing factions; the flag is shown static
	
*/

public class ActionFlyout : MonoBehaviour
{
	private GameObject actionButton;
	private GameObject actionFadePaper;

	private bool flagWaving;
	private Formation.FactionType flagFaction;

	private GameObject csaFlagStatic, usaFlagStatic, csaFlagWaving, usaFlagWaving;

	//-------------------------------------------------------
	//	Start
	//-------------------------------------------------------
	void Start()
	{
		Dictionary<string, GameObject> uiHooks_dict = UIHook.UIHooks;

		actionButton = uiHooks_dict["Action Button"];
		UIEventListener.Get(actionButton).onClick += this.ActionButtonClicked;
		UIEventListener.Get(actionButton).onPress += this.ActionButtonPressed;

		actionFadePaper = uiHooks_dict["Action Fade Paper"];

		csaFlagStatic = uiHooks_dict["CSA Flag Static"];
		usaFlagStatic = uiHooks_dict["USA Flag Static"];
		csaFlagWaving = uiHooks_dict["CSA Flag Waving"];
		usaFlagWaving = uiHooks_dict["USA Flag Waving"];

		SetFlagMode(Formation.FactionType.CSA, false);
	}
	
	//-------------------------------------------------------
	//	Update
	//-------------------------------------------------------
	void Update()
	{
		
	}

	#region Flag mode functions

	public void SetFlagMode(Formation.FactionType aFaction, bool aWaving)
	{
		bool itemsShown = true;

		flagFaction = aFaction;
		flagWaving = aWaving;

		// Exactly one of the four flag objects is active for CSA or USA. For any other faction all
		// four are hidden.
		csaFlagStatic.SetActive(flagFaction == Formation.FactionType.CSA && flagWaving == false);
		usaFlagStatic.SetActive(flagFaction == Formation.FactionType.USA && flagWaving == false);
		
		// itemsShown is always true, so this is the same as flagWaving == true.
		csaFlagWaving.SetActive(flagFaction == Formation.FactionType.CSA && flagWaving == itemsShown);
		usaFlagWaving.SetActive(flagFaction == Formation.FactionType.USA && flagWaving == itemsShown);
	}

	public void SetFlagWaving(bool aWaving)
	{
		SetFlagMode(flagFaction, aWaving);
	}

	public void SetFlagFaction(Formation.FactionType aFaction)
	{
		// A faction change always shows the static flag, resetting any waving.
		SetFlagMode(aFaction, false);
	}

	#endregion
	
	#region Event Handling

	//-------------------------------------------------------
	//	Event Handling - Action Button
	//-------------------------------------------------------
	private void ActionButtonPressed(GameObject sender, bool aPressed)
	{
		// The fade overlay is visible only while the button is held down.
		actionFadePaper.SetActive(aPressed);
	}
	
	//-------------------------------------------------------
	//	Event Handling - Action Button
	//-------------------------------------------------------
	private void ActionButtonClicked(GameObject sender)
	{
	}

	#endregion

}
