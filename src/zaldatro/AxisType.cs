namespace zaldatro
{
	/// <summary>Which axes Utilities.JustifyInPanel / ResizeToPanel adjust.</summary>
	public enum AxisType
	{
		X_And_Y,
		X_Only,
		Y_Only
	}
}
