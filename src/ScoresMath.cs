/*
 * A static score table. Kills, the last-man-standing bonus and the hardcore scores scale with
 * tier, and the first kill after ResetFirstBlood counts double.
 */
using UnityEngine;

public class ScoresMath : MonoBehaviour
{
	static bool _firstBlood = true;
	public static bool FirstBlood { get { return _firstBlood; } set { _firstBlood = value; } }
	public static void ResetFirstBlood() { _firstBlood = true; }

	//-- BASIC SCORES ------
	public static int Kill(int tier)
	{
		// For tier 3, the first kill gives 60 and later kills give 30, until ResetFirstBlood runs.
		if (_firstBlood)
		{
			_firstBlood = false;
			return 20 * tier;
		}
		return 10 * tier;
	}

	public static int Combo(int multiplier)
	{
		// The multiplier is clamped to 0..10, so Combo(12) gives 50 and Combo(-1) gives 0.
		if (multiplier > 10)	multiplier = 10;
		if (multiplier < 0)		multiplier = 0;

		return 5*multiplier;
	}
	//------------

	//--- GLOBAL ------
	public static int OSKill()				{ return 5; }
	public static int Revenge()				{ return 5; }
	public static int StealFlag()			{ return 50; }
	public static int RecoverFlag()			{ return 50; }
	public static int CaptureFlag()			{ return 200; }
	public static int LastManStandingSurviveScore(int alives, int tier)
	{
		// For tier 2: 1 alive gives 100, 2–3 give 40, 4–6 give 20, and 7 or more give 0.
		if (alives < 2)		return 50 * tier;
		if (alives < 4)		return 20 * tier;
		if (alives < 7)		return 10 * tier;
		return 0;
	}
	public static int HardcoreDeathMatchKill(int tier)		{ return 10 * tier; }
	public static int HardcoreDeathMatchVictory(int tier)	{ return 100 * tier; }
	//-----------------
}
