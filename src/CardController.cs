/*
 * Simulates one falling playing card in 2D. Init randomizes its physics and flip settings, and it
 * must run after Awake because it uses the cached renderer and body. FixedUpdate adds lift, noisy
 * spin and a pull back inside ±boundaryX. Update fakes a 3D flip by squashing the X scale and
 * swapping sprites. Below y = -12 the card gets no forces and is destroyed.
 */
using UnityEngine;

public class CardController : MonoBehaviour
{
    [Header("物理参数")]
    public float baseLiftForce = 80f;
    public float baseTumbleStrength = 60f;
    public float baseGravity = 1f;
    public float baseDrag = 0.15f;
    public float boundaryX = 6f;
    public float centeringForce = 10f;

    [Header("身份数据")]
    public int suit;
    public int rank;
    public Sprite frontImg;
    private Sprite backImg;

    [Header("视觉参数")]
    public float baseFlipSpeed = 200f;
    private float currentFlipSpeed;
    private float currentAngle;
    private float faceUpTimer;
    private bool isFacingUp = false;

    // 实例随机化变量
    private float actualLift;
    private float actualTumble;

    private SpriteRenderer sr;
    private Rigidbody2D rb;

    void Awake()
    {
        sr = GetComponent<SpriteRenderer>();
        rb = GetComponent<Rigidbody2D>();
    }

    public void Init(int s, int r, Sprite front, Sprite back)
    {
        suit = s;
        rank = r;
        frontImg = front;
        backImg = back;
        sr.sprite = backImg;

        // Spin angle and flip angle are drawn separately, so a card's tilt and face side start
        // unrelated.
        float randomZ = Random.Range(0f, 360f);
        transform.rotation = Quaternion.Euler(0, 0, randomZ);

        rb.gravityScale = baseGravity * Random.Range(0.85f, 1.15f);
        rb.linearDamping = baseDrag * Random.Range(0.8f, 1.2f);

        // 为每张卡片生成独一无二的物理表现力
        actualLift = baseLiftForce * Random.Range(0.8f, 1.4f);
        actualTumble = baseTumbleStrength * Random.Range(0.8f, 1.5f);

        rb.linearVelocity = Vector2.down * Random.Range(1f, 3f);
        currentFlipSpeed = baseFlipSpeed * Random.Range(0.9f, 1.3f);
        currentAngle = Random.Range(0f, 360f);
    }

    void FixedUpdate()
    {
        if (transform.position.y < -12f) return;

        // 1. 升力
        Vector2 vel = rb.linearVelocity;
        if (vel.sqrMagnitude > 0.1f)
        {
            // Velocity rotated 90° counterclockwise: falling at (0,-2) gives lift direction (1,0).
            Vector2 liftDir = new Vector2(-vel.y, vel.x).normalized;
            float zRad = transform.rotation.eulerAngles.z * Mathf.Deg2Rad;
            // sin(2z) is zero at 0°, 90° and 180°, largest at 45° and negative at 135°, so tilt
            // decides which side the card drifts.
            float liftMultiplier = Mathf.Sin(zRad * 2f);
            rb.AddForce(liftDir * actualLift * liftMultiplier * Time.fixedDeltaTime);
        }

        // 2. 翻滚
        float noise = Mathf.PerlinNoise(Time.time, transform.position.y) - 0.5f;
        rb.AddTorque(noise * actualTumble * Time.fixedDeltaTime);

        // 3. X轴回归边界
        if (transform.position.x > boundaryX) rb.AddForce(Vector2.left * centeringForce);
        else if (transform.position.x < -boundaryX) rb.AddForce(Vector2.right * centeringForce);
    }

    void Update()
    {
        HandleSmartFlip();
        if (transform.position.y < -12f) Destroy(gameObject);
    }

    void HandleSmartFlip()
    {
        // currentAngle is a separate flip angle, not the Z rotation; cos above 0.3 (within about
        // 72.5°) counts as face up.
        float cosVal = Mathf.Cos(currentAngle * Mathf.Deg2Rad);
        if (cosVal > 0.3f)
        {
            if (!isFacingUp) { isFacingUp = true; faceUpTimer = 0f; }
            faceUpTimer += Time.deltaTime;
            // For the first 0.5 s face up, speed eases toward 5% of base so the front lingers.
            // After that it returns to base speed.
            if (faceUpTimer < 0.5f)
                currentFlipSpeed = Mathf.Lerp(currentFlipSpeed, baseFlipSpeed * 0.05f, Time.deltaTime * 10f);
            else
                currentFlipSpeed = Mathf.Lerp(currentFlipSpeed, baseFlipSpeed, Time.deltaTime * 5f);
        }
        else
        {
            isFacingUp = false;
            currentFlipSpeed = Mathf.Lerp(currentFlipSpeed, baseFlipSpeed * 1.2f, Time.deltaTime * 5f);
        }

        currentAngle += currentFlipSpeed * Time.deltaTime;
        transform.localScale = new Vector3(Mathf.Abs(cosVal) * 0.35f, 0.35f, 1f);

        // The sprite swaps at cos = 0, where the width is zero, so the change is hidden.
        if (cosVal > 0f) sr.sprite = frontImg;
        else sr.sprite = backImg;
    }
}
