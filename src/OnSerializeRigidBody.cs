/// <summary>
/// Chooses which rigidbody velocities are synchronized: linear only, angular only, or both.
/// </summary>
public enum OnSerializeRigidBody
{
    OnlyVelocity,
    OnlyAngularVelocity,
    All
}
