/*
 * Caches Physics.gravity as a vector, a magnitude and unit up and down directions, held in static
 * fields. The static accessors look up the single Gravity component in the scene on first use and
 * fill the cache at that point. Awake and SetGravity also refresh the cache. Update copies the
 * cached values into public fields each frame.
 */
using UnityEngine;

public class Gravity : MonoBehaviour
{
    /// <summary>
    /// These are refreshed only by Awake, SetGravity or the first lazy lookup. Setting
    /// Physics.gravity any other way leaves them stale.
    /// </summary>
    static Vector3 _gravity;
    static Vector3 _up;
    static Vector3 _down;
    static float _mag;
    private static Gravity instance;
    public static int solverIterations = 40;
    public static int velocitySolverIterations = 20;

    public static Vector3 gravity
    {
        get
        {
            // If SingletonInstance returns null because there are no Gravity components or more
            // than one, the call on the next line throws a NullReferenceException.
            if (instance == null)
            {
                instance = SingletonInstance();
                instance._UpdateGravity();
            }
            return _gravity;
        }
    }
    public static Vector3 up
    {
        get
        {
            if (instance == null)
            {
                instance = SingletonInstance();
                instance._UpdateGravity();
            }
            return _up;
        }
    }
    public static Vector3 down
    {
        get
        {
            if (instance == null)
            {
                instance = SingletonInstance();
                instance._UpdateGravity();
            }

            return _down;
        }
    }
    public static float mag
    {
        get
        {
            if (instance == null)
            {
                instance = SingletonInstance();
                instance._UpdateGravity();
            }

            return _mag;
        }
    }

    public static Transform GetFreefallTransform()

    {
        if( instance == null)
        {
            instance = SingletonInstance();
            instance._UpdateGravity();
        }

        return instance.transform;
    }

    public static bool ASSUME_GRAVITY_DIR_NEVER_CHANGES = true;

    private void Awake()
    {
        _UpdateGravity();
    }
    void _UpdateGravity()
    {
        _gravity = Physics.gravity;
        _mag = _gravity.magnitude;
        // For near-zero gravity the code uses world up and down, which keeps the directions unit
        // length and avoids dividing by zero.
        if (_mag < 1.0e-19f)
        {
            _up = Vector3.up;
            _down = Vector3.down;
            return;
        }
        _down = _gravity / _mag;
        _up = -_down;
    }

    public static Gravity SingletonInstance()
    {
        if (instance == null)
        {
            // FindObjectsOfType returns only active objects, so inactive Gravity components do not
            // count toward the required single instance.
            Gravity[] garr = FindObjectsOfType<Gravity>();
            if (garr.Length != 1)
            {
                Debug.LogError("There should be exactly one Gravity instance");
                return null;
            }

            instance = garr[0];
        }
        return instance;
    }

    /// <summary>
    /// Writes the global gravity first and then refreshes the cache, so the two stay consistent.
    /// </summary>
    public void SetGravity(Vector3 g)
    {
        Physics.gravity = g;
        _UpdateGravity();
    }

    /// <summary>
    /// Copies the static cache into the public instance fields each frame.
    /// </summary>
    public void Update()
    {
        db_gravity = _gravity;
        db_up = _up;
        db_down = _down;
        db_mag = _mag;
    }

    internal static Vector3 ProjectOn2DPlane(Vector3 v_wld)
    {
        if(instance == null)
        {
            instance = SingletonInstance();
            instance._UpdateGravity();
        }
        // Removes the part of the vector along up, keeping only its component in the plane
        // perpendicular to gravity.
        return Vector3.ProjectOnPlane(v_wld, up);
    }

    public Vector3 db_gravity;
    public Vector3 db_up;
    public Vector3 db_down;
    public float db_mag;
}
