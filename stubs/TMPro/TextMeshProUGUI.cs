// Stand-in for TextMesh Pro's TextMeshProUGUI (Unity package, not available here).
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; }
    }
}
