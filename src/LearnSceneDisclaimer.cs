/*
 * Shows the learn-scene disclaimer on Start when the ShowLearnDisclaimer preference is 0.
 */
using UnityEngine;

public class LearnSceneDisclaimer : MonoBehaviour
{
    [SerializeField]
    private GameObject disclaimerObj;

    private void Start()
    {
        if (UserPrefs.GetInt("ShowLearnDisclaimer") == 0)
        {
            Show();
        }
    }

    public void Show()
    {
        this.disclaimerObj.SetActive(true);
        // Storing 1 keeps later scene starts from showing it again.
        UserPrefs.SetInt("ShowLearnDisclaimer", 1);
    }

    public void Close()
    {
        this.disclaimerObj.SetActive(false);
    }

    public void GoToLearn()
    {
        Application.LoadLevel("Learn");
    }
}
