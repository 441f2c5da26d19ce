/*
 * Shows a target's highlight state through its halo and the Animator's "State" integer, which
 * takes the enum values 0, 1 and 2. Each Mark method returns early when the target is already in
 * that state.
 */
using UnityEngine;

[RequireComponent(typeof(SpriteRenderer))]
[RequireComponent(typeof(Animator))]
public class Target : MonoBehaviour {
    public GameObject halo;

    public Rigidbody2D rb { get; private set; }

    SpriteRenderer rend;
    Animator animator;
    TargetState currentState = TargetState.Normal;
    public bool active = true;

    public void Start()
    {
        rb = GetComponent<Rigidbody2D>();
        rend = GetComponent<SpriteRenderer>();
        animator = GetComponent<Animator>();
        // Forced so that the animator and halo are set even though currentState already starts as
        // Normal.
        MarkNormal(true);
    }

    public void MarkNormal(bool force = false)
    {
        if (!force && currentState == TargetState.Normal)
        {
            return;
        }
        halo.SetActive(false); 
        animator.SetInteger("State", (int)TargetState.Normal);
        currentState = TargetState.Normal;
    }

    public void MarkAsClosest()
    {
        if(currentState == TargetState.Close)
        {
            return;
        }
        halo.SetActive(true);
        // A hooked target gets its halo back but keeps its Hooked state and animation.
        if(currentState == TargetState.Hooked)
        {
            return;
        }
        animator.SetInteger("State", (int)TargetState.Close);
        currentState = TargetState.Close;
    }

    public void MarkAsHooked()
    {
        if (currentState == TargetState.Hooked)
        {
            return;
        }
        halo.SetActive(false);
        animator.SetInteger("State", (int)TargetState.Hooked);
        currentState = TargetState.Hooked;
    }

    enum TargetState
    {
        Normal = 0,
        Close = 1,
        Hooked = 2
    };
}
