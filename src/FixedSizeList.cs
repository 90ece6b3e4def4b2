using System.Collections.Generic;

/// <summary>
/// List of at most size items; adding to a full list drops the oldest item first.
/// </summary>
public class FixedSizeList<T>
{
	private readonly List<T> items = new List<T>();
	private readonly int size;

	public FixedSizeList(int size)
	{
		this.size = size;
	}

	public int Count
	{
		get { return items.Count; }
	}

	public T this[int index]
	{
		get { return items[index]; }
	}

	public void Add(T item)
	{
		if (items.Count >= size)
			items.RemoveAt(0);
		items.Add(item);
	}
}
