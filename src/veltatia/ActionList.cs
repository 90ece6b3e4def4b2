using System;
using System.Collections.Generic;

namespace veltatia
{
	/// <summary>
	/// The ordered history of recorded actions, used for undo, replay, saves and comparisons.
	/// </summary>
	[Serializable]
	public class ActionList : List<Action>
	{
		/// <summary>
		/// A new list holding the same action objects; actions find their units by ID, so they
		/// can be shared between states.
		/// </summary>
		public ActionList DeepCopy ()
		{
			ActionList copy = new ActionList ();
			copy.AddRange (this);
			return copy;
		}

		public bool EqualsActionList (ActionList otherList)
		{
			if (otherList == null || Count != otherList.Count) {
				return false;
			}
			for (int i = 0; i < Count; i++) {
				if (!this [i].EqualsAction (otherList [i])) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Executes the trailing run of transient actions, oldest first. A snapshot is used,
		/// since executing them records further actions.
		/// </summary>
		public void ExecuteTransientActions ()
		{
			int start = Count;
			while (start > 0 && this [start - 1] is TransientAction) {
				start--;
			}
			foreach (Action action in GetRange (start, Count - start)) {
				Game.EventListener.ExecuteTransientAction ((TransientAction)action);
			}
		}

		/// <summary>
		/// The trailing actions recorded since the last action of the active faction, oldest
		/// first.
		/// </summary>
		public List<Action> GetReplayActions (Formation.FactionType activeFaction)
		{
			int start = Count;
			while (start > 0 && this [start - 1].Faction != activeFaction) {
				start--;
			}
			return GetRange (start, Count - start);
		}

		public void DebugLog ()
		{
			foreach (Action action in this) {
				action.DebugLog ();
			}
		}
	}
}
