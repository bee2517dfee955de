/*
 * Shows a short muzzle flash at a weapon's barrel. A shot sets the tint alpha to 0.5 and turns on
 * the mesh, light, particles and sound. Each frame afterwards that alpha drops until the mesh and
 * light switch off. The alpha in m_Color is the value shared by every method: the light's
 * intensity is derived from it and the material's tint is rewritten from it. Awake caches the
 * light's base intensity and the material and starts everything hidden, so it has to run before a
 * shot.
 */
using UnityEngine;

namespace FenmeVio.UltraGameCore.Inventory.Items.Weapons
{
    [DisallowMultipleComponent]
    public class MuzzleFlash : MonoBehaviour
    {
        /// <summary>
        /// At 60 frames per second this is the alpha lost per frame; at other frame rates the same
        /// amount is lost per second.
        /// </summary>
        [Tooltip(
             "The speed at which the muzzle flash fades out. Higher values mean faster fading. (This amount of alpha will be deducted each frame)")]
        [SerializeField]
        private float m_FadeSpeed = 0.075f;

        [Tooltip("Shader property for tint color (e.g. _TintColor, _Color).")]
        [SerializeField]
        private string m_TintColorProperty = "_TintColor";

        [Tooltip("Force the muzzle flash to always show in the editor, regardless of the fade speed. This is useful for testing.")]
        [SerializeField]
        private bool m_ForceShow = false;

        [Tooltip("Randomly rotate the muzzle flash around the Z-axis when shooting.")]
        [SerializeField]
        private bool m_RandomRotateZ = true;

        [Tooltip("The renderer used for the muzzle flash mesh.")]
        [SerializeField]
        private Renderer m_FlashRenderer;

        [Tooltip("The light component used for the muzzle flash. If not set, no light will be used.")]
        [SerializeField]
        private Light m_Light;

        [Tooltip("The particle system used for the muzzle flash. If not set, no particles will be played.")]
        [SerializeField]
        private ParticleSystem m_Particles;

        [Tooltip("The audio source used for the muzzle flash sound. If not set, no sound will be played.")]
        [SerializeField]
        private AudioSource m_Audio;

        /// <summary>
        /// Taken from Renderer.material, which gives this renderer its own material instance, so
        /// tint changes do not alter other renderers that share the asset.
        /// </summary>
        protected Material m_Material;
        protected float m_LightBaseIntensity;
        /// <summary>
        /// Starts with alpha 0 so that Update changes nothing before the first shot, even when the
        /// material has no tint property.
        /// </summary>
        protected Color m_Color = new Color(1f, 1f, 1f, 0f);
        protected Transform m_Transform;

        public float FadeSpeed
        {
            get => m_FadeSpeed;
            set => m_FadeSpeed = value;
        }

        public bool ForceShow
        {
            get => m_ForceShow;
            set => m_ForceShow = value;
        }

        private void Awake()
        {
            m_Transform = transform;

            if (m_Light != null)
            {
                m_LightBaseIntensity = m_Light.intensity;
                m_Light.intensity = 0f;
            }

            if (m_FlashRenderer != null)
            {
                m_Material = m_FlashRenderer.material;

                // When the tint property exists, its color is kept and only its alpha is zeroed;
                // otherwise m_Color keeps its white default.
                if (m_Material.HasProperty(m_TintColorProperty))
                {
                    m_Color = m_Material.GetColor(m_TintColorProperty);
                    m_Color.a = 0;
                    m_Material.SetColor(m_TintColorProperty, m_Color);
                }

                m_FlashRenderer.enabled = false;
            }

            // Clears any saved inspector value at startup, so forced display begins off every
            // time.
            m_ForceShow = false;
        }

        private void Update()
        {
            // While forced, Show pins the alpha at 0.5 on every frame, so no fade takes place.
            if (m_ForceShow)
            {
                Show();
                return;
            }

            if (m_Color.a > 0)
            {
                // Example with the default 0.075 at 60 fps: starting from 0.5, the alpha is 0.05
                // after six frames and -0.025 after seven, so the flash lasts about seven frames,
                // roughly 0.12 seconds.
                m_Color.a -= m_FadeSpeed * Time.deltaTime * 60f;

                if (m_Light != null)
                {
                    // The factor of 2 makes the intensity equal the base at the starting alpha of
                    // 0.5, and the intensity then falls linearly with the alpha.
                    m_Light.intensity = m_LightBaseIntensity * m_Color.a * 2;
                    m_Light.enabled = true;
                }
            }

            // Below this small threshold the flash counts as finished; the check also holds on
            // frames when no flash has been shown.
            if (m_Color.a <= 0.01f)
            {
                if (m_FlashRenderer != null)
                    m_FlashRenderer.enabled = false;
                if (m_Light != null)
                {
                    m_Light.enabled = false;
                    m_Light.intensity = 0;
                }
            }

            if (m_Material != null)
                m_Material.SetColor(m_TintColorProperty, m_Color);
        }

        /// <summary>
        /// Displays the muzzle flash by enabling the renderer and setting the color alpha.
        /// </summary>
        public void Show()
        {
            // Unlike Shoot, this neither rotates the mesh nor plays particles or audio, so it can
            // be called every frame.
            m_Color.a = 0.5f;

            if (m_FlashRenderer != null)
                m_FlashRenderer.enabled = true;
            if (m_Light != null)
            {
                m_Light.intensity = m_LightBaseIntensity;
                m_Light.enabled = true;
            }

            if (m_Material != null)
                m_Material.SetColor(m_TintColorProperty, m_Color);
        }

        /// <summary>
        /// Call this from the weapon to instantly show the muzzle flash and start the fade process.
        /// </summary>
        public void Shoot(bool showMesh = true, bool playParticles = true, bool playAudio = true)
        {
            m_Color.a = 0.5f;

            if (showMesh && m_FlashRenderer != null)
            {
                // The integer overload of Random.Range returns whole degrees from 0 to 359.
                if (m_RandomRotateZ)
                    m_Transform.localRotation = Quaternion.Euler(0f, 0f, Random.Range(0, 360));

                m_FlashRenderer.enabled = true;
            }

            // The light flashes on every call, whatever the flags are set to.
            if (m_Light != null)
            {
                m_Light.intensity = m_LightBaseIntensity;

                m_Light.enabled = true;
            }

            if (m_Material != null)
                m_Material.SetColor(m_TintColorProperty, m_Color);

            if (playParticles && m_Particles != null)
                m_Particles.Play();

            if (playAudio && m_Audio != null)
                m_Audio.Play();
        }

        /// <summary>
        /// Shoot only the light (useful if mesh/particles/audio are shown seperately).
        /// </summary>
        public void ShootLightOnly()
        {
            // The alpha is still reset to 0.5, so the light fades just as it does after a full
            // shot. The mesh stays hidden unless it was already showing from an earlier shot.
            Shoot(false, false, false);
        }

        public void SetFadeSpeed(float fadeSpeed)
        {
            m_FadeSpeed = fadeSpeed;
        }
    }
}
