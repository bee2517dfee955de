/*
 * A sample state object exposing one public member of many common Unity and plain types, so
 * presets can be tried against each one. Unlike the abstract bases, it registers every state
 * entry, with or without a preset. It also creates its StateHelper lazily, so CacheDefaults and
 * RestoreDefaults work even before Awake.
 */
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.Audio;

namespace FenmeVio.UltraGameCore.CharacterController.StateSystem {
    public class StateObjectBoilerPlate : MonoBehaviour, IStateObject
    {
        [HideInInspector, SerializeField]
        private List<StateEntry> m_StateEntries = new();

        // GameObject
        public GameObject SomeGameObject;
        /// <summary>
        /// Converts between the object's layer number and LayerMask by plain int conversion, so a
        /// LayerMask override sets gameObject.layer to the mask's integer value, not to a bit
        /// position.
        /// </summary>
        public LayerMask LayerMask { get => (LayerMask)gameObject.layer; set => gameObject.layer = (int)value; }

        // Transform
        public Transform SomeTransform;

        // Rigidbody
        public Rigidbody SomeRigidbody;

        // Collider
        public Collider SomeCollider;

        // Animator
        public Animator SomeAnimator;

        // AudioSource
        public AudioSource SomeAudioSource;

        // ParticleSystem
        public ParticleSystem SomeParticleSystem;

        // Light
        public Light SomeLight;

        // Camera
        public UnityEngine.Camera SomeCamera;

        // Canvas
        public Canvas SomeCanvas;

        // SpriteRenderer
        public SpriteRenderer SomeSpriteRenderer;

        // MeshRenderer
        public MeshRenderer SomeMeshRenderer;

        // Material
        public Material SomeMaterial;

        // MeshFilter
        public MeshFilter SomeMeshFilter;

        // MeshCollider
        public MeshCollider SomeMeshCollider;

        // AudioClip
        public AudioClip SomeAudioClip;

        // AudioMixerGroup
        public AudioMixerGroup SomeAudioMixerGroup;

        // Animation
        public Animation SomeAnimation;

        // Non-Unity Common Types
        public string SomeTestString = "This is a test string to ensure the boilerplate works correctly.";
        public int SomeTestInt = 42;
        public float SomeTestFloat = 3.14f;
        public bool SomeTestBool = true;
        public Vector2 SomeTestVector2 = new Vector2(1, 2);
        public Vector3 SomeTestVector3 = new Vector3(1, 2, 3);
        /// <summary>
        /// A private serialized field behind a public property, because StateManager reaches only
        /// public members by reflection.
        /// </summary>
        [SerializeField] private Color m_SomeTestColor = Color.red;
        public Color SomeTestColor { get => m_SomeTestColor; set => m_SomeTestColor = value; }

        // Arrays and Lists
        public StatePreset[] StatePresetsArray = new StatePreset[0];
        public List<GameObject> SomeGameObjectList = new();

        public StatePreset SomeStatePreset;

        private StateHelper m_Helper;
        /// <summary>
        /// Created on first use, so a call that reaches CacheDefaults before Awake still has a
        /// helper.
        /// </summary>
        private StateHelper Helper => m_Helper ??= new StateHelper(this);

        private void Awake()
        {
            // Defaults are cached first, so later restores return to the inspector values.
            CacheDefaults();
            RegisterStates();
        }

        private void OnDestroy()
        {
            UnregisterStates();
        }

        public void RegisterStates()
        {
            // Registers every entry, so a state whose entry has no preset is still listed by
            // StateManager but applies and restores nothing.
            for (int i = 0; i < m_StateEntries.Count; i++)
            {
                StateManager.Register(m_StateEntries[i].StateName, this);
            }
        }

        public void UnregisterStates()
        {
            // Mirrors RegisterStates; unregistering a name that was never registered does nothing.
            for (int i = 0; i < m_StateEntries.Count; i++)
            {
                StateManager.Unregister(m_StateEntries[i].StateName, this);
            }
        }

        /// <summary>
        /// Returns null when no entry has the name or when the first matching entry has no preset.
        /// </summary>
        public StatePreset GetPresetForState(string stateName)
        {
            return m_StateEntries.FirstOrDefault(e => e.StateName == stateName)?.Preset;
        }

        public void RestoreDefaults(List<string> propsToRestore)
        {
            Helper.RestoreDefaults(propsToRestore);
        }

        public void CacheDefaults()
        {
            Helper.CacheDefaults();
        }

        public List<string> GetBlockersForState(string stateName)
        {
            return m_StateEntries.FirstOrDefault(e => e.StateName == stateName)?.BlockedBy;
        }
    }
}
