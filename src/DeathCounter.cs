using UnityEngine;

/// <summary>
/// Combat resolution tally: GameController adds each side's demoralizations, strength losses and
/// shattered units, and the labels named after the counts show them.
/// </summary>
public class DeathCounter : MonoBehaviour
{
	public int addedUSADemoralized;
	public int addedCSADemoralized;
	public int addedUSADead;
	public int addedCSADead;
	public int addedUSAShattered;
	public int addedCSAShattered;

	void Update()
	{
		foreach (TMPro.TextMeshPro label in GetComponentsInChildren<TMPro.TextMeshPro>())
		{
			switch (label.gameObject.name)
			{
				case "USADemoralized": label.text = addedUSADemoralized.ToString(); break;
				case "CSADemoralized": label.text = addedCSADemoralized.ToString(); break;
				case "USADead": label.text = addedUSADead.ToString(); break;
				case "CSADead": label.text = addedCSADead.ToString(); break;
				case "USAShattered": label.text = addedUSAShattered.ToString(); break;
				case "CSAShattered": label.text = addedCSAShattered.ToString(); break;
			}
		}
	}
}
