/*
 * Settings for a guard move, covering its counter mode and laser, animations, bubble and burst
 * visuals, parry window, counter damage and armor, and grab pull; unset fields keep these
 * defaults.
 */
using UnityEngine;

namespace GohanMod.States;
public class GuardProfile : MoveProfile
{
	public CounterMode counterMode;
	public LaserSpec counterLaser;
	public string guardAnim;
	public string counterAnim;

	public float bubbleRadius;
	public Color? bubbleColor;
	public float eraseRadius;
	public Color? counterBurstColor;
	public float handGlow;

	/// <summary>
	/// Runs once, before the type is first used, so GuardCounterFx is initialized before any guard
	/// profile exists.
	/// </summary>
	static GuardProfile()
	{
		Effects.GuardCounterFx.Init();
	}

	public float window = 0.45f; public float counterDamage = 4f; public int guardArmor = 200; public float counterRadius = 4f;
	public float grabPullTime = 0.35f; public float grabStopDistance = 2.5f; public bool bubble = true; public float counterBurstRadius = 3f; // withstand-burst scale (< counterRadius)
}
