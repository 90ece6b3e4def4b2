/*
 * Toggles a check-mark sprite; only the password variant reads and writes the stored "Save
 * Password" preference as 1 or 0.
 */
using UnityEngine;

public class CheckBox : MonoBehaviour
{
	public UISprite	checkMark;
	public bool		savePassword;

	void Awake()
	{
		if (savePassword && UserPrefs.GetInt("Save Password",0) == 1)
		{
			checkMark.enabled = true;
		}
		else
		{
			checkMark.enabled = false;
		}
	}

	public void PasswordCheckMarkClicked()
	{
		checkMark.enabled = !checkMark.enabled;
		
		UserPrefs.SetInt("Save Password",checkMark.enabled == true ? 1 : 0);
	}
	
	public void CheckMarkClicked()
	{
		checkMark.enabled = !checkMark.enabled;
	}
}
