/*
 * Shows one-time tutorial tips. ShowTip enqueues a trigger unless its event was already seen, and
 * Update starts a coroutine for the next queued trigger each frame. A frame later, that coroutine
 * creates a tipDialog with the event's title and text, marks the event triggered, stores the flag
 * in UserPrefs and points the TutorialTail at the trigger's target. Start reloads the stored
 * flags, so a tip shown in an earlier session is not shown again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class TutorialController : MonoBehaviour{
    [SerializeField]
    public List<TutorialEvent> tutorialEvents;

    [SerializeField]
    public Dialog tipDialog;

    private TutorialTail tail;

    public bool destroyTail= false;

    [Serializable]
    public class TutorialEvent{

        [SerializeField]
        public string trigger;

        [SerializeField]
        public string text;

        [SerializeField]
        public bool wasTriggered=false;
    }

    public Queue<TutorialTrigger> queue;

    public MeshRenderer tailMeshRenderer;

    void Start(){

        tail = GameObject.Find("Tail").GetComponent<TutorialTail>();

        tailMeshRenderer = GameObject.Find("Tail").GetComponent<MeshRenderer>();


        //queue up tutorial triggers
        queue = new Queue<TutorialTrigger>();

        //check to see if the tutorial events have already been triggered 
        //(prior session)
        foreach (TutorialEvent te in tutorialEvents){
            // A stored value of 1 marks a tip as already shown; keys that were never stored read
            // as 0.
            if (UserPrefs.GetInt(te.trigger, 0) == 1){
                te.wasTriggered = true;
            }
        }
    }

    void Update(){

        if (queue.Count!=0){
            //Start queued tutorial message
            StartCoroutine(Trigger(queue.Dequeue()));
        }
    }


    public bool EventWasTriggered(TutorialTrigger trigger){
        foreach (TutorialEvent te in tutorialEvents){
            if (te.trigger == trigger.trigger){
                return te.wasTriggered;
            }
        }
        // Names with no matching event count as not triggered, so they are queued, but Trigger
        // finds no event for them and shows nothing.
        return false;
    }
    
    private IEnumerator Trigger(TutorialTrigger trigger){
        yield return null;

        foreach (TutorialEvent te in tutorialEvents){
            // The wasTriggered check is repeated here because the same tip can be queued twice
            // before either run. The second run finds the flag set and does nothing.
            if (te.trigger==trigger.trigger && !te.wasTriggered){

                // The tail mesh is switched on here only for triggers whose target is already a
                // world position.
                if (!trigger.checkUI){
                    tailMeshRenderer.enabled = true;
                }
    


                te.wasTriggered=true;

                UserPrefs.SetInt(te.trigger, 1);


                var tip = Instantiate(tipDialog) as Dialog;

                foreach (var label in tip.GetComponentsInChildren<TMPro.TextMeshPro>())
                {
                    if (label.gameObject.name == "Title")
                    {
                        label.text = te.trigger;
                    }
                    if (label.gameObject.name == "Message")
                    {
                        label.text = te.text;
                    }
                }


                if (gameObject != null)
                {

                    UIRoot root=transform.GetComponentInChildren<UIRoot>();
                    UIPanel container = root.GetComponent<UIPanel>();

                    tip.transform.parent = container.transform;
                    tip.transform.localScale = Vector3.one;
                    tip.transform.localPosition=new Vector3(0f,205f,0f);

                    // These corner values are overwritten by TutorialTail, which reads all four
                    // from the dialog's UpperLeft and LowerRight children in each LateUpdate.
                    tail._upperLeft=new Vector3(-280f,45f,0f);
                    tail._upperRight=new Vector3 (280f,45f,0f);
                    tail._lowerLeft=new Vector3 (-280f,-205f,0f);
                    tail._lowerRight=new Vector3(280f,-205f,0f);

                    tail._target=trigger.target;
                    // checkUI tells the tail whether _target is a screen point to convert through
                    // the main camera or a world position to use as it is.
                    tail.checkUI=trigger.checkUI;

                    tail.tailDialog=tip;

                }
                

            }
        }
        
    }

    public void ShowTip(string name, Vector3 position, bool checkUI){
        
        var newTrigger = new TutorialTrigger(name,position, checkUI);

        // The trigger goes through the shared UnityMain.tutorialController rather than this
        // instance, so tips from any caller end up in one queue.
        if (!UnityMain.tutorialController.EventWasTriggered(newTrigger))
        {
            UnityMain.tutorialController.queue.Enqueue(newTrigger);
        }

    }

    public class TutorialTrigger{

        public bool checkUI;
        public string trigger;
        public Vector3 target;
        public TutorialTrigger (string myTrigger, Vector3 myTarget, bool myCheckUI ){
            trigger=myTrigger;
            target=myTarget;
            checkUI=myCheckUI;
        }


    }

    public void ShowHoursTip ()  {

        ShowTip("Hours", new Vector3(0f,0f,0f), true);

    }
    public void ShowNightTip ()  {

        ShowTip("Night", new Vector3(0f,0f,0f), true);

    }
    public void ShowZOCRetreatLossesTip (int hex)  {
        //Zone of control tip from increased losses due to retreat into ZOC
        Vector3 position = (Vector3)UnityMain.mapper.PixelForHex(hex,UnityMain.mapper.game.State.Map.Hexgrid);
        UnityMain.tutorialController.ShowTip("ZOC Retreat Losses",new Vector3(position.x,position.y,0f), false);

    }

} // class TutorialController
