/*
 * Geometry helpers for placing chest labels on a model's surface. TrySurface casts a ray inward
 * from outside the model. For each visible mesh it prefilters with a box test in mesh space. It
 * then runs exact triangle tests on readable meshes, or takes the box face for unreadable ones,
 * and keeps the nearest outward-facing hit. The other helpers turn a surface normal into a text
 * rotation and give front and lid reference points on a bounds from a ChestLabelProfile.
 */
using TMPro;
using UnityEngine;

namespace Hearthkeeper;

internal static class ChestLabelGeometry
{
    /// <summary>
    /// Result of TrySurface: world hit point, world normal, the transform of the mesh hit, and
    /// which test produced it.
    /// </summary>
    internal struct Surface
    {
        internal Vector3 Point;
        internal Vector3 Normal;
        internal Transform Parent;
        internal string Method;
    }

    /// <summary>
    /// Points the text's forward axis into the surface, against the normal, then applies the
    /// correction in the text's local frame.
    /// </summary>
    internal static Quaternion TextRotation(Vector3 normal, Vector3 up, Vector3 correction)
        => Quaternion.LookRotation(-normal, up) * Quaternion.Euler(correction);

    internal static bool IsModelMesh(MeshFilter filter)
    {
        // Text mesh objects are excluded so existing labels are never hit; inactive objects and
        // disabled or missing renderers are skipped too.
        if (!filter.gameObject.activeInHierarchy || filter.sharedMesh == null || filter.GetComponent<TMP_Text>() != null) return false;
        MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
        return renderer != null && renderer.enabled;
    }

