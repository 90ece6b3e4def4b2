/*
 * Steps through tutorial pages by activating one page object at a time. ResetPages leaves for the
 * title screen.
 */
using System.Collections;
using UnityEngine;

public class Learn : MonoBehaviour
{
    private int _currentPage;
    private RootGUIController rootUI;
    [SerializeField]
    private GameObject[] _pages;

    void Start()
    {
        rootUI = RootGUIController.Instance;
    }

    /// <summary>
    /// The index is not checked against _pages.Length, so callers must only call this when a later
    /// page exists. PreviousPage likewise needs an earlier page.
    /// </summary>
    public void NextPage()
    {
        this._pages[this._currentPage].SetActive(false);
        this._currentPage++;
        this._pages[this._currentPage].SetActive(true);
        if (ZALVINIAAudio.instance != null)
        {
            ZALVINIAAudio.instance.PlayUI_Forward();
        }
    }

    public void PreviousPage()
    {
        this._pages[this._currentPage].SetActive(false);
        this._currentPage--;
        this._pages[this._currentPage].SetActive(true);
        if (ZALVINIAAudio.instance != null)
        {
            ZALVINIAAudio.instance.PlayUI_Back();
        }
    }

    public void ResetPages()
    {
        if (ZALVINIAAudio.instance != null)
        {
            ZALVINIAAudio.instance.PlayUI_Back();
        }

		// StartCoroutine returns at once, so ChangeLevel below runs in this same call without
		// waiting.
		StartCoroutine ("Wait");
        rootUI.ChangeLevel("Title","MM.0");
    }

    System.Collections.IEnumerator Wait()
    {
        yield return new WaitForSeconds(99.0F);
    }
}
