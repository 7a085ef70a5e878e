// Stand-in for the game's input bank: the buttons, aim and move vector a body's states read.
using UnityEngine;

namespace RoR2
{
    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;

            public bool justPressed => down && !wasDown;

            public void PushState(bool newState)
            {
                wasDown = down;
                down = newState;
            }
        }

        public ButtonState skill1;
        public ButtonState skill2;
        public ButtonState skill3;
        public ButtonState skill4;
        public ButtonState interact;
        public ButtonState jump;
        public ButtonState sprint;
        public ButtonState activateEquipment;
        public ButtonState ping;
        public Vector3 moveVector;

        private CharacterBody body;
        private Vector3 _aimDirection = Vector3.forward;
        private bool aimSet;

        public Vector3 aimDirection
        {
            get
            {
                if (!aimSet && transform) return transform.forward;
                return _aimDirection;
            }
            set
            {
                if (value.sqrMagnitude < 1e-8f) return;
                _aimDirection = value.normalized;
                aimSet = true;
            }
        }

        public Vector3 aimOrigin
        {
            get
            {
                if (!body) body = GetComponent<CharacterBody>();
                return body ? body.aimOrigin : transform.position;
            }
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }
    }
}
