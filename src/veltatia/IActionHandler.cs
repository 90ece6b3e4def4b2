/*
 * Implementers receive actions to do and to undo, and they receive transient actions through a
 * separate method.
 */
namespace veltatia
{
	public interface IActionHandler
	{
		void DoAction (Action action);
		void UndoAction (Action action);
		void ExecuteTransientAction (TransientAction action);
	}
}
