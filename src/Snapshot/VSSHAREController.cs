/*
 * Runs a two-step screenshot flow. PrepareScreenshot hides the UI and share icon, raises
 * BeforeScreenshot, and shows a capture button with a timed help message. TakeScreenshot hides
 * those controls, captures the frame through VSSHARE, then restores the UI and raises
 * ScreenshotTaken. ShowHiddenUI and HideUI toggle the same UI root.
 */
using TalroDor.SharingSystem;
using Framework;
using System;
using System.Collections;
using UnityEngine;

namespace Snapshot
{
    public class VSSHAREController : MonoBehaviour
    {
        public Action BeforeScreenshot;
        public Action ScreenshotTaken;

        [SerializeField]
        GameObject _uiToHide;

        [SerializeField]
        GameObject _garageButton;

        [SerializeField]
        GameObject _screenshotButton;

        [SerializeField]
        GameObject _screenshotHelpMessage;

        public void PrepareScreenshot()
        {
            StartCoroutine(PrepareScreenshotRoutine());
        }

        private IEnumerator PrepareScreenshotRoutine()
        {
            VSSHARE.DOHideScreenshotIcon();
            if (_uiToHide)
            {
                _uiToHide.gameObject.SetActive(false);
            }
            if (BeforeScreenshot != null)
            {
                BeforeScreenshot();
            }
            // Waits for the frame to finish rendering with the UI hidden before showing the
            // capture controls.
            yield return new WaitForEndOfFrame();

            _screenshotButton.SetActive(true);
            _screenshotHelpMessage.SetActive(true);
            // Invoke finds the method by name, so renaming HideHelpMessage breaks this timer.
            Invoke("HideHelpMessage", 2.5f);
        }

        public void TakeScreenshot()
        {
            StartCoroutine(TakeScreenshotRoutine());
        }

        private IEnumerator TakeScreenshotRoutine()
        {
            _screenshotButton.SetActive(false);
            _screenshotHelpMessage.SetActive(false);
            // Lets a frame render without the button and help message, so they are not in the
            // captured image.
            yield return new WaitForEndOfFrame();

            Task<Texture2D> screenshotTask = VSSHARE.DOTakeScreenShotTask();
            yield return screenshotTask;

            VSSHARE.DOOpenScreenshotButton();
            if (_uiToHide)
            {
                _uiToHide.gameObject.SetActive(true);
            }
            if (ScreenshotTaken != null)
            {
                ScreenshotTaken();
            }
        }

        private void HideHelpMessage()
        {
            _screenshotHelpMessage.SetActive(false);
        }

        public void ShowHiddenUI(bool initializing)
        {
            // On initialization, the garage button is moved under the hidden UI root so it shows
            // and hides along with it.
            if (initializing)
                _garageButton.transform.parent = _uiToHide.transform;

            if (_uiToHide)
            {
                _uiToHide.SetActive(true);
            }
        }

        public void HideUI()
        {
            if (_uiToHide)
            {
                _uiToHide.SetActive(false);
            }
        }
    }
}
