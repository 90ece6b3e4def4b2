/*
 * Displays an attack value on a TextMeshPro label, keeping the number in attck so AddAttack adds
 * onto it, and tints both arrow sprites with one colour.
 */
using UnityEngine;
using TMPro;

public class AttackArrow : MonoBehaviour
{
	[SerializeField] TextMeshPro attackText;
	[SerializeField] SpriteRenderer normalSprite;
	[SerializeField] SpriteRenderer approachSprite;
	int attck;

	public void SetAttack(int attack)
	{
		attck = attack;
		attackText.text = attck.ToString();
	}

	public void AddAttack(int attack)
	{
		attck += attack;
		attackText.text = attck.ToString();
	}

	public void AddSecondAttackArrow()
	{
		approachSprite.gameObject.SetActive(true);
	}

	public void SetColor(Color col)
	{
		normalSprite.color = col;
		approachSprite.color = col;
	}




}
