/*
 * Names four gizmo shapes, each solid shape numbered one above its wire form.
 */
namespace ExitGames.Client.GUI
{
	public enum GizmoType
	{
		WireSphere = 0,
		Sphere = 1,
		WireCube = 2,
		Cube = 3
	}
}
