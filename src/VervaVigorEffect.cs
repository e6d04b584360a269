/*
 * Sets the health-pool shift direction to positive, which makes it Vigor.
 */
namespace AlvoLor;

// Vigor: raises the maximum health pool and grants the points as health.
public class VervaVigorEffect : VervaHealthPoolEffect
{
    protected override float Sign => 1f;
}
