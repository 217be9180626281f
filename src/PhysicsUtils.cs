/*
 * General physics helpers. They split a force applied at a point into a part along the lever arm
 * and a torque, pick a signed transform axis, and run raycasts or sphere casts that try the
 * reverse direction after a miss. They also test whether a point is inside a collider using one
 * inward ray and the plane it hits, and push a point onto a capsule's surface plus an offset.
 */
using UnityEngine;

public class PhysicsUtils
{
    public enum Axis
    {
        negRight,
        negUp,
        negForward,
        up,
        right,
        forward,
    }

    public static void GetForceAndTorqueAtPosition(
        Vector3 COMWorld,
        Vector3 pWorld,
        Vector3 f,
        out Vector3 fn,
        out Vector3 t)
    {
        // r runs from the center of mass to the point of application. fn is the part of f along r,
        // and only the rest makes torque. For example, r (1,0,0) and f (1,1,0) give fn (1,0,0), ft
        // (0,1,0) and t (0,0,1). If p equals the center of mass, all outputs are zero.
        var r = pWorld - COMWorld;
        var nr = r.normalized;
        fn = Vector3.Dot(nr, f) * nr;
        var ft = f - fn;
        t = Vector3.Cross(r, ft);
    }

    public static Vector3 GetAxis(Transform trans, Axis a)
    {
        switch(a)
        {
            case Axis.negRight:
                return -trans.right;
            case Axis.negUp:
                return -trans.up;
            case Axis.negForward:
                return -trans.forward;
            case Axis.up:
                return trans.up;
            case Axis.right:
                return trans.right;
            case Axis.forward:
                return trans.forward;
        }
        // Values outside the enum fall back to forward.
        return trans.forward;
    }

    public static bool RayCastBidirectional(
        Vector3 castPoint,
        Vector3 castDir,
        out RaycastHit hit,
        float maxCastDist,
        LayerMask groundLayers,
        out bool wasAntiDir)
    {
        // The reverse direction is cast only after the forward cast misses, and wasAntiDir tells
        // the caller which cast produced hit.
        if(Physics.Raycast(castPoint, castDir, out hit, maxCastDist, groundLayers))
        {
            wasAntiDir = false;
            return true;
        }
        if(Physics.Raycast(castPoint, -castDir, out hit, maxCastDist, groundLayers))
        {
            wasAntiDir = true;
            return true;
        }
        wasAntiDir = false;
        return false;
    }

    public static bool SphereCastBidirectional(
        Vector3 castPoint,
        float sphereRadius,
        Vector3 castDir,
        out RaycastHit hit,
        float maxCastDist,
        LayerMask groundLayers,
        out bool wasAntiDir)
    {
        // Works the same way as the raycast version, with a swept sphere instead of a ray.
        if(Physics.SphereCast(castPoint, sphereRadius, castDir, out hit, maxCastDist, groundLayers))
        {
            wasAntiDir = false;
            return true;
        }
        if(Physics.SphereCast(castPoint, sphereRadius, -castDir, out hit, maxCastDist, groundLayers))
        {
            wasAntiDir = true;
            return true;
        }
        wasAntiDir = false;
        return false;
    }

    public static Vector3 ClosestPoint(Collider col, Vector3 p)
    {
        return col.ClosestPoint(p);
    }
    public static bool IsPointInside(Vector3 p, Collider c)
    {
        // The bounds center itself counts as inside, which also avoids normalizing a zero vector
        // below.
        if(p == c.bounds.center) return true;
        var offset = (c.bounds.center - p).normalized;
        float distToColliderCenter = c.bounds.extents.magnitude; 
        // Starts the ray one half-diagonal behind p, on the side away from the bounds center, and
        // casts it toward the center through p. The first surface it enters defines the plane for
        // the test.
        var pOffset = p - offset * distToColliderCenter;
        RaycastHit hit;
        if(c.Raycast(new Ray(pOffset, offset), out hit, distToColliderCenter * 4f))
        {
            Plane pl = new Plane(hit.normal, hit.point);
            // GetSide is true on the side the hit normal points to. Being on the other side of the
            // first entry plane therefore counts as inside. Only that one plane is checked.
            return !pl.GetSide(p);
        }
        else
        {
            // Returns false if the collider is not hit within four half-diagonals of the ray
            // start.
            return false;
        }
    }

    public static bool IsPointInside(Vector3 p, Collider c, float margin)
    {
        if(p == c.bounds.center) return true;
        var offset = (c.bounds.center - p).normalized;
        var distToPlane = c.bounds.extents.magnitude; 
        var pOffset = p - offset * distToPlane;
        RaycastHit hit;
        if(c.Raycast(new Ray(pOffset, offset), out hit, distToPlane * 4f))
        {
            Plane pl = new Plane(hit.normal, hit.point);
            var d = pl.GetDistanceToPoint(p);
            // Signed distance is negative behind the entry plane. A positive margin also accepts
            // points up to that far in front of it.
            return d < margin;
        }
        else
        {
            return false;
        }
    }

    // https://answers.unity.com/questions/1715826/getting-the-closest-point-on-a-rotated-capsule-col.html
    public static Vector3 GetClosestPointOnCapsule(Vector3 p, Transform ccTrans, CapsuleCollider cc, float offset)
    {
        // Indexed by cc.direction, so the collider's 0, 1 and 2 coding selects x, y or z.
        var dirs = new []{Vector3.right, Vector3.up, Vector3.forward};

        //transform the col capsule relative to the center collider
        Vector3 pointOnCc = ccTrans.InverseTransformPoint(p) - cc.center;

        Vector3 centralLineDir = dirs[cc.direction];

                
        //project the collider centre into central line as start to move toward the collider;
        Vector3 closestCentralPos = Vector3.Project(pointOnCc, centralLineDir);

        //Get the y from the center to capsule 
        float offsetHeight = closestCentralPos[cc.direction];

        //check whether the height bigger than the capsule's central line
        float halfH = cc.height / 2 - cc.radius;

        //if the central in the capsule get the closest central to the circle
        if(Mathf.Abs(offsetHeight) > halfH)
        {
            Vector3 tmpPoint = centralLineDir * halfH;
            Vector3 pA = pointOnCc - tmpPoint;
            Vector3 pB = pointOnCc + tmpPoint;
            // Past the end of the segment, the nearer end-sphere center is chosen. pA is measured
            // from the + end and pB from the − end, and the sign flips if the − end is closer. For
            // example, Y axis, height 2, radius 0.5 and local p (0,2,0) keep the + end at
            // (0,0.5,0) and give (0,1+offset,0).
            if(pB.sqrMagnitude < pA.sqrMagnitude)
            {
                tmpPoint = -tmpPoint;
                pA = pB;
            }

            closestCentralPos = tmpPoint + pA.normalized * (cc.radius + offset) + cc.center ;
        }
        else
        {
            // Within the segment the point is pushed out radially from its projection on the axis.
            // A point lying on the axis gives a zero direction and returns the axis point itself.
            closestCentralPos = closestCentralPos + (pointOnCc - closestCentralPos).normalized * (cc.radius + offset) + cc.center ;
        }

        //transform back to the world system
        return ccTrans.TransformPoint(closestCentralPos);
    }
}
