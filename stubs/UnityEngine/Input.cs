// Stand-in for Unity's Input System keyboard: keys are pressed and released by the driver (Press/Release); a press shows for the next frame.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool pressedThisFrame;
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame => pressedThisFrame;
        public void Press() { if (!isPressed) pressedThisFrame = true; isPressed = true; }
        public void Release() => isPressed = false;
    }
    public class KeyControl : ButtonControl { }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current { get; } = new();
        public readonly KeyControl qKey = new(), f9Key = new(), f10Key = new(), f11Key = new(), f12Key = new();
        IEnumerable<KeyControl> Keys => [qKey, f9Key, f10Key, f11Key, f12Key];
        internal void EndFrame() { foreach (var k in Keys) k.pressedThisFrame = false; }
        internal void ReleaseAll() { foreach (var k in Keys) k.isPressed = k.pressedThisFrame = false; }
    }
}
