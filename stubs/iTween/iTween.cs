// Stand-in for iTween: MoveTo and RotateTo set the target values at once; ShakePosition does nothing.
using System;
using System.Collections;
using UnityEngine;

public class iTween
{
	public static Hashtable Hash(params object[] args)
	{
		var table = new Hashtable(args.Length / 2);
		for (int i = 0; i + 1 < args.Length; i += 2) table[args[i]] = args[i + 1];
		return table;
	}

	/// <summary>
	/// Only the x, y and z keys are read; iTween also accepts a position or rotation entry, which
	/// this stub ignores.
	/// </summary>
	static Vector3 Apply(Vector3 v, Hashtable args)
	{
		if (args.ContainsKey("x")) v.x = Convert.ToSingle(args["x"]);
		if (args.ContainsKey("y")) v.y = Convert.ToSingle(args["y"]);
		if (args.ContainsKey("z")) v.z = Convert.ToSingle(args["z"]);
		return v;
	}

	static bool IsLocal(Hashtable args) { return args.ContainsKey("islocal") && (bool)args["islocal"]; }

	public static void MoveTo(GameObject target, Hashtable args)
	{
		Transform t = target.transform;
		if (IsLocal(args)) t.localPosition = Apply(t.localPosition, args);
		else t.position = Apply(t.position, args);
	}

	public static void RotateTo(GameObject target, Hashtable args)
	{
		Transform t = target.transform;
		if (IsLocal(args)) t.localRotation = Quaternion.Euler(Apply(t.localRotation.eulerAngles, args));
		else t.rotation = Quaternion.Euler(Apply(t.rotation.eulerAngles, args));
	}

	public static void ShakePosition(GameObject target, Hashtable args) { }
}
