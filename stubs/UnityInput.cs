// Stand-in for Unity's Input System (UnityEngine.InputSystem.Keyboard) with host-pressed keys.
namespace UnityEngine.InputSystem
{
    public class KeyControl
    {
        bool pending, pressed;
        // Stand-in only: the key counts as pressed during the next frame.
        public void Press() => pending = true;
        internal void BeginFrame() { pressed = pending; pending = false; }
        public bool wasPressedThisFrame => pressed;
    }

    public class Keyboard
    {
        public static Keyboard current { get; set; } = new Keyboard();
        public readonly KeyControl f3Key = new KeyControl(), f7Key = new KeyControl();
        internal void BeginFrame() { f3Key.BeginFrame(); f7Key.BeginFrame(); }
    }
}
