// Stand-in for Unity's Canvas, RenderMode, CanvasGroup and RectTransformUtility (namespace UnityEngine).
// The screen is 1920x1080; a root overlay canvas sits at its centre, so UI world x, y are screen pixels.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        [SerializeField] RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        [SerializeField] Camera m_Camera;
        public RenderMode renderMode { get => m_RenderMode; set { m_RenderMode = value; Fit(); } }
        public Camera worldCamera { get => m_Camera; set => m_Camera = value; }

        void Awake() => Fit();

        // Unity drives a root overlay canvas's RectTransform to cover the screen.
        void Fit()
        {
            // The canvas is fitted only in Awake and when renderMode is set, to a fixed 1920x1080
            // at scale one. Unity keeps refitting an overlay canvas to the real screen size and
            // applies any CanvasScaler to its scale.
            if (m_RenderMode != RenderMode.ScreenSpaceOverlay || transform.parent != null) return;
            transform.SetPositionAndRotation(new Vector3(960f, 540f, 0f), Quaternion.identity);
            transform.localScale = Vector3.one;
            if (transform is RectTransform rect) rect.sizeDelta = new Vector2(1920f, 1080f);
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] float m_Alpha = 1f;
        [SerializeField] bool m_Interactable = true, m_BlocksRaycasts = true;
        public float alpha { get => m_Alpha; set => m_Alpha = value; }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public bool blocksRaycasts { get => m_BlocksRaycasts; set => m_BlocksRaycasts = value; }
    }

    public static class RectTransformUtility
    {
        // Where the screen ray (along +z for an overlay canvas, cam == null) meets the plane of rect.
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            Vector3 origin, dir;
            if (cam == null)
            {
                origin = new Vector3(screenPoint.x, screenPoint.y, -100f);
                dir = Vector3.forward;
            }
            else
            {
                float h = cam.pixelHeight * 0.5f, t = MathF.Tan(cam.fieldOfView * 0.5f * MathF.PI / 180f) / h;
                origin = cam.transform.position;
                dir = cam.transform.rotation * new Vector3((screenPoint.x - cam.pixelWidth * 0.5f) * t, (screenPoint.y - h) * t, 1f);
            }
            Vector3 normal = rect.rotation * Vector3.back;
            float denom = Vector3.Dot(dir, normal);
            if (MathF.Abs(denom) < 1e-6f) return false;
            float enter = Vector3.Dot(rect.position - origin, normal) / denom;
            if (enter < 0f) return false;
            worldPoint = origin + dir * enter;
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
    }
}
