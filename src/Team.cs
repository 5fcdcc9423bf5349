/*
 * Two teams: Red is zero and Blue is one, by declaration order.
 */
using UnityEngine;

public enum Team
{
    Red, Blue
}
