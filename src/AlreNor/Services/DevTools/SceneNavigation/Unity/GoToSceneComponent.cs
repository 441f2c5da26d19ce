/*
 * Makes the attached object load a named scene when it is clicked, adding a Button first if the
 * object has none.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace AlreNor.Services.DevTools.SceneNavigation.Unity
{
    public class GoToSceneComponent : MonoBehaviour
    {
        public string TargetSceneName;

        void Start()
        {
            var button = gameObject.GetComponent<Button>();
            if (button == null)
                button = gameObject.AddComponent<Button>();

            // TargetSceneName is read when the click happens, so changes to the field after Start
            // still take effect.
            button.onClick.AddListener(() =>
            {
                SceneManager.LoadScene(TargetSceneName);
            });
        }
    }
}
