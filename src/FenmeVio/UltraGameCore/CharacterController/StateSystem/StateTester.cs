/*
 * A debug helper that toggles states from input. Each frame it checks the input action of every
 * configured StateTest. On a press, it flips that test's flag and passes the new value to
 * StateManager.SetState.
 */
using FenmeVio.UltraGameCore;

using UnityEngine;

namespace FenmeVio.UltraGameCore.CharacterController.StateSystem {
    public class StateTester : MonoBehaviour
    {
        private PlayerInput m_PlayerInput;
        public PlayerInput PlayerInput
        {
            get
            {
                // Looked up again on each access while null, so Update stays idle until an
                // instance is available.
                if (m_PlayerInput == null)
                {
                    m_PlayerInput = PlayerInput.Instance;
                }
                return m_PlayerInput;
            }
        }


        [SerializeField]
        private StateTest[] m_StateTests = new StateTest[]
        {
            new StateTest("Sprint", "Sprint", false),
            new StateTest("Crouch", "Crouch", false),
            new StateTest("Jump", "Jump", false)
        };


        private void Update()
        {
            if (this.PlayerInput == null)
            {
                return;
            }

            for (int i = 0; i < m_StateTests.Length; i++)
            {
                StateTest stateTest = m_StateTests[i];
                // FindAction is called with each test's InputName every frame, so an action must
                // exist under that name.
                if (this.PlayerInput.FindAction(stateTest.InputName).WasPressedThisFrame())
                {
                    // The toggle is tracked here: the first press turns a state on (false to
                    // true), and the next press turns it off with defaults restored.
                    stateTest.IsActive = !stateTest.IsActive;
                    StateManager.SetState(stateTest.Name, stateTest.IsActive);
                }
            }
        }

        [System.Serializable]
        public class StateTest
        {
            public string Name;
            public string InputName;
            public bool IsActive;

            public StateTest(string name, string inputName, bool isActive)
            {
                this.Name = name;
                this.InputName = inputName;
                this.IsActive = isActive;
            }
        }
    }

}