    internal static bool TrySurface(Transform model, Vector3 center, Vector3 outward, float reach, out Surface surface)
    {
        surface = default;
        float nearest = float.MaxValue;
        // The ray starts reach units outside center and heads back toward it. With reach 1 and
        // outward +Z it starts 1 unit in front, and a hit at distance 1 lies at center depth.
        Ray worldRay = new(center + outward * reach, -outward);
        foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>(true))
        {
            if (!IsModelMesh(filter)) continue;
            Mesh mesh = filter.sharedMesh;
            Transform meshTransform = filter.transform;
            Vector3 localOrigin = meshTransform.InverseTransformPoint(worldRay.origin);
            // The direction is transformed as a vector and not renormalised. That makes the local
            // hit parameter equal the world distance along worldRay, so GetPoint and the reach
            // limit stay in world units under scale.
            Vector3 localDirection = meshTransform.InverseTransformVector(worldRay.direction);
            if (!BoundsHit(mesh.bounds, localOrigin, localDirection, out float boundsHit, out Vector3 boundsNormal)) continue;
            float meshHit = float.MaxValue;
            Vector3 meshNormal = Vector3.zero;
            string method;
            if (mesh.isReadable)
            {
                Vector3[] vertices = mesh.vertices;
                int[] triangles = mesh.triangles;
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                {
                    if (!TriangleHit(localOrigin, localDirection, vertices[triangles[i]], vertices[triangles[i + 1]], vertices[triangles[i + 2]],
                        out float hit, out Vector3 normal) || hit >= meshHit) continue;
                    Vector3 worldNormal = WorldNormal(meshTransform, normal);
                    // A dot of 0.25 keeps faces within about 75 degrees of outward.
                    if (Vector3.Dot(worldNormal, outward) < 0.25f) continue;
                    meshHit = hit;
                    meshNormal = worldNormal;
                }
                method = "mesh triangles";
            }
            else
            {
                meshHit = boundsHit;
                meshNormal = WorldNormal(meshTransform, boundsNormal);
                method = "mesh bounds fallback";
            }
            // Rejects hits behind the start, more than twice reach away (past center on the far
            // side), not nearer than an earlier mesh, or facing away.
            if (meshHit < 0f || meshHit > reach * 2f || meshHit >= nearest || Vector3.Dot(meshNormal, outward) < 0.25f)
                continue;
            nearest = meshHit;
            surface = new Surface { Point = worldRay.GetPoint(meshHit), Normal = meshNormal, Parent = meshTransform, Method = method };
        }
        return nearest < float.MaxValue;
    }

    /// <summary>
    /// Uses the transpose of worldToLocal, the inverse transpose of localToWorld, so normals stay
    /// perpendicular under non-uniform scale.
    /// </summary>
    private static Vector3 WorldNormal(Transform transform, Vector3 normal)
    {
        Matrix4x4 matrix = transform.worldToLocalMatrix;
        return matrix.transpose.MultiplyVector(normal).normalized;
    }

    /// <summary>
    /// Möller–Trumbore test: u and v are barycentric coordinates of the hit, and a near-zero
    /// determinant means the ray is parallel. The normal follows winding order, not the side hit.
    /// </summary>
    internal static bool TriangleHit(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c, out float distance, out Vector3 normal)
    {
        distance = 0f; normal = Vector3.zero;
        Vector3 edge1 = b - a, edge2 = c - a;
        Vector3 p = Vector3.Cross(direction, edge2), q = origin - a;
        float determinant = Vector3.Dot(edge1, p);
        if (Mathf.Abs(determinant) < 0.000001f) return false;
        float inverse = 1f / determinant, u = Vector3.Dot(q, p) * inverse;
        if (u < 0f || u > 1f) return false;
        Vector3 r = Vector3.Cross(q, edge1);
        float v = Vector3.Dot(direction, r) * inverse;
        if (v < 0f || u + v > 1f) return false;
        distance = Vector3.Dot(edge2, r) * inverse;
        normal = Vector3.Cross(edge1, edge2).normalized;
        return distance >= 0f;
    }

    /// <summary>
    /// Slab test: each axis narrows the entry–exit interval, and the normal belongs to the slab
    /// entered last. For a box from 0 to 1, origin (0.5, 0.5, 3) and direction (0, 0, -1) give
    /// entry 2 with normal +Z. An origin inside the box has negative entry and returns false.
    /// </summary>
    internal static bool BoundsHit(Bounds bounds, Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
    {
        float entry = float.NegativeInfinity, exit = float.PositiveInfinity;
        normal = Vector3.zero; distance = 0f;
        for (int axis = 0; axis < 3; axis++)
        {
            const float EPSILON = 0.000001f;
            if (Mathf.Abs(direction[axis]) < EPSILON)
            {
                if (origin[axis] < bounds.min[axis] || origin[axis] > bounds.max[axis]) return false;
                continue;
            }
            float a = (bounds.min[axis] - origin[axis]) / direction[axis];
            float b = (bounds.max[axis] - origin[axis]) / direction[axis];
            Vector3 axisNormal = Vector3.zero; axisNormal[axis] = -Mathf.Sign(direction[axis]);
            if (a > b) { float t = a; a = b; b = t; }
            if (a > entry) { entry = a; normal = axisNormal; }
            exit = Mathf.Min(exit, b);
            if (entry > exit) return false;
        }
        distance = entry;
        return entry >= 0f && exit >= entry;
    }

    internal static Vector3 FrontPoint(Bounds bounds, ChestLabelProfile profile)
    {
        Vector3 point = bounds.center;
        // With the bottom at 0, height 1 and FrontHeight 0.43, the point sits at y 0.43.
        point.y = bounds.min.y + bounds.size.y * profile.FrontHeight;
        return point;
    }

    internal static Vector3 LidPoint(Bounds bounds, ChestLabelProfile profile)
    {
        Vector3 normal = Vector3.ProjectOnPlane(profile.FrontDirection, Vector3.up).normalized;
        // Half-size of the bounds along the horizontal front direction. A vertical FrontDirection
        // projects to zero and the centre is returned.
        float extent = Mathf.Abs(normal.x) * bounds.extents.x + Mathf.Abs(normal.z) * bounds.extents.z;
        // LidDepthFraction 0 gives the front edge, 0.5 the centre and 1 the back edge.
        return bounds.center + normal * extent * (1f - 2f * profile.LidDepthFraction);
    }
}
