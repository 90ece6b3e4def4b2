using System;
using System.Collections.Generic;

namespace veltatia
{
	[Serializable]
	public class UnitChoiceAction : TransientAction
	{
		[FullSerializer.fsProperty]
		List<int> availableSpaces; //movable movement spaces or shatters.  Null for just combat.
		[FullSerializer.fsProperty]
		bool isAdvance; //used for movement to select spaces properly

		public UnitChoiceAction ()
		{
		}
		
		public UnitChoiceAction (Unit aUnit, bool advance, List<int> anAvailableSpaces)
		{
			unit = aUnit;
			unitID = aUnit.ID;
			availableSpaces = anAvailableSpaces;
			isAdvance = advance;
		}
		
		public List<int> AvailableSpaces { 
			get { 
				return availableSpaces;
			} 
			set {
				availableSpaces = value; 
			}
		}

		public bool IsAdvance { 
			get { 
				return isAdvance;
			} 
			set {
				isAdvance = value;
			}
		}

	}
}
