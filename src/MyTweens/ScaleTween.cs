/*
 * Tweens local scale between from and to while playing and not Idle. Sentinel endpoints take the
 * current local scale when the component is enabled. It also adds an inspector context-menu
 * command that plays the tween forward.
 */
using UnityEngine;

namespace MyTweens
{
	[ExecuteInEditMode]
	public class ScaleTween : BaseTween
	{
			public Vector3 from = new Vector3(-1000, -1000, -1000);
			public Vector3 to = new Vector3(-1000, -1000, -1000);
			
			public void OnEnable()
			{
				if( from == new Vector3( -1000, -1000, -1000) )
					from = this.transform.localScale;
	
				if( to == new Vector3( -1000, -1000, -1000) )
					to = this.transform.localScale;
			
			}
			
			public void Update()
			{
				if( ! Application.isPlaying || State == TweenState.Idle)
					return;
				
				base.Update();
				transform.localScale = lerpFactor  *  to +  from*    (1f - lerpFactor) ;
				
			}
			
			[ContextMenu("PlayForward")]
			public void MenuPlayForward() 
			{
			    base.PlayForward();
			}
	}
}
