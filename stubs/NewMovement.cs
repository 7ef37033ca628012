// Stand-in for the game's player class, which cannot be had here. Plugin.cs finds it by the type
// name NewMovement and reads hp and dead and calls GetHurt by reflection, so only those are here.
using UnityEngine;

public class NewMovement : MonoBehaviour
{
    public int hp = 100;
    public bool dead;

    public void GetHurt(int damage, bool invincible, float multiplier = 1f, bool silent = false)
    {
        hp -= damage;
        if (hp <= 0)
            dead = true;
    }
}
