using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

public class GameplayScreenshots : MonoBehaviour
{
    void Update()
    {
        if (Keyboard.current != null && Keyboard.current.f12Key.wasPressedThisFrame)
        {
            string folder = Path.Combine(Application.persistentDataPath, "Screenshots");
            Directory.CreateDirectory(folder);
            // Milliseconds keep shots taken within the same second from overwriting each other.
            string name = $"shot_{System.DateTime.Now:yyyy-MM-dd_HH-mm-ss-fff}.png";
            string path = Path.Combine(folder, name);
            ScreenCapture.CaptureScreenshot(path);
            Debug.Log("Screenshot saved: " + path);
        }
    }
}
