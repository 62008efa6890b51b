using UnityEngine;

/// <summary>
/// Marks a defective device that the repair minigame can fix. Exposes the
/// interaction range and switches off the child spark effect once repaired.
/// </summary>
[DisallowMultipleComponent]
public sealed class RepairStation : MonoBehaviour
{
    [SerializeField, Min(0.5f)] private float interactionRange = 2.5f;
    private RepairStationSparkEffect sparkEffect;

    public bool IsRepaired { get; private set; }
    public float InteractionRange { get { return interactionRange; } }

    private void Awake()
    {
        sparkEffect = GetComponentInChildren<RepairStationSparkEffect>(true);
        if (sparkEffect != null) sparkEffect.SetBroken(!IsRepaired);
    }

    public bool TryRepair()
    {
        // Repeat calls return false, so only the first repair reports success.
        if (IsRepaired) return false;
        IsRepaired = true;
        // Awake may not have run yet, as on an inactive object, so the child lookup is repeated.
        if (sparkEffect == null) sparkEffect = GetComponentInChildren<RepairStationSparkEffect>(true);
        if (sparkEffect != null) sparkEffect.SetBroken(false);
        return true;
    }
}
