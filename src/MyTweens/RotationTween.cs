/*
 * Tweens local rotation through Euler angles in every play-mode frame, whatever State is. Sentinel
 * endpoints take the current local angles when the component is enabled.
 */
using UnityEngine;

namespace MyTweens
{
	[ExecuteInEditMode]
	public class RotationTween : BaseTween
	{
		public Vector3 from = new Vector3(-1000, -1000, -1000);
		public Vector3 to = new Vector3(-1000, -1000, -1000);
		
		public void OnEnable()
		{
			if( from == new Vector3( -1000, -1000, -1000) )
				from = this.transform.localRotation.eulerAngles;

			if( to == new Vector3( -1000, -1000, -1000) )
				to = this.transform.localRotation.eulerAngles;
		
		}
		
		
		public void Update()
		{
			if(Application.isPlaying) 
			{
				base.Update();
				// Vector3.Lerp clamps the factor to 0..1 and moves each angle on its own, so a
				// tween from 350 to 10 passes back through 180.
				transform.localRotation = Quaternion.Euler(Vector3.Lerp (from, to, lerpFactor));
				
			}
		} 
		
		
	}
}
