using System;

namespace veltatia
{
	/// <summary>
	/// A recorded player choice whose effect is applied at the end of the phase by
	/// ActionList.ExecuteTransientActions.
	/// </summary>
	[Serializable]
	public abstract class TransientAction : Action
	{
	}
}
