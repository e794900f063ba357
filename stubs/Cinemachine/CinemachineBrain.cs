// Stands in for Cinemachine (Cinemachine.dll): the brain component with its default blend, and a virtual camera holding its lens.
// Each frame the brain writes the live virtual camera's lens to the camera it sits on; no blend or camera motion runs.
using System.Linq;
using UnityEngine;

namespace Cinemachine
{
    public struct CinemachineBlendDefinition
    {
        public enum Style { Cut, EaseInOut }
        public Style m_Style;
        public float m_Time;
        public CinemachineBlendDefinition(Style style, float time) { m_Style = style; m_Time = time; }
    }

    public struct LensSettings
    {
        public float FieldOfView;
        public float OrthographicSize;
        public float NearClipPlane;
        public float FarClipPlane;
    }

    public class CinemachineVirtualCamera : MonoBehaviour
    {
        public LensSettings m_Lens = new LensSettings { FieldOfView = 40f, OrthographicSize = 10f, NearClipPlane = 0.1f, FarClipPlane = 5000f };
    }

    public class CinemachineBrain : MonoBehaviour
    {
        public CinemachineBlendDefinition m_DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Style.EaseInOut, 2f);

        void LateUpdate()
        {
            var camera = GetComponent<Camera>();
            var live = FindObjectsOfType<CinemachineVirtualCamera>().FirstOrDefault(v => v.enabled);
            if (camera == null || live == null) return;
            LensSettings lens = live.m_Lens;
            if (camera.orthographic) camera.orthographicSize = lens.OrthographicSize; else camera.fieldOfView = lens.FieldOfView;
            camera.nearClipPlane = lens.NearClipPlane;
            camera.farClipPlane = lens.FarClipPlane;
        }
    }
}
