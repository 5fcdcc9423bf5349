/*
 * Orbits the object about axis at speed degrees per second, around a pivot fixed once at start.
 */
using UnityEngine;

public class RotateAround : MonoBehaviour
{
    public Vector3 axis = Vector3.up;
    public float speed = 10f;
    public Vector3 center = Vector3.zero;

    Vector3 pivot;

    void Start()
    {
        // The pivot is the starting position plus center, and it does not follow later moves.
        pivot = transform.position + center;
    }

    void Update()
    {
        transform.RotateAround(
            pivot,
            axis,
            speed * Time.deltaTime
        );
    }
}
