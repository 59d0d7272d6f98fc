/*
 * Stand-in for the Input System package: Keyboard.current stays null until the host's part sets a
 * keyboard, and a key that the host's part presses reads wasPressedThisFrame during the next frame
 * only.
 */
namespace UnityEngine.InputSystem
{
    public sealed class KeyControl
    {
        private int _pressedFrame = -1;

        public bool wasPressedThisFrame => _pressedFrame == Time.frameCount;

        /// <summary>Presses the key during the next frame the host's part runs.</summary>
        public void Press() => _pressedFrame = Time.frameCount + 1;
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; set; }

        public KeyControl f8Key { get; } = new KeyControl();
        public KeyControl f9Key { get; } = new KeyControl();
    }
}
