/*
 * Records an advance as a MoveAction; both constructors only pass the unit, path and relevant
 * approach fires to the base.
 */
using System;
using System.Collections.Generic;

namespace veltatia
{
	[Serializable]
	public class AdvanceAction : MoveAction
	{
		public AdvanceAction ()
		{
		}

		public AdvanceAction (Unit aUnit, Hexgrid.Path aPath, List<Map.ApproachFire> aRelevantApproachFires)
			: base (aUnit, aPath, aRelevantApproachFires)
		{
		}
	}
}
