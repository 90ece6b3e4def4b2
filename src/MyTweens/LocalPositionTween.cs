/*
 * Tweens the local position between from and to while in play mode. Endpoints still at the
 * (-1000,-1000,-1000) sentinel take the current local position when the component is enabled.
 */
using UnityEngine;

namespace MyTweens
{
	[ExecuteInEditMode]
	public class LocalPositionTween : BaseTween
	{
		public Vector3 from = new Vector3(-1000, -1000, -1000);
		public Vector3 to = new Vector3(-1000, -1000, -1000);
		
		public void OnEnable()
		{
			if( from == new Vector3( -1000, -1000, -1000) )
				from = this.transform.localPosition;

			if( to == new Vector3( -1000, -1000, -1000) )
				to = this.transform.localPosition;
		
		}
		
		public void Update()
		{
			if(Application.isPlaying)
			{
				if (State != TweenState.Idle)
				{
					base.Update();
					// The factor is not clamped here: a factor of 0.25 gives 0.75*from + 0.25*to.
					transform.localPosition = (from ) * (1f - lerpFactor) + (to ) * lerpFactor;
				}
			}
		}
	}
}
