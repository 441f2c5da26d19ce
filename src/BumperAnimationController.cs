/*
 * Plays the Bounce animation trigger on every collision. It can give this bumper its own physics
 * material with a custom bounciness. It can also replace the velocity of whatever hit it with a
 * fixed impulse.
 */
using UnityEngine;

[RequireComponent(typeof(Animator))]
public class BumperAnimationController : MonoBehaviour {

    private Animator animator;

    [Header("Bounciness")]
    public bool overrideBounciness;
    public float bounciness = 1.3f;

    [Header("Force bounce")]
    public bool forceBounce;
    public Vector2 forceImpulse = new Vector2(1, 1);

    private void Awake() {
        animator = GetComponent<Animator>();

        if (overrideBounciness) {
            var capsule = GetComponent<CapsuleCollider2D>();
            var material = capsule.sharedMaterial;
            // Clones the shared material so the new bounciness applies only to this collider, not
            // to every collider sharing the asset.
            var newMaterial = Instantiate(material);
            newMaterial.bounciness = bounciness;
            capsule.sharedMaterial = newMaterial;
        }
    }

    private void OnCollisionEnter2D(Collision2D other) {
        animator.SetTrigger("Bounce");
        if (forceBounce) {
            var r = other.gameObject.GetComponent<Rigidbody2D>();
            if (r == null) return;
            // Zeroing the velocity first makes the outgoing speed depend only on forceImpulse, not
            // on how fast the object arrived; objects without a Rigidbody2D are left alone.
            r.velocity = Vector2.zero;
            r.AddForce(forceImpulse, ForceMode2D.Impulse);
        }
    }
}
