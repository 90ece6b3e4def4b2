/*
 * Tweens the world-space position. While playing and not Idle, it blends position from from to to
 * by lerpFactor. Endpoints left at the (-1000,-1000,-1000) sentinel take the current world
 * position when the component is enabled.
 */
using UnityEngine;

namespace MyTweens
{
	[ExecuteInEditMode]
	public class PositionTween : BaseTween
	{
		public Vector3 from = new Vector3(-1000, -1000, -1000);
		public Vector3 to = new Vector3(-1000, -1000, -1000);
		

		public void OnEnable()
		{
			if( from == new Vector3( -1000, -1000, -1000) )
				from = this.transform.position;

			if( to == new Vector3( -1000, -1000, -1000) )
				to = this.transform.position;
		
		}
		
		public void Update()
		{
			if(! Application.isPlaying  || State == TweenState.Idle)
				return;

			
			base.Update();
			transform.position = (from ) * (1f - lerpFactor) + (to ) * lerpFactor;

		}
	}
}
