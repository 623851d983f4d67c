using UnityEngine;

namespace DSPTaskMaster
{
    // Drives the overlay's animation. A failure here only switches this
    // component off, so the animation stops while the rest keeps running.
    public class OverlayAnimator : MonoBehaviour
    {
        public TaskOverlay Overlay;

        private void Update()
        {
            try
            {
                Overlay?.Animate();
            }
            catch (System.Exception e)
            {
                Plugin.Instance.Log.LogWarning("Overlay animation failed: " + e.Message);
                // Switching the component off stops later Update calls, so a failure that repeats
                // every frame logs only one warning.
                enabled = false;
            }
        }
    }
}
