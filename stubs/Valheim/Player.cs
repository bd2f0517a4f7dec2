// Stand-in for the game's own code (assembly_valheim): the local player's hammer, which shows the
// selected piece's ghost at the crosshair, places it and removes placed pieces.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private GameObject m_placementGhost;
    private int m_placeRayMask;
    private Piece m_selectedPiece;
    private float m_placeRotation;
    private bool m_noPlacementCost;

    private void Awake()
    {
        m_localPlayer = this;
        m_placeRayMask = (1 << 0) | (1 << 10) | (1 << 11);
    }

    public bool NoCostCheat() { return m_noPlacementCost; }

    public void ToggleNoPlacementCost() { m_noPlacementCost = !m_noPlacementCost; }

    // The ghost is a copy of the selected piece; it shows once placement has put it at the crosshair.
    public void SetSelectedPiece(Piece piece)
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_selectedPiece = piece;
        m_placementGhost = piece == null ? null : Instantiate(piece.gameObject);
    }

    // The mouse wheel's turn of the piece about the vertical axis.
    public void RotatePlacement(float degrees) { m_placeRotation += degrees; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput)
    {
        if (m_selectedPiece == null) return;
        UpdatePlacementGhost(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) return;
        RaycastHit hit;
        if (!PieceRayTest(out hit))
        {
            m_placementGhost.SetActive(false);
            return;
        }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.position = hit.point;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, m_placeRotation, 0f);
    }

    // The nearest collider in the placement mask under the crosshair, the ghost's own left out.
    private bool PieceRayTest(out RaycastHit nearest)
    {
        nearest = new RaycastHit { distance = float.MaxValue };
        if (GameCamera.instance == null) return false;
        Transform cam = GameCamera.instance.transform;
        foreach (RaycastHit hit in Physics.RaycastAll(cam.position, cam.forward, 50f, m_placeRayMask))
        {
            if (m_placementGhost != null && hit.collider.transform.IsChildOf(m_placementGhost.transform)) continue;
            if (hit.distance < nearest.distance) nearest = hit;
        }
        return nearest.collider != null;
    }

    // A copy of the piece at the ghost's pose; nothing when the ghost is not shown.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject PlacePiece(Piece piece)
    {
        if (piece == null || m_placementGhost == null || !m_placementGhost.activeInHierarchy) return null;
        return Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
    }

    // The hammer's remove: the placed piece under the crosshair gives back its resources and goes.
    public bool RemovePiece()
    {
        RaycastHit hit;
        Piece piece = PieceRayTest(out hit) ? hit.collider.GetComponentInParent<Piece>() : null;
        if (piece == null) return false;
        piece.DropResources();
        Destroy(piece.gameObject);
        return true;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() { instance = this; }
}

public static class ZInput
{
    // The buttons held down; the host program presses and releases them.
    internal static readonly System.Collections.Generic.HashSet<string> Held = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public static bool GetButton(string name) { return Held.Contains(name); }
}
