// Stand-in for ML-Agents (the fork's GroundContact body-part component): ground contact from collider bounds, as there are no collisions.
using UnityEngine;

namespace MLAgents {
  /// <summary>
  /// Sits on a body part. After Init gave it ground layers, each FixedUpdate (before the Academy's
  /// step, as Unity's collision messages come before the next FixedUpdate) it sets touchingGround
  /// when a collider of this body touches (within Skin) the bounds of an enabled, non-trigger
  /// collider of another GameObject on a ground layer; when touching and agentDoneOnGroundContact,
  /// the agent is Done. Without ground layers (mask 0) touchingGround is left as set by others.
  /// </summary>
  [DefaultExecutionOrder(-2000)]
  public class GroundContact : MonoBehaviour {
    public Agent agent;
    public bool touchingGround;
    public bool agentDoneOnGroundContact;

    const float Skin = 0.01f;
    LayerMask groundLayers;
    Vector3 contactNormal = Vector3.up;

    public void Init(Agent agent, LayerMask groundLayers) {
      this.agent = agent;
      this.groundLayers = groundLayers;
      touchingGround = false;
      contactNormal = Vector3.up;
    }

    void FixedUpdate() {
      if (groundLayers.value == 0) {
        return;
      }
      var body = GetComponent<Rigidbody>();
      var own = body != null ? GetComponentsInChildren<Collider>() : GetComponents<Collider>();
      var normalSum = Vector3.zero;
      bool touching = false;
      foreach (var ground in FindObjectsOfType<Collider>()) {
        if (!ground.enabled || ground.isTrigger || ground.gameObject == gameObject
            || (groundLayers.value & (1 << ground.gameObject.layer)) == 0) {
          continue;
        }
        var groundBounds = ground.bounds;
        foreach (var c in own) {
          if (!c.enabled || c.isTrigger || (body != null && c.attachedRigidbody != body)) {
            continue;
          }
          var b = c.bounds;
          if (new Bounds(b.center, b.size + Vector3.one * (2f * Skin)).Intersects(groundBounds)) {
            touching = true;
            normalSum += FaceNormal(groundBounds, b.center);
            break;
          }
        }
      }
      touchingGround = touching;
      contactNormal = normalSum.sqrMagnitude > 0f ? normalSum.normalized : Vector3.up;
      if (touching && agentDoneOnGroundContact && agent != null && !agent.IsDone()) {
        agent.Done();
      }
    }

    // The outward normal of the face of the box nearest to the point (relative to the box's size).
    static Vector3 FaceNormal(Bounds box, Vector3 point) {
      var d = point - box.center;
      var e = box.extents;
      float tx = Mathf.Abs(d.x) / Mathf.Max(e.x, 1e-6f);
      float ty = Mathf.Abs(d.y) / Mathf.Max(e.y, 1e-6f);
      float tz = Mathf.Abs(d.z) / Mathf.Max(e.z, 1e-6f);
      if (ty >= tx && ty >= tz) {
        return d.y >= 0f ? Vector3.up : Vector3.down;
      }
      if (tx >= tz) {
        return d.x >= 0f ? Vector3.right : Vector3.left;
      }
      return d.z >= 0f ? Vector3.forward : Vector3.back;
    }

    /// <summary>The contact's normal in world space; up when not touching.</summary>
    public Vector3 GetGroundContact() {
      return touchingGround ? contactNormal : Vector3.up;
    }

    /// <summary>Zero: the stand-in has no collision response, so no impulses.</summary>
    public Vector3 GetAverageImpulse() {
      return Vector3.zero;
    }
  }
}
