using UnityEngine;

namespace ExitGames.Client.GUI
{
    /// <summary>
    /// This class draws a gizmo of the defined type, which is represented by a GO's Renderer. Uses Gizmos class (no dependency to Photon).
    /// </summary>
    public class GizmoTypeDrawer
    {
        public static void Draw(Vector3 center, GizmoType type, Color color, float size)
        {
            Gizmos.color = color;
            // Any other GizmoType draws nothing, but Gizmos.color has still been changed.
            switch (type)
            {
                case GizmoType.Cube:
                    Gizmos.DrawCube(center, Vector3.one * size);
                    break;
                case GizmoType.Sphere:
                    // size is treated as a diameter, so a sphere fits a cube of the same size.
                    Gizmos.DrawSphere(center, size * 0.5f);
                    break;
                case GizmoType.WireCube:
                    Gizmos.DrawWireCube(center, Vector3.one * size);
                    break;
                case GizmoType.WireSphere:
                    Gizmos.DrawWireSphere(center, size * 0.5f);
                    break;
            }
        }
    }
}
