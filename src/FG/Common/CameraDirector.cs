/*
 * Announces itself through the shared Broadcaster on Awake so other code can obtain it, then
 * switches cameras on request. The first entry of the target list is the one the close shot
 * follows. UseCloseShot activates that camera and snaps it to the target. Per-frame following
 * happens only while DebugUpdateCamera is set.
 */
using System.Collections.Generic;
using Events;
using UnityEngine;

namespace FG.Common
{
    /// <summary>
    /// A level's cameras: the intro cameras that play at the start, and a close shot that follows its target.
    /// </summary>
    public class CameraDirector : MonoBehaviour
    {
        [SerializeField]
        private List<Camera> _introCameras = new List<Camera>();

        [SerializeField]
        private Camera _closeShotCamera;

        [SerializeField]
        private Vector3 _closeShotOffset = new Vector3(0, 3, -6);

        private readonly List<GameObject> _closeTargets = new List<GameObject>();
        private bool _useCloseShot;

        public bool DebugUpdateCamera { get; set; }

        private void Awake()
        {
            Broadcaster.Instance.Broadcast(new OnAwake<CameraDirector> { obj = this });
        }

        public void DisableIntroCameras()
        {
            foreach (Camera cam in _introCameras)
            {
                cam.gameObject.SetActive(false);
            }
        }

        public void SwitchOffAllCameras()
        {
            DisableIntroCameras();
            _useCloseShot = false;
            _closeShotCamera.gameObject.SetActive(false);
        }

        public void AddCloseCameraTarget(GameObject target, bool makeCurrent)
        {
            if (makeCurrent)
            {
                // Inserting at the front makes this target the followed one; otherwise it waits
                // behind earlier targets.
                _closeTargets.Insert(0, target);
            }
            else
            {
                _closeTargets.Add(target);
            }
        }

        public void UseCloseShot()
        {
            _useCloseShot = true;
            _closeShotCamera.gameObject.SetActive(true);
            FollowTarget();
        }

        private void Update()
        {
            if (_useCloseShot && DebugUpdateCamera)
            {
                FollowTarget();
            }
        }

        private void FollowTarget()
        {
            if (_closeTargets.Count > 0 && _closeTargets[0] != null)
            {
                // With the default offset, a target at (1, 0, 2) puts the camera at (1, 3, -4).
                // With no targets, or a null first entry, the camera stays where it is.
                _closeShotCamera.transform.position = _closeTargets[0].transform.position + _closeShotOffset;
            }
        }
    }
}
