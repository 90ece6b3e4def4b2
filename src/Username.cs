/*
 * On enable, shows the current PBEM user in the assigned label and logs it.
 */
using UnityEngine;

public class Username : MonoBehaviour
{

    public UILabel user;

    void OnEnable()
    {
		PBEM pbem = new PBEM(ApiUrl.GAME_ID);
		user.GetComponent<UILabel>().text = pbem.CurrentUser;
		Debug.Log("Current User: "+pbem.CurrentUser);
	}

}
