/*
 * On Start, fetches this object's Animator, replacing any assigned in the inspector, and writes
 * animSpeedMultiplier to its AnimSpeedMultiplier float once; later changes to the field are not
 * applied.
 */
using UnityEngine;

public class AnimSpeedController : MonoBehaviour
{
    public Animator animator;
    public float animSpeedMultiplier = 1f;

    // Use this for initialization
    void Start()
    {
        animator = GetComponent<Animator>();
        if(animator == null)
        {
            Debug.LogError(gameObject.name + "Missing Animator");
        }
        else
        {
            ChangeStateSpeed();
        }
    }

    void ChangeStateSpeed()
    {
        animator.SetFloat("AnimSpeedMultiplier", animSpeedMultiplier);
    }
}
