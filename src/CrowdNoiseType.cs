/*
 * Four crowd noise cases, numbered from zero in declaration order.
 */
using UnityEngine;

public enum CrowdNoiseType
{
    GameStart, Normal, NearGoal, Cheer
}
