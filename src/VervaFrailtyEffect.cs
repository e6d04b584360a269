/*
 * Sets the health-pool shift direction to negative, which makes it Frailty.
 */
namespace AlvoLor;

// Frailty: lowers the maximum health pool by a flat number of points.
public class VervaFrailtyEffect : VervaHealthPoolEffect
{
    protected override float Sign => -1f;
}
