namespace veltatia
{
	/// <summary>
	/// A controller's or player's answer to a query. Invalyd (the default) means no answer yet.
	/// </summary>
	public enum ControllerReply
	{
		Invalyd,
		Selected,
		Finished,
		Undo,
		Different,
		Quit,
		Async,
		Replay
	}
}
