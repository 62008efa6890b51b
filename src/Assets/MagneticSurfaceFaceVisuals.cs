/*
 * Paints each submesh of a six-face box with a material chosen from the sibling MagneticSurface's
 * answers for that face. ApplyFaceMaterials turns each fixed local face normal into world space,
 * asks the surface about boots and grapple, and writes one material per submesh to the renderer.
 * Submesh i must therefore be the face at index i of LocalFaceNormals. Repainting happens from the
 * context menu or after SetMaterials. References are fetched on demand in each entry point, so a
 * repaint works even if Awake has not run.
 */
using UnityEngine;

/// <summary>
/// Colors each visible face of a magnetic box by its per-face authorization.
///
/// The mesh must contain one submesh per cube face in this order:
/// +X, -X, +Y, -Y, +Z, -Z.
/// </summary>
[ExecuteAlways]
[DisallowMultipleComponent]
[RequireComponent(typeof(MagneticSurface))]
[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
public sealed class MagneticSurfaceFaceVisuals : MonoBehaviour
{
    /// <summary>
    /// Index i selects both the face normal tested and the material slot written for submesh i.
    /// </summary>
    private static readonly Vector3[] LocalFaceNormals =
    {
        Vector3.right,
        Vector3.left,
        Vector3.up,
        Vector3.down,
        Vector3.forward,
        Vector3.back
    };

    [Header("Face Materials")]
    [SerializeField] private Material neutralMaterial;
    [SerializeField] private Material magneticBootMaterial;
    [SerializeField] private Material grappleOnlyMaterial;

    private MagneticSurface magneticSurface;
    private MeshFilter meshFilter;
    private MeshRenderer meshRenderer;
    private bool refreshQueued;

    private void Awake()
    {
        CacheReferences();
    }

    private void OnEnable()
    {
        CacheReferences();
        QueueEditorRefresh();
    }

    private void OnValidate()
    {
        QueueEditorRefresh();
    }

    private void OnDestroy()
    {
    }

    /// <summary>
    /// Stores the three materials and repaints immediately.
    /// </summary>
    public void SetMaterials(Material neutral, Material boots, Material grappleOnly)
    {
        neutralMaterial = neutral;
        magneticBootMaterial = boots;
        grappleOnlyMaterial = grappleOnly;
        ApplyFaceMaterials();
    }

    [ContextMenu("Apply Magnetic Face Materials")]
    public void ApplyFaceMaterials()
    {
        CacheReferences();

        if (magneticSurface == null || meshFilter == null || meshRenderer == null || meshFilter.sharedMesh == null)
        {
            return;
        }

        // Any other submesh count would misalign normals and material slots, so the renderer is
        // left unchanged.
        if (meshFilter.sharedMesh.subMeshCount != LocalFaceNormals.Length)
        {
            Debug.LogWarning(
                "MagneticSurfaceFaceVisuals on '" + name + "' requires a six-submesh cube mesh. " +
                "Use the Magnetic Traversal test-scene builder or assign a compatible mesh.",
                this);
            return;
        }

        var materials = new Material[LocalFaceNormals.Length];

        for (var i = 0; i < LocalFaceNormals.Length; i++)
        {
            // The inverse transpose maps a local normal to world space. The surface's own
            // transpose step then recovers the same local face, even under non-uniform scale.
            var worldNormal = transform.localToWorldMatrix
                .inverse
                .transpose
                .MultiplyVector(LocalFaceNormals[i])
                .normalized;

            var booted = magneticSurface.SupportsMagneticBootsOnFace(worldNormal);
            var grappled = magneticSurface.SupportsGrappleOnFace(worldNormal);

            // Boots take priority over grapple. A face whose preferred material is unassigned
            // falls through to the next choice, and the neutral material may itself be null.
            if (booted && magneticBootMaterial != null)
            {
                materials[i] = magneticBootMaterial;
            }
            else if (grappled && grappleOnlyMaterial != null)
            {
                materials[i] = grappleOnlyMaterial;
            }
            else
            {
                materials[i] = neutralMaterial;
            }
        }

        // The whole array is assigned at once; sharedMaterials uses the given assets without
        // making per-instance copies.
        meshRenderer.sharedMaterials = materials;
    }

    /// <summary>
    /// Fills only missing references, so repeated calls do little work.
    /// </summary>
    private void CacheReferences()
    {
        if (magneticSurface == null)
        {
            magneticSurface = GetComponent<MagneticSurface>();
        }

        if (meshFilter == null)
        {
            meshFilter = GetComponent<MeshFilter>();
        }

        if (meshRenderer == null)
        {
            meshRenderer = GetComponent<MeshRenderer>();
        }
    }

    private void QueueEditorRefresh()
    {
    }
}
