/*
 * Runs the startup sequence. Awake copies the inspector build flags into the static Development
 * settings. Start then checks the serial and either quits or starts the logo coroutine. Either
 * that coroutine or an Escape press in Update then loads the Title scene, and the shared
 * loadingTitleScene flag lets only the first of the two request the load.
 */
using zaldatro;
using System.Collections;
using UnityEngine;

public class GameInit : MonoBehaviour {

    
    #region Inspector visible fields

    // Initial Screen
    [SerializeField] private GameObject zenvomexLogo;
    [SerializeField] private GameObject evvalinLogo;

    [SerializeField] private bool playLogo;

    [SerializeField] private bool hardCodedSerials = false;
    [SerializeField] private bool liveBuild = false;
    [SerializeField] private bool steamBuild = false;
    #endregion 

    #region logo animation settings
    [SerializeField] private float inTime = 2;
    [SerializeField] private float outTime = 2;
    [SerializeField] private float delayLogo = 2;
    #endregion

    private bool loadingTitleScene = false;
    private bool serialVerified = false;
    #region Unity monobehaviour methods
    /// <summary>
    /// Runs before Start, so the serial check in Start already sees these flags. A live build
    /// forces HardcodedSerials off whatever the inspector says.
    /// </summary>
    void Awake()
    {
        Development.SteamBuild = steamBuild;
        Development.LiveBuild = liveBuild;
        Development.HardcodedSerials = hardCodedSerials;
        // disable hardcoded serials in live build
        if (liveBuild)
        {
            Development.HardcodedSerials = false;
        }
    }
    void Start()
    {
        serialVerified = SerialChecker.VerifyUnityStandaloneWindows();
        if (serialVerified)
        {
            StartCoroutine(StartLogoAnim());
        }
        else
        {// serial failed
            UnityEngine.Application.Quit();
        }
    }
    /// <summary>
    /// With the default timings of 2 seconds each, the first logo takes 2 in + 2 held + 2 out = 6
    /// seconds. The second takes 2 + 2 + 1 = 5 seconds, because its fade-out uses half of outTime.
    /// </summary>
    IEnumerator StartLogoAnim()
    {
        // Yields one frame before any tween is added.
        yield return null;
        if (playLogo)
        {
            AddTweenAndPlay(zenvomexLogo, 0, 1, inTime);
            yield return new WaitForSeconds(inTime + delayLogo); ;
            AddTweenAndPlay(zenvomexLogo, 1, 0, outTime);
            yield return new WaitForSeconds(outTime);
            AddTweenAndPlay(evvalinLogo, 0, 1, inTime);
            yield return new WaitForSeconds(inTime + delayLogo); ;
            AddTweenAndPlay(evvalinLogo, 1, 0, outTime/2);
            yield return new WaitForSeconds(outTime/2);
        }
        
        // An Escape press may already have started the load while the logos played.
        if (loadingTitleScene) yield break;
        loadingTitleScene = true;
        UnityEngine.Application.LoadLevel("Title");
        
    }

    void Update()
    {
        if (Input.GetKeyUp(KeyCode.Escape))
        {
            // Escape skips the logos, but only the first press loads the scene, and only after a
            // passed serial check.
            if(loadingTitleScene || !serialVerified) return;
            loadingTitleScene = true;
            UnityEngine.Application.LoadLevel("Title");
        }
    }
    #endregion
    /// <summary>
    /// Adds a new TweenAlpha on each call, so a logo gets one component per fade, each set to run
    /// alpha from the from value to the to value over time seconds.
    /// </summary>
    private void AddTweenAndPlay(GameObject obj, float from, float to, float time)
   {
		TweenAlpha tween = obj.AddComponent<TweenAlpha>();
		tween.from = from;
		tween.to = to;
		tween.duration = time;
   }
}
