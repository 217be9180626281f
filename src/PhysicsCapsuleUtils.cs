/*
 * Static helpers that turn capsule parameters into head and tail sphere centers for Unity's
 * capsule and sphere queries. CalcHeadAndFoot follows the collider's direction coding. The
 * overloads that take a CapsuleCollider always build the axis from an up vector. The TwoSphereCast
 * methods cast the two end spheres on their own and merge both hits into one RaycastHit.
 */
using UnityEngine;

public class PhysicsCapsuleUtils
{
    // the center of the capsule is taken into account
    public static void CalcHeadAndFoot(Vector3 localCenter, Vector3 worldPos, Quaternion rot,
        int dir, float rad, float height,
        out Vector3 head, out Vector3 tail)
    {        
        // localCenter is rotated but not scaled, and so are the offset and radius below.
        var pos = worldPos + rot * localCenter;

        // a capsule has axis coding 0, 1, 2 which are right, up, and forward intrisnsic
        Vector3 offset;
        // Any dir value other than 0 or 1 is treated as forward.
        if(dir == 0)
            offset = rot * Vector3.right * (height * .5f - rad);
        else if(dir == 1)
            offset = rot * Vector3.up * (height * .5f - rad);
        else // 2
            offset = rot * Vector3.forward * (height * .5f - rad);

        head = pos + offset;
        tail = pos - offset;
    }

    public static bool CapsuleCast(
            CapsuleCollider cc,
            Transform t, 
            Vector3 castDir,
            out RaycastHit hit,
            float maxDist, int levelMask)
        {
        // TransformPoint scales cc.center, while the offset and radius below use unscaled collider
        // values along the transform's up axis.
        var pos = t.TransformPoint(cc.center);

        // a capsule has axis coding 0, 1, 2 which are right, up, and forward intrisnsic
        var offset = t.up * (cc.height * .5f - cc.radius);

        var head = pos + offset;
        var tail = pos - offset;
        return Physics.CapsuleCast(head, tail, cc.radius, castDir, out hit, maxDist, levelMask);
    }


    public static bool CapsuleCast(
        CapsuleCollider cc,
        Vector3 centerCastPoint, Quaternion capsuleRotation, Vector3 castDir,
        out RaycastHit hit,
        float maxDist, int levelMask,
        out Vector3 debugHead,
        out Vector3 debugFoot)
    {
        // The caller passes the world center directly, so cc.center is not applied. The axis is
        // the up of capsuleRotation.
        var casingCompPos = centerCastPoint;
        var offset = capsuleRotation * Vector3.up * (cc.height / 2.0f - cc.radius);

        var head = casingCompPos + offset;
        var tail = casingCompPos - offset;

        // The debug outputs return the unswept end points.
        debugFoot = tail;
        debugHead = head;

        return Physics.CapsuleCast(head, tail, cc.radius, castDir, out hit, maxDist, levelMask);
    }

    public static Collider[] OverlapCapsule(
            CapsuleCollider cc,
            Transform t)
        {
        var pos = t.TransformPoint(cc.center);

        // a capsule has axis coding 0, 1, 2 which are right, up, and forward intrisnsic
        var offset = t.up * (cc.height * .5f - cc.radius);

        var head = pos + offset;
        var tail = pos - offset;
        // With no mask given, Physics.OverlapCapsule tests all layers. Each call allocates a new
        // array.
        return Physics.OverlapCapsule(head, tail, cc.radius);
    }

    public static Collider[] OverlapCapsule(
            CapsuleCollider cc,
            Transform t,
            int levelMask)
        {
        var pos = t.TransformPoint(cc.center);

        var offset = t.up * (cc.height * .5f - cc.radius);

        var head = pos + offset;
        var tail = pos - offset;
        return Physics.OverlapCapsule(head, tail, cc.radius, levelMask);
    }

    public static bool TwoSphereCast(
        CapsuleCollider cc,
        Vector3 centerCastPoint, Quaternion capsuleRotation, Vector3 castDir,
        float maxDist,
        int levelMask,
        out Vector3 debugHead,
        out Vector3 debugFoot,
        out RaycastHit centerHit)
    {
        var casingCompPos = centerCastPoint;
        var offset = capsuleRotation * Vector3.up * (cc.height / 2.0f - cc.radius);

        var head = casingCompPos + offset;
        var tail = casingCompPos - offset;

        debugFoot = tail;
        debugHead = head;
        RaycastHit botHit;
        int spheresTreated = 0;
        // Casts the foot and head spheres separately so each end reports its own contact. Either
        // one missing makes the method return false.
        if(Physics.SphereCast(tail, cc.radius, castDir, out botHit, maxDist, levelMask))
        {
            // The hit point plus normal times radius is where the sphere's center sits at contact,
            // and that replaces the debug end point.
            debugFoot = botHit.point + botHit.normal * cc.radius;
            spheresTreated++;
        }
        else
        {
            Debug.LogError("Foot didn't hit");
        }
        // The head cast writes straight into centerHit. When it hits but the foot misses,
        // centerHit keeps the head's raw hit even though the method returns false.
        if(Physics.SphereCast(head, cc.radius, castDir, out centerHit, maxDist, levelMask))
        {
            debugHead = centerHit.point + centerHit.normal * cc.radius;
            spheresTreated++;
        }
        else
        {
            Debug.LogError("Head didn't hit");
        }

        if(spheresTreated == 2)
        {
            // The merged normal is the normalized sum of both hit normals. For example, (0,1,0)
            // and (1,0,0) give about (0.707,0.707,0). The point is the midpoint of the two sphere
            // centers at contact.
            centerHit.normal = (botHit.normal + centerHit.normal).normalized;
            centerHit.point = (debugHead + debugFoot) * .5f;
            // This is the straight-line distance from the starting center to that midpoint, not
            // the distance travelled along castDir.
            centerHit.distance = (centerCastPoint - centerHit.point).magnitude;

            return true;
        }
        
        return false;
    }

    public static bool TwoSphereCast(
        Vector3 head, Vector3 tail,
        float rad,
        Vector3 castDir,
        float maxDist,
        int levelMask,
        out Vector3 debugHead,
        out Vector3 debugFoot,
        out RaycastHit centerHit)
    {
        debugFoot = tail;
        debugHead = head;
        RaycastHit botHit;
        int spheresTreated = 0;

        // With explicit end points the starting center is their midpoint, which is used for the
        // merged distance.
        var center = (head + tail) / 2f;

        if(Physics.SphereCast(tail, rad, castDir, out botHit, maxDist, levelMask))
        {
            debugFoot = botHit.point + botHit.normal * rad;
            spheresTreated++;
        }
        else
        {
            Debug.LogError("Foot didn't hit");
        }
        if(Physics.SphereCast(head, rad, castDir, out centerHit, maxDist, levelMask))
        {
            debugHead = centerHit.point + centerHit.normal * rad;
            spheresTreated++;
        }
        else
        {
            Debug.LogError("Head didn't hit");
        }

        if(spheresTreated == 2)
        {
            centerHit.normal = (botHit.normal + centerHit.normal).normalized;
            centerHit.point = (debugHead + debugFoot) / 2.0f;
            centerHit.distance = (center - centerHit.point).magnitude;

            return true;
        }

        return false;


    }
}
